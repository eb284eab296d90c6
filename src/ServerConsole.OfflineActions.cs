/*
 * Runs the administrator-only offline recovery steps of the console: e-mail code confirmation of
 * the practice, restore review steps, and snapshot actions that show a recovery code, inspect an
 * archive or restore it. Each action checks the shared guard flags, sets busy, writes a request
 * through WriteRequest, runs Invoke on a background task, and checks the response before it
 * changes state. The steps feed each other: a confirmed vault session supplies vaultSessionId for
 * snapshot requests, and an inspection stores snapshotFingerprint for the later restore. Once
 * restoreNeedsReconciliation is set, the vault and snapshot actions return at once.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.ServiceProcess;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Win32;

internal sealed partial class ServerConsole : Form {

    /// <summary>
    /// Does something only for the two vault restore operations while PracticeRecoveryAvailable()
    /// is false. The challenge sends an empty request after clearing the restore code and any vault
    /// state. The confirm needs an unexpired challenge session and sends the typed codes. After
    /// writing, the request's code entries and the code boxes are cleared whether or not the write
    /// succeeded. The confirmed expiry is capped at the challenge expiry: a confirmation valid to
    /// 900 with a challenge ending at 600 keeps 600. Any failure invalidates the vault. A
    /// confirmation with an archive path starts the inspection at once.
    /// </summary>
    async Task RunVaultAction(string operation){var vaultRestore=operation=="restore-vault-challenge"||operation=="restore-vault-confirm";if(vaultRestore&&!PracticeRecoveryAvailable()){if(!RecoveryVaultAvailable()||readOnly||preview||mode!="production"||busy||updatePending||pending!=null||restoreNeedsReconciliation||!IsAdministrator())return;bool autoOffline=false;SetBusy(true);try{Dictionary<string,object> vaultRequest;try{if(operation=="restore-vault-challenge"){restoreCode.Clear();InvalidateVault();vaultRequest=new Dictionary<string,object>();vaultStatus.Text="E-Mail-Codes werden angefordert …";}else{if(vaultChallengeSessionId==null||vaultExpiresAt<=EpochNow())throw new InvalidOperationException();vaultRequest=VaultConfirmRequest(vaultChallengeSessionId,vaultGroups,vaultCodes.ConvertAll(box=>box.Text));vaultStatus.Text="E-Mail-Codes werden geprüft …";}string vaultRequestId;try{vaultRequestId=WriteRequest(vaultRequest);}finally{if(vaultRequest.TryGetValue("codes",out var opened))foreach(var entry in(List<Dictionary<string,object>>)opened)entry.Clear();vaultRequest.Clear();ClearVaultCodes();}var vaultSession=vaultChallengeSessionId;var vaultResponse=await Task.Run(()=>Invoke(operation,vaultRequestId));if(operation=="restore-vault-challenge")AcceptVaultChallenge(vaultResponse);else{var vaultExpiry=ParseVaultConfirmation(vaultResponse,vaultSession,EpochNow());if(vaultExpiresAt<=EpochNow())throw new InvalidOperationException();vaultExpiry=Math.Min(vaultExpiry,vaultExpiresAt);InvalidateVault();vaultSessionId=vaultSession;vaultExpiresAt=vaultExpiry;vaultTimer.Start();vaultStatus.Text="Praxis bestätigt. Serversicherung kann geprüft werden.";autoOffline=!string.IsNullOrEmpty(restoreArchive.Text);}}catch{InvalidateVault();vaultStatus.Text="Praxisbestätigung nicht abgeschlossen. Bitte bei Bedarf erneut anfordern.";feedback.Text="Praxisbestätigung nicht abgeschlossen.";}}finally{ClearVaultCodes();SetBusy(false);}if(autoOffline)await RunOfflineAction("snapshot-inspect");}
    }

    /// <summary>
    /// async void, so every failure must end in the catch here and never reach the caller.
    /// </summary>
    async void RunReview(string operation){
        if(!OfflineControlsAvailable()||readOnly||preview||mode!="production"||busy||updatePending||!IsAdministrator())return;
        SetBusy(true);timer.Stop();
        try{
            string requestId=null;
            // Only reading the review state needs no request file, so requestId stays null for it.
            if(operation!="restore-review-state")requestId=WriteRequest(RestoreReviewRequest(operation,restoreReviewId,restoreReviewRevision,reviewConfirmation.Text,previousServerOffline.Checked,providerResultsReviewed.Checked,sourceReviewed.Checked,pendingJobsReviewed.Checked));
            // Set before Invoke, so a start or completion that fails or never answers still leaves
            // the console marked as needing reconciliation.
            if(operation!="restore-review-state")restoreNeedsReconciliation=true;
            var response=await Task.Run(()=>Invoke(operation,requestId));
            // An error response changes no review state and only clears the local paused and
            // can-start flags.
            if(response.ContainsKey("error")){reviewChannelsPaused=reviewCanStart=false;feedback.Text="Prüfschritt nicht bestätigt. Dienst und Versandfreigaben unverändert lassen; Prüfstatus erneut laden.";return;}
            if(operation=="restore-review-state"){AcceptReviewState(response);feedback.Text=reviewStatus.Text;return;}
            // A start or completion counts only when the service runs and SMS, rules and invoice
            // automation are all reported paused; anything else goes to the catch.
            if(Value(response,"service")!="Running"||!BoolValue(response,"smsPaused")||!BoolValue(response,"rulesPaused")||!BoolValue(response,"invoiceAutomationPaused"))throw new InvalidOperationException();
            // The state is read again instead of being taken from the action's own response.
            AcceptReviewState(await Task.Run(ReviewRead));
            feedback.Text=operation=="restore-review-start"?"Server läuft ausschließlich zur Prüfung. Versand und Automatik bleiben pausiert. Jetzt Daten und Quelle im PraxisSMS-Client prüfen.":"Prüfung abgeschlossen. SMS-Gruppen, Erinnerungen und Rechnungsautomatik bleiben deaktiviert; im Client gezielt einrichten.";
        }catch{reviewChannelsPaused=reviewCanStart=false;feedback.Text="Prüfergebnis unbestätigt. Keine automatische Wiederholung; Prüfstatus erneut laden.";}
        finally{SetBusy(false);if(!restoreNeedsReconciliation&&!updatePending)timer.Start();}
    }

    /// <summary>
    /// Lets event handlers start an offline action, while RunVaultAction awaits RunOfflineAction
    /// directly.
    /// </summary>
    async void StartOfflineAction(string operation){await RunOfflineAction(operation);}

    async Task RunOfflineAction(string operation){
        if(!OfflineControlsAvailable()||readOnly||preview||mode!="production"||busy||updatePending||pending!=null||restoreNeedsReconciliation||!IsAdministrator())return;
        // Only showing the recovery code is allowed before snapshot actions become available.
        if(operation!="recovery-code"&&!SnapshotActionsAvailable()){feedback.Text="Offline-Wiederherstellung ist noch nicht verfügbar.";return;}
        SetBusy(true);
        try{
            string requestId=null;
            if(operation!="recovery-code")requestId=WriteRequest(SnapshotRequest(operation,restoreArchive.Text,restoreCode.Text,snapshotFingerprint,restoreConfirmation.Text,restoreRelocate.Checked,vaultSessionId));
            // Vault, timers and the reconciliation flag change before Invoke, so a failed or lost
            // restore still blocks later offline and vault actions.
            if(operation=="snapshot-restore"){InvalidateVault();restoreNeedsReconciliation=true;timer.Stop();updateTimer.Stop();feedback.Text="Server wird offline wiederhergestellt. Dienst bleibt anschließend gestoppt.";}
            var response=await Task.Run(()=>Invoke(operation,requestId));
            if(response.ContainsKey("error")){InvalidateVault();feedback.Text=operation=="snapshot-restore"?"Wiederherstellung nicht bestätigt. Dienststatus und Wiederherstellungsjournal prüfen.":"Offline-Aktion nicht abgeschlossen.";return;}
            // The code is removed from the response dictionary once it has been read, and it is
            // shown only if ValidRecoveryCode accepts it.
            if(operation=="recovery-code"){string code=Value(response,"recoveryCode");response.Remove("recoveryCode");if(!ValidRecoveryCode(code))throw new InvalidOperationException();recoveryDisplay.Text=code;recoveryDisplay.Visible=true;feedback.Text="Recoverycode nur für die geschützte Aufbewahrung anzeigen oder exportieren.";}
            else if(operation=="snapshot-inspect"){string fingerprint=Value(response,"fingerprint");if(!ValidRecoveryCode(fingerprint))throw new InvalidOperationException();snapshotFingerprint=fingerprint;feedback.Text="Sicherung geprüft ("+Value(response,"records")+" Einträge). Wiederherstellung erfordert die ausdrückliche Bestätigung.";}
            else{
                // A restore is accepted only if all five reported values match; one mismatch goes
                // to the catch, which also invalidates the vault.
                if(Value(response,"state")!="restored"||Value(response,"service")!="Stopped"||!BoolValue(response,"paused")||!BoolValue(response,"activationBlocked")||!BoolValue(response,"requiresReauthorization"))throw new InvalidOperationException();
                // No service is started or confirmed here, so senders remain paused/blocked until fresh authorization.
                snapshotFingerprint=null;restoreConfirmation.Clear();restoreCode.Clear();recoveryDisplay.Clear();recoveryDisplay.Visible=false;AcceptReviewState(await Task.Run(ReviewRead));feedback.Text="Server wiederhergestellt. Dienst bleibt gestoppt. Versand und Automatik pausiert; vor Aktivierung Zustellungen abgleichen und Freigaben erneut bestätigen.";
            }
        }catch{InvalidateVault();feedback.Text=operation=="snapshot-restore"?"Ergebnis unbestätigt. Dienststatus prüfen und Wiederherstellungsjournal abgleichen; Dienst nicht eigenständig starten.":"Offline-Aktion nicht abgeschlossen.";}
        finally{SetBusy(false);}
    }
}
