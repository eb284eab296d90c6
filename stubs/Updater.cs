// STAND-IN, not the product's updater: it plays the installed server and its native updater so
// that the console can run and be tested on a machine without them. It keeps the server's state as
// plain files in <ProgramData>\JALVILIA\PraxisSMS (server.json, data.json, key.hex, Backups,
// Releases, Outbox, Requests) and prints one JSON object for each operation; refusals carry
// "error" and "reason" and exit with 1.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

static class Updater {
    sealed class Refused : Exception { internal Refused(string reason) : base(reason) { } }

    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    static string data;
    static Dictionary<string, object> state;

    static int Main(string[] args) {
        data = Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ??
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JALVILIA", "PraxisSMS");
        Dictionary<string, object> answer;
        try {
            Directory.CreateDirectory(data);
            state = Load(Path.Combine(data, "server.json")) ?? new Dictionary<string, object> {
                { "version", "1.0.0" }, { "service", "Running" }, { "practiceRecovery", false },
                { "groups", new ArrayList { new Dictionary<string, object> { { "label", "Praxis Hauptstandort" }, { "key", NewKey() } } } }
            };
            if (!File.Exists(Path.Combine(data, "data.json"))) Write("data.json", new Dictionary<string, object> { { "records", new ArrayList() } });
            answer = Answer(args.Length > 0 ? args[0] : "", args.Length > 1 ? args[1] : null);
            Save();
        } catch (Exception failure) {
            // A malformed request or state file is refused like any other bad input.
            if (!(failure is Refused)) Console.Error.WriteLine(failure);
            answer = new Dictionary<string, object> { { "error", true }, { "reason", failure is Refused ? failure.Message : "request-invalid" } };
        }
        Console.WriteLine(Json.Serialize(answer));
        return answer.ContainsKey("error") ? 1 : 0;
    }

    static Dictionary<string, object> Answer(string operation, string id) {
        switch (operation) {
            case "--version":
                return new Dictionary<string, object> {
                    { "product", "jalvilia-native-updater" }, { "version", state["version"] },
                    { "offlineRestoreAvailable", true }, { "recoveryVaultAvailable", true },
                    { "recoveryMoveAvailable", true }, { "practiceRecoveryAvailable", true.Equals(Get(state, "practiceRecovery")) }
                };
            case "status": return Status();
            case "backup": return Backup();
            case "restart":
                if (ReconciliationRequired()) throw new Refused("review-pending");
                state["service"] = "Running";
                return Message("Dienst neu gestartet.");
            case "check-update": {
                string latest = LatestRelease();
                return latest == null ? Message("Server ist aktuell (Version " + state["version"] + ").")
                    : Message("Update auf Version " + latest + " ist freigegeben.");
            }
            case "update-now": return UpdateNow();
            case "recovery-code": return new Dictionary<string, object> { { "recoveryCode", LocalKey() } };
            case "snapshot-inspect": return Inspect(Request(id));
            case "snapshot-restore": return Restore(Request(id));
            case "restore-review-state":
                return Review() ?? new Dictionary<string, object> { { "state", "none" }, { "reconciliationRequired", false } };
            case "restore-review-start":
            case "restore-review-complete": return ReviewStep(operation, Request(id));
            case "restore-vault-challenge": Request(id); return VaultChallenge();
            case "restore-vault-confirm": return VaultConfirm(Request(id));
            case "restore-move-request": return MoveRequest(Request(id));
            case "restore-move-authorize": return MoveAuthorize(Request(id));
            case "restore-move-redeem": return MoveRedeem(Request(id), id);
            default: throw new Refused("unknown-operation");
        }
    }

    static Dictionary<string, object> Status() {
        string service = (string)state["service"];
        Write("public-status.json", new Dictionary<string, object> {
            { "observedAt", Now() }, { "state", service }, { "version", state["version"] }
        });
        Dictionary<string, object> answer = new Dictionary<string, object> {
            { "service", service }, { "reachable", service == "Running" }, { "version", state["version"] },
            { "detail", new Dictionary<string, object> {
                { "database", Load(Path.Combine(data, "data.json")) != null },
                { "backupAt", Get(state, "backupAt") }, { "backupStatus", Get(state, "backupStatus") },
                { "backupAvailable", Directory.Exists(Folder("Backups")) && Directory.GetFiles(Folder("Backups"), "*.t2smsfull").Length > 0 }
            } }
        };
        if (ReconciliationRequired()) answer.Add("review", Review());
        return answer;
    }

    static Dictionary<string, object> Backup() {
        if ((string)state["service"] != "Running") throw new Refused("service-stopped");
        string name = "PraxisSMS-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff", CultureInfo.InvariantCulture) + ".t2smsfull";
        string archive = Path.Combine(Directory.CreateDirectory(Folder("Backups")).FullName, name);
        File.WriteAllText(archive, Json.Serialize(Seal(LocalKey(), File.ReadAllText(Path.Combine(data, "data.json")))));
        state["backupAt"] = DateTimeOffset.UtcNow.ToString("o", CultureInfo.InvariantCulture);
        state["backupStatus"] = "success";
        Dictionary<string, object> answer = Message("Sicherung erstellt und geprüft: " + name);
        answer.Add("archive", archive);
        return answer;
    }

    // Released updates are files named <version>.release in Releases; their text is the package.
    static string LatestRelease() {
        if (!Directory.Exists(Folder("Releases"))) return null;
        Version current = new Version((string)state["version"]);
        return Directory.GetFiles(Folder("Releases"), "*.release").Select(Path.GetFileNameWithoutExtension)
            .Where(name => Version.TryParse(name, out Version release) && release > current)
            .OrderByDescending(name => new Version(name)).FirstOrDefault();
    }

    static Dictionary<string, object> UpdateNow() {
        string latest = LatestRelease();
        if (latest == null) throw new Refused("no-update");
        long started = Now();
        Write("latest-update.json", new Dictionary<string, object> { { "state", "running" }, { "startedAt", started }, { "version", latest } });
        bool valid = new FileInfo(Path.Combine(Folder("Releases"), latest + ".release")).Length > 0;
        if (valid) state["version"] = latest;
        Write("latest-update.json", new Dictionary<string, object> {
            { "state", valid ? "success" : "failed" }, { "startedAt", started }, { "finishedAt", Now() }, { "version", latest },
            { "message", valid ? "Update auf Version " + latest + " installiert." : "Update auf Version " + latest + " fehlgeschlagen: Paket leer." }
        });
        Dictionary<string, object> answer = Message("Update auf Version " + latest + " übergeben.");
        answer.Add("accepted", true);
        return answer;
    }

    // The archive is opened with the recovery code, the keys of a verified vault or move session,
    // or else the local key; in practice recovery mode the server finds the key among all it has held.
    static List<string> Keys(Dictionary<string, object> request) {
        if (request.ContainsKey("recoveryCode")) return new List<string> { (string)request["recoveryCode"] };
        if (!request.ContainsKey("vaultSessionId")) {
            string local = LocalKey();
            return true.Equals(Get(state, "practiceRecovery")) ? Escrowed().Cast<string>().ToList() : new List<string> { local };
        }
        Dictionary<string, object> session = Session((string)request["vaultSessionId"]);
        if (session == null || !true.Equals(Get(session, "verified"))) throw new Refused("session-invalid");
        return ((IList)session["keys"]).Cast<string>().ToList();
    }

    static Dictionary<string, object> Inspect(Dictionary<string, object> request) {
        string archive = (string)request["archivePath"];
        if (!File.Exists(archive)) throw new Refused("archive-missing");
        string key;
        Dictionary<string, object> content = Parse(Open(Load(archive), Keys(request), out key));
        return new Dictionary<string, object> {
            { "fingerprint", Fingerprint(archive) }, { "records", ((IList)content["records"]).Count }
        };
    }

    static Dictionary<string, object> Restore(Dictionary<string, object> request) {
        string archive = (string)request["archivePath"];
        if ((string)Get(request, "confirmation") != "WIEDERHERSTELLEN") throw new Refused("confirmation-missing");
        if (!File.Exists(archive) || (string)Get(request, "fingerprint") != Fingerprint(archive)) throw new Refused("fingerprint-mismatch");
        string key, content = Open(Load(archive), Keys(request), out key);
        File.WriteAllText(Path.Combine(data, "data.json"), content);
        // A move takes the archive's key over as this server's own.
        if (true.Equals(Get(request, "relocate"))) { File.WriteAllText(Path.Combine(data, "key.hex"), key); Escrow(key); }
        state["service"] = "Stopped";
        state["review"] = new Dictionary<string, object> {
            { "reviewId", NewId() }, { "revision", 1 }, { "state", "restored" }, { "channelsPaused", true },
            { "canStart", true }, { "reconciliationRequired", true }
        };
        return new Dictionary<string, object> {
            { "state", "restored" }, { "service", "Stopped" }, { "paused", true }, { "activationBlocked", true },
            { "requiresReauthorization", true }
        };
    }

    static Dictionary<string, object> Review() { return Get(state, "review") as Dictionary<string, object>; }
    static bool ReconciliationRequired() { return Review() != null && true.Equals(Review()["reconciliationRequired"]); }

    static Dictionary<string, object> ReviewStep(string operation, Dictionary<string, object> request) {
        Dictionary<string, object> review = Review();
        bool start = operation == "restore-review-start";
        if (review == null || (string)Get(request, "reviewId") != (string)review["reviewId"] ||
            Convert.ToInt64(Get(request, "revision")) != Convert.ToInt64(review["revision"]))
            throw new Refused("review-stale");
        if ((string)review["state"] != (start ? "restored" : "reviewing")) throw new Refused("review-order");
        if (!start && (!new[] { "previousServerOffline", "providerResultsReviewed", "sourceReviewed", "pendingJobsReviewed" }
            .All(check => true.Equals(Get(request, check))) || (string)Get(request, "confirmation") != "WIEDERHERSTELLUNG GEPRUEFT"))
            throw new Refused("review-incomplete");
        // The review runs the service with sending, rules and invoice automation paused.
        state["service"] = "Running";
        review["state"] = start ? "reviewing" : "completed";
        review["revision"] = Convert.ToInt64(review["revision"]) + 1;
        review["canStart"] = false;
        review["reconciliationRequired"] = start;
        return new Dictionary<string, object> {
            { "service", "Running" }, { "smsPaused", true }, { "rulesPaused", true }, { "invoiceAutomationPaused", true }
        };
    }

    // One six-digit code per practice group, "sent" as a file in Outbox.
    static Dictionary<string, object> VaultChallenge() {
        string id = NewId();
        long expires = Now() + 600000;
        Dictionary<string, object> codes = new Dictionary<string, object>();
        ArrayList groups = new ArrayList();
        Directory.CreateDirectory(Folder("Outbox"));
        foreach (Dictionary<string, object> group in (IList)state["groups"]) {
            string code = (BitConverter.ToUInt32(Random(4), 0) % 1000000).ToString("D6", CultureInfo.InvariantCulture);
            codes[(string)group["key"]] = code;
            groups.Add(new Dictionary<string, object> { { "key", group["key"] }, { "label", group["label"] } });
            File.WriteAllText(Path.Combine(Folder("Outbox"), id + "-" + groups.Count + ".txt"),
                "An: " + group["label"] + "\nE-Mail-Code: " + code + "\n");
        }
        Sessions()[id] = new Dictionary<string, object> { { "expiresAt", expires }, { "codes", codes }, { "verified", false } };
        return new Dictionary<string, object> { { "ok", true }, { "sessionId", id }, { "expiresAt", expires }, { "groups", groups } };
    }

    static Dictionary<string, object> VaultConfirm(Dictionary<string, object> request) {
        string id = (string)Get(request, "sessionId");
        Dictionary<string, object> session = Session(id);
        if (session == null || !session.ContainsKey("codes")) throw new Refused("session-invalid");
        Dictionary<string, object> codes = (Dictionary<string, object>)session["codes"];
        IList given = (Get(request, "codes") as IList) ?? new ArrayList();
        if (given.Count != codes.Count || !given.Cast<Dictionary<string, object>>()
            .All(entry => codes.TryGetValue((string)Get(entry, "key"), out object code) && code.Equals(Get(entry, "code")))) {
            // A wrong code ends the challenge: new codes must be requested.
            Sessions().Remove(id);
            Save();
            throw new Refused("code-mismatch");
        }
        long expires = Now() + 600000;
        Sessions()[id] = new Dictionary<string, object> { { "expiresAt", expires }, { "verified", true }, { "keys", Escrowed() } };
        return new Dictionary<string, object> { { "ok", true }, { "sessionId", id }, { "verified", true }, { "expiresAt", expires } };
    }

    // The new server writes a request with a secret that only the request and its own state hold.
    static Dictionary<string, object> MoveRequest(Dictionary<string, object> request) {
        string id = NewId(), secret = NewKey();
        long expires = Now() + 3600000;
        Create((string)request["exportPath"], new Dictionary<string, object> {
            { "format", "t2smsmove-request" }, { "requestId", id }, { "secret", secret }, { "expiresAt", expires }
        });
        Moves()[id] = new Dictionary<string, object> { { "secret", secret }, { "expiresAt", expires } };
        return new Dictionary<string, object> { { "ok", true }, { "expiresAt", expires }, { "exported", true }, { "sessionId", id } };
    }

    // The old server seals its key for that request; the seal's MAC refuses an altered file.
    static Dictionary<string, object> MoveAuthorize(Dictionary<string, object> request) {
        if ((string)Get(request, "confirmation") != "UMZUG FREIGEBEN") throw new Refused("confirmation-missing");
        Dictionary<string, object> moveRequest = Load((string)request["importPath"]);
        if (moveRequest == null || (string)Get(moveRequest, "format") != "t2smsmove-request" ||
            Convert.ToInt64(Get(moveRequest, "expiresAt")) <= Now()) throw new Refused("move-request-invalid");
        long expires = Now() + 600000;
        Create((string)request["exportPath"], new Dictionary<string, object> {
            { "format", "t2smsmove" }, { "requestId", moveRequest["requestId"] },
            { "sealed", Seal((string)moveRequest["secret"], Json.Serialize(new Dictionary<string, object> {
                { "requestId", moveRequest["requestId"] }, { "expiresAt", expires }, { "key", LocalKey() } })) }
        });
        return new Dictionary<string, object> { { "ok", true }, { "expiresAt", expires }, { "exported", true } };
    }

    static Dictionary<string, object> MoveRedeem(Dictionary<string, object> request, string id) {
        Dictionary<string, object> approval = Load((string)request["importPath"]);
        Dictionary<string, object> move = approval == null ? null : Get(Moves(), (string)Get(approval, "requestId") ?? "") as Dictionary<string, object>;
        if (move == null || Convert.ToInt64(move["expiresAt"]) <= Now()) throw new Refused("move-invalid");
        string key;
        Dictionary<string, object> content = Parse(Open(approval["sealed"] as Dictionary<string, object>, new List<string> { (string)move["secret"] }, out key));
        long expires = Convert.ToInt64(content["expiresAt"]);
        if ((string)content["requestId"] != (string)approval["requestId"] || expires <= Now()) throw new Refused("move-invalid");
        Moves().Remove((string)approval["requestId"]);
        Sessions()[id] = new Dictionary<string, object> { { "expiresAt", expires }, { "verified", true }, { "keys", new ArrayList { content["key"] } } };
        return new Dictionary<string, object> { { "ok", true }, { "expiresAt", expires }, { "verified", true }, { "sessionId", id } };
    }

    static Dictionary<string, object> Seal(string key, string content) {
        byte[] secret = Bytes(key);
        using (Aes aes = Aes.Create()) {
            aes.Key = secret;
            aes.GenerateIV();
            byte[] cipher;
            using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
                byte[] plain = Encoding.UTF8.GetBytes(content);
                cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
            }
            return new Dictionary<string, object> {
                { "format", "t2smsfull" }, { "keyId", KeyId(key) }, { "iv", Convert.ToBase64String(aes.IV) },
                { "data", Convert.ToBase64String(cipher) }, { "mac", Mac(secret, aes.IV, cipher) }
            };
        }
    }

    static string Open(Dictionary<string, object> archive, List<string> keys, out string used) {
        if (archive == null || !(archive.ContainsKey("iv") && archive.ContainsKey("data"))) throw new Refused("archive-invalid");
        byte[] iv = Convert.FromBase64String((string)archive["iv"]), cipher = Convert.FromBase64String((string)archive["data"]);
        used = keys.FirstOrDefault(key => key != null && KeyId(key) == (string)Get(archive, "keyId") &&
            Mac(Bytes(key), iv, cipher) == (string)Get(archive, "mac"));
        if (used == null) throw new Refused("key-mismatch");
        using (Aes aes = Aes.Create())
        using (ICryptoTransform decryptor = aes.CreateDecryptor(Bytes(used), iv))
            return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
    }

    static string Mac(byte[] key, byte[] iv, byte[] cipher) {
        using (HMACSHA256 hmac = new HMACSHA256(key)) return Convert.ToBase64String(hmac.ComputeHash(iv.Concat(cipher).ToArray()));
    }

    static string KeyId(string key) {
        using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(Bytes(key))).Substring(0, 16);
    }

    static string Fingerprint(string path) {
        using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(File.ReadAllBytes(path)));
    }

    // The local key; every key this server had stays in its escrow, which a verified vault opens.
    static string LocalKey() {
        string path = Path.Combine(data, "key.hex");
        if (!File.Exists(path)) File.WriteAllText(path, NewKey());
        string key = File.ReadAllText(path).Trim();
        Escrow(key);
        return key;
    }

    static ArrayList Escrowed() {
        // Arrays come back from server.json as object[]; the escrow is kept as a list that grows.
        if (!(Get(state, "escrow") is ArrayList escrow)) state["escrow"] = escrow = new ArrayList((Get(state, "escrow") as IList) ?? new object[0]);
        return escrow;
    }

    static void Escrow(string key) { if (!Escrowed().Contains(key)) Escrowed().Add(key); }

    static Dictionary<string, object> Sessions() { return Table("sessions"); }
    static Dictionary<string, object> Moves() { return Table("moves"); }

    static Dictionary<string, object> Table(string name) {
        if (!(Get(state, name) is Dictionary<string, object> table)) state[name] = table = new Dictionary<string, object>();
        return table;
    }

    static Dictionary<string, object> Session(string id) {
        Dictionary<string, object> session = id == null ? null : Get(Sessions(), id) as Dictionary<string, object>;
        return session != null && Convert.ToInt64(session["expiresAt"]) > Now() ? session : null;
    }

    // A request is read once from Requests\<id>.json and then deleted.
    static Dictionary<string, object> Request(string id) {
        if (id == null || !Regex.IsMatch(id, @"\A[0-9a-f]{32}\z")) throw new Refused("request-invalid");
        string path = Path.Combine(Folder("Requests"), id + ".json");
        Dictionary<string, object> request = Load(path);
        if (request == null) throw new Refused("request-missing");
        File.Delete(path);
        return request;
    }

    static void Create(string path, Dictionary<string, object> content) {
        if (path == null || File.Exists(path)) throw new Refused("export-exists");
        File.WriteAllText(path, Json.Serialize(content));
    }

    static Dictionary<string, object> Load(string path) {
        try { return Parse(File.ReadAllText(path)); }
        catch (IOException) { return null; }
    }

    static Dictionary<string, object> Parse(string text) {
        try { return Json.DeserializeObject(text) as Dictionary<string, object>; }
        catch (ArgumentException) { return null; }
    }

    static void Write(string name, Dictionary<string, object> content) { File.WriteAllText(Path.Combine(data, name), Json.Serialize(content)); }
    static void Save() { Write("server.json", state); }
    static string Folder(string name) { return Path.Combine(data, name); }
    static object Get(Dictionary<string, object> values, string key) { return values != null && values.TryGetValue(key, out object value) ? value : null; }
    static Dictionary<string, object> Message(string text) { return new Dictionary<string, object> { { "message", text } }; }
    static long Now() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }
    static string NewId() { return Guid.NewGuid().ToString("N"); }
    static string NewKey() { return Hex(Random(32)); }
    static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant(); }

    static byte[] Bytes(string hex) {
        if (hex == null || !Regex.IsMatch(hex, @"\A[0-9a-fA-F]{64}\z")) throw new Refused("key-invalid");
        return Enumerable.Range(0, 32).Select(index => Convert.ToByte(hex.Substring(index * 2, 2), 16)).ToArray();
    }

    static byte[] Random(int length) {
        byte[] bytes = new byte[length];
        using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(bytes);
        return bytes;
    }
}
