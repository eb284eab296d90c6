/*
 * Runs the console's service actions (status, backup, restart, update-now) off the UI thread and
 * tracks an update across calls. RunAction checks the read-only, busy, preview, restore and
 * pending-update flags, then renders the result or falls back to warning text. An accepted update
 * hand-off switches from the status timer to the update timer. PollUpdate then reads the updater's
 * record file until a finished record appears that is not older than the hand-off. A failed or
 * unaccepted hand-off marks the outcome unknown, and only a later full status for the same request
 * clears it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;

internal sealed partial class ServerConsole : Form {
        async void RunAction(string operation) {
            if (readOnly) {
                // In read-only mode only a status refresh passes, and not during preview.
                if (operation=="status" && !preview) RefreshPublicStatus();
                return;
            }
            // Captured before any await, so ResolveUnknownUpdate can tell whether a newer hand-off
            // replaced this request while the status call ran.
            var claimedUpdate = updateRequest;
            // During restore reconciliation only status runs. While an update is pending, status
            // runs only once the outcome is "unknown", so a "running" update blocks every action.
            if (busy || preview || restoreNeedsReconciliation && operation!="status" || updatePending && !(operation=="status" && lastUpdateState=="unknown") || operation=="update-now" && mode!="production") return;
            SetBusy(true);
            feedback.Text = operation=="status" ? "Serverstatus wird geprüft …" :
                operation=="backup" ? "Sicherung wird erstellt und geprüft …" :
                operation=="restart" ? "Dienst wird neu gestartet …" : "Freigegebene Updates werden geprüft …";
            // The request id and hand-off time are set before the call, so PollUpdate can ignore
            // records started earlier.
            if(operation=="update-now") BeginUpdateRequest();
            try {
                IDictionary<string,object> result;
                IDictionary<string,object> review = null;
                // review is written inside the lambda and read only after the task finishes. A
                // null answer leaves result null, and ContainsKey then throws into the catch path.
                result = await Task.Run(() => { var answer = ServerApi.Execute(operation); review = answer==null ? null : answer.Review; return answer==null ? null : answer.Data; });
                if (review!=null) AcceptReviewState(review);
                if (operation=="update-now") { HandleUpdateResponse(result); return; }
                // A failed status fills the diagnostic panel, while other failed actions only show
                // the reason.
                if (result.ContainsKey("error") && operation=="status") { RenderDiagnostic(result); return; }
                if (result.ContainsKey("error")) { feedback.Text = DiagnosticText(Value(result,"reason")); return; }
                if (operation=="status") {
                    Render(result);
                    ResolveUnknownUpdate(result,claimedUpdate);
                    // Priority order: restore warning, then the server's management-claim message,
                    // then the last update text, else a timestamp.
                    feedback.Text = restoreNeedsReconciliation ? "Wiederherstellung: Dienst gestoppt lassen. Zustellungen abgleichen und Freigaben vor Aktivierung erneut bestätigen." :
                        result.ContainsKey("managementClaim") ? Value(result,"message") :
                        lastUpdateText ?? "Stand: " + DateTime.Now.ToString("HH:mm:ss") + " · Dienst läuft unabhängig von diesem Fenster.";
                } else {
                    feedback.Text = Value(result,"message");
                    // After a backup or restart, the cards are refreshed from a fresh status call.
                    Render(await Task.Run(ServerApi.Status));
                }
            }
            catch {
                if (operation=="status") {
                    service.Text="Status nicht verfügbar"; service.ForeColor=Warning; statusCard.BackColor=ColorTranslator.FromHtml("#FFF7E8");
                    database.Text="Keine vollständige Antwort erhalten · erneut prüfen"; database.ForeColor=Warning;
                    invoiceProtection.Visible=false; backup.Text="Sicherungsstatus nicht verfügbar"; backup.ForeColor=Warning; backupCard.BackColor=ColorTranslator.FromHtml("#FFF7E8");
                    version.Text="Server unbekannt";
                }
                // A failed update-now call may still have reached the server, so its result
                // becomes unknown rather than failed.
                if (operation=="update-now") MarkUpdateUnknown();
                else { tray.Text="PraxisSMS · Verwaltungsaktion nicht abgeschlossen"; feedback.Text="Status konnte nicht vollständig geladen werden. Erneut prüfen; ggf. Support kontaktieren."; }
            }
            finally { SetBusy(false); }
        }
        /// <summary>
        /// handoffAt is UTC, which DateTimeOffset turns into the Unix milliseconds that PollUpdate
        /// compares.
        /// </summary>
        void BeginUpdateRequest() { updateRequest = Guid.NewGuid().ToString("N"); handoffAt = DateTime.UtcNow; lastUpdateState = null; lastUpdateText = null; }
        void HandleUpdateResponse(IDictionary<string,object> result) {
            // An error answer means no hand-off took place, so the request id is dropped.
            if (result.ContainsKey("error")) { updateRequest = null; feedback.Text = DiagnosticText(Value(result,"reason")); return; }
            // Anything but an accepted hand-off leaves the outcome open, as a failed call does.
            if (!BoolValue(result,"accepted")) throw new InvalidOperationException();
            updatePending = true; lastUpdateState = "running"; timer.Stop(); updateTimer.Start();
            feedback.Text = Value(result,"message") ?? "Update wird installiert …";
        }
        void MarkUpdateUnknown() {
            // updatePending stays true, so RunAction refuses everything but a status check.
            updatePending = true; lastUpdateState = "unknown"; updateTimer.Stop();
            lastUpdateText = feedback.Text = "Updateergebnis unbekannt. Status prüfen; erst danach weitere Aktionen.";
            tray.Text = "PraxisSMS · Updateergebnis unbekannt";
        }
        void ResolveUnknownUpdate(IDictionary<string,object> status, string claimedUpdate) {
            // Only a full status settles it, and only for the request that was current when the
            // status call began.
            if (lastUpdateState != "unknown" || claimedUpdate != updateRequest || Value(status,"version") == null) return;
            // The stored text appears in the feedback line when RunAction finishes this status.
            updatePending = false; lastUpdateState = null; updateRequest = null;
            lastUpdateText = "Updateergebnis geklärt: Server läuft mit Version " + Value(status,"version") + ".";
        }
        /// <summary>
        /// Reads the updater's latest-update record; a running update keeps the console waiting.
        /// </summary>
        IDictionary<string,object> ReadLatestUpdate() {
            IDictionary<string,object> record;
            // Any read or parse failure returns null, which PollUpdate treats as no state and
            // keeps waiting.
            try { record = json.DeserializeObject(System.IO.File.ReadAllText(System.IO.Path.Combine(DataFolder(), "latest-update.json"))) as IDictionary<string,object>; }
            catch { return null; }
            // A running record marks the update pending and starts the update timer for whichever
            // caller read it.
            if (Value(record,"state") == "running") { updatePending = true; lastUpdateState = "running"; feedback.Text = "Update läuft …"; updateTimer.Start(); SetBusy(busy); }
            return record;
        }
        void PollUpdate() {
            var record = ReadLatestUpdate();
            var state = Value(record,"state");
            // A record started before this console's hand-off belongs to an earlier update.
            if (state == null || state == "running" || updateRequest != null &&
                Convert.ToInt64(Value(record,"startedAt") ?? "0") < new DateTimeOffset(handoffAt).ToUnixTimeMilliseconds()) return;
            updateTimer.Stop(); updatePending = false; lastUpdateState = state; lastUpdateText = Value(record,"message");
            // The balloon appears once per request id, and notifiedUpdate remembers the last one
            // shown.
            if (notifiedUpdate != updateRequest) { notifiedUpdate = updateRequest; tray.ShowBalloonTip(5000, "PraxisSMS", lastUpdateText ?? state, ToolTipIcon.Info); }
            // Busy and pending are cleared first, so this unawaited status call passes RunAction's
            // checks.
            updateRequest = null; SetBusy(false); RunAction("status"); timer.Start();
        }
}
