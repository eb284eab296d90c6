/*
 * Covers unlocking a backup with e-mail codes when the local key is gone, and the strict checks on
 * vault and move answers. The end-to-end test takes the sent code from the Outbox file named after
 * the console's challenge session. It first enters a wrong code, which must clear the session and
 * its code boxes, then requests again and restores with the right code. The second test passes
 * hand-built answers to the static parsers and request builder, each with one flaw, and expects
 * InvalidOperationException, with the clock fixed at 1000.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

public class VaultTests {
    static void RequestCodes(ServerConsole console, Form window) {
        Driver.Click(console, window, "E-Mail-Codes anfordern");
        // Exactly one code box must appear.
        Assert.Single(Driver.Get<List<TextBox>>(console, "vaultCodes"));
    }

    static string SentCode(ServerConsole console) {
        // The mail file is named after the session id with "-1.txt" appended, so it must be read
        // while vaultChallengeSessionId is set; the six digits after "E-Mail-Code: " are taken.
        string mail = File.ReadAllText(Path.Combine(Driver.Data, "Outbox", Driver.Get<string>(console, "vaultChallengeSessionId") + "-1.txt"));
        return Regex.Match(mail, @"E-Mail-Code: (\d{6})").Groups[1].Value;
    }

    [Fact]
    public void EmailCodesUnlockABackupThatTheLocalKeyDoesNotOpen() {
        using (ServerConsole console = Driver.Start()) {
            string chosen = RecoveryTests.Backup(console);
            // With key.hex deleted and no code typed, the inspection fails, so the e-mail route is
            // needed.
            File.Delete(Path.Combine(Driver.Data, "key.hex"));
            Form window = RecoveryTests.Recovery(console);
            RecoveryTests.Type(window, "Serversicherung (*.t2smsfull)", chosen);
            Driver.Click(console, window, "Sicherung prüfen");
            Assert.Equal("Offline-Aktion nicht abgeschlossen.", Driver.Text(console, "feedback"));

            RequestCodes(console, window);
            // Adding one modulo 1000000 and padding to six digits always gives a different
            // six-digit code, e.g. 999999 becomes 000000.
            string wrong = ((int.Parse(SentCode(console)) + 1) % 1000000).ToString("D6");
            Driver.Get<List<TextBox>>(console, "vaultCodes")[0].Text = wrong;
            Driver.Click(console, window, "Codes bestätigen");
            // A wrong code ends the attempt: the session id is cleared and the code boxes are
            // removed, so codes must be requested again.
            Assert.Equal("Praxisbestätigung nicht abgeschlossen.", Driver.Text(console, "feedback"));
            Assert.Null(Driver.Get<string>(console, "vaultChallengeSessionId"));
            Assert.Empty(Driver.Get<List<TextBox>>(console, "vaultCodes"));

            RequestCodes(console, window);
            Driver.Get<List<TextBox>>(console, "vaultCodes")[0].Text = SentCode(console);
            Driver.Click(console, window, "Codes bestätigen");
            // Until polls because the inspection result may not be set yet when the click returns.
            Driver.Until(() => Driver.Text(console, "feedback").StartsWith("Sicherung geprüft (2 Einträge)."));
            RecoveryTests.Type(window, "Zum Wiederherstellen WIEDERHERSTELLEN eingeben", "WIEDERHERSTELLEN");
            Driver.Click(console, window, "Wiederherstellen");
            Assert.StartsWith("Server wiederhergestellt.", Driver.Text(console, "feedback"));
        }
    }

    /// <summary>
    /// Builds an answer from alternating key and value arguments; an odd count throws on the
    /// missing value.
    /// </summary>
    static Dictionary<string, object> Answer(params object[] pairs) {
        Dictionary<string, object> answer = new Dictionary<string, object>();
        for (int index = 0; index < pairs.Length; index += 2) answer[(string)pairs[index]] = pairs[index + 1];
        return answer;
    }

    [Fact]
    public void VaultAndMoveAnswersAreRefusedOnAnyFlaw() {
        // With now at 1000, a challenge's expiresAt must lie after now and at most 600000 later,
        // so 601000 passes while 601001 and 1000 fail.
        long now = 1000;
        string session = Guid.NewGuid().ToString("N"), key = new string('a', 64);
        Func<string, Dictionary<string, object>> group = label => Answer("key", key, "label", label);
        Assert.Equal(session, ServerConsole.ParseVaultChallenge(Answer("ok", true, "sessionId", session, "expiresAt", 601000L, "groups", new object[] { group("Praxis") }), now).SessionId);
        // Each flawed answer breaks one rule: ok as a string, an error field, expiresAt as a
        // double, an expiry too late or not after now, a malformed session id, no groups, two
        // groups, a 39-character label, or a label with a right-to-left override character.
        foreach (Dictionary<string, object> flawed in new[] {
            Answer("ok", "true", "sessionId", session, "expiresAt", 2000, "groups", new object[] { group("Praxis") }),
            Answer("ok", true, "error", "x", "sessionId", session, "expiresAt", 2000, "groups", new object[] { group("Praxis") }),
            Answer("ok", true, "sessionId", session, "expiresAt", 2000.0, "groups", new object[] { group("Praxis") }),
            Answer("ok", true, "sessionId", session, "expiresAt", 601001, "groups", new object[] { group("Praxis") }),
            Answer("ok", true, "sessionId", session, "expiresAt", 1000, "groups", new object[] { group("Praxis") }),
            Answer("ok", true, "sessionId", "SESSION", "expiresAt", 2000, "groups", new object[] { group("Praxis") }),
            Answer("ok", true, "sessionId", session, "expiresAt", 2000, "groups", new object[0]),
            Answer("ok", true, "sessionId", session, "expiresAt", 2000, "groups", new object[] { group("A"), group("B") }),
            Answer("ok", true, "sessionId", session, "expiresAt", 2000, "groups", new object[] { group("Praxis " + new string('b', 32)) }),
            Answer("ok", true, "sessionId", session, "expiresAt", 2000, "groups", new object[] { group("Praxis\u202E") }) })
            Assert.Throws<InvalidOperationException>(() => ServerConsole.ParseVaultChallenge(flawed, now));

        // A confirmation returns its expiry and is refused when verified is false or the session
        // id differs from the expected one.
        Assert.Equal(2000, ServerConsole.ParseVaultConfirmation(Answer("ok", true, "sessionId", session, "verified", true, "expiresAt", 2000), session, now));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.ParseVaultConfirmation(Answer("ok", true, "sessionId", session, "verified", false, "expiresAt", 2000), session, now));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.ParseVaultConfirmation(Answer("ok", true, "sessionId", session, "verified", true, "expiresAt", 2000), Guid.NewGuid().ToString("N"), now));

        List<ServerConsole.VaultGroup> groups = new List<ServerConsole.VaultGroup> { new ServerConsole.VaultGroup { Key = key, Label = "Praxis" } };
        // Each group needs one six-digit code. A five-digit code or more codes than groups is
        // refused, and a duplicated group is refused even with two codes.
        Assert.Equal(session, ServerConsole.VaultConfirmRequest(session, groups, new[] { "123456" })["sessionId"]);
        Assert.Throws<InvalidOperationException>(() => ServerConsole.VaultConfirmRequest(session, groups, new[] { "12345" }));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.VaultConfirmRequest(session, groups, new[] { "123456", "123456" }));
        groups.Add(groups[0]);
        Assert.Throws<InvalidOperationException>(() => ServerConsole.VaultConfirmRequest(session, groups, new[] { "123456", "654321" }));

        // Move answers are checked per step. request may expire 3600000 after now, and authorize
        // is refused past 600000 or with a session id. redeem needs verified and the expected
        // session. A request answer with a note but no session id is refused, and so is a step
        // name that is not a move step.
        Assert.Equal(3601000, ServerConsole.ParseMoveResponse("restore-move-request", Answer("ok", true, "expiresAt", 3601000L, "exported", true, "sessionId", session), null, now));
        Assert.Equal(2000, ServerConsole.ParseMoveResponse("restore-move-authorize", Answer("ok", true, "expiresAt", 2000, "exported", true), null, now));
        Assert.Equal(2000, ServerConsole.ParseMoveResponse("restore-move-redeem", Answer("ok", true, "expiresAt", 2000, "verified", true, "sessionId", session), session, now));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.ParseMoveResponse("restore-move-authorize", Answer("ok", true, "expiresAt", 601001, "exported", true), null, now));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.ParseMoveResponse("restore-move-authorize", Answer("ok", true, "expiresAt", 2000, "exported", true, "sessionId", session), null, now));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.ParseMoveResponse("restore-move-request", Answer("ok", true, "expiresAt", 2000, "exported", true, "note", "x"), null, now));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.ParseMoveResponse("restore-move-redeem", Answer("ok", true, "expiresAt", 2000, "verified", true, "sessionId", session), Guid.NewGuid().ToString("N"), now));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.ParseMoveResponse("restore-move-redeem", Answer("ok", true, "expiresAt", 2000, "exported", true, "sessionId", session), session, now));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.ParseMoveResponse("restore-vault-confirm", Answer("ok", true, "expiresAt", 2000, "exported", true), null, now));
    }
}
