/*
 * Starts the console and supplies the event handlers of its main form. Main picks the production
 * or sandbox instance and an entry mode from the arguments, the running executable's path and
 * administrator rights. A non-administrator start of the installed production console copies the
 * executable into local application data and relaunches that copy read-only. A named mutex per
 * instance allows one window, and a preview run renders fixed sample data into an image instead.
 * The handlers route user and timer events to shared helpers and are gated by the busy, pending,
 * quitting and vault session fields.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Security.Principal;
using System.Threading;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

sealed partial class ServerConsole : Form {
    /// <summary>
    /// The palette used by the painting code below: Border outlines panels and secondary buttons,
    /// Surface fills disabled buttons, Muted colours disabled text, and Green draws the secondary
    /// focus ring.
    /// </summary>
    static readonly System.Drawing.Color Navy = System.Drawing.ColorTranslator.FromHtml("#0B2D5B");
    static readonly System.Drawing.Color Mint = System.Drawing.ColorTranslator.FromHtml("#E6F6EE");
    static readonly System.Drawing.Color Green = System.Drawing.ColorTranslator.FromHtml("#147A56");
    static readonly System.Drawing.Color Muted = System.Drawing.ColorTranslator.FromHtml("#52647A");
    static readonly System.Drawing.Color Surface = System.Drawing.ColorTranslator.FromHtml("#F5F8FA");
    static readonly System.Drawing.Color Border = System.Drawing.ColorTranslator.FromHtml("#DCE4EA");
    static readonly System.Drawing.Color Warning = System.Drawing.ColorTranslator.FromHtml("#9A5B00");
    internal sealed class PublicStatus { internal long ObservedAt; internal string State; internal string Version; }
    /// <summary>
    /// A padded card panel that fills its parent. The background pass clears to the parent's
    /// surface colour and fills a rounded shape with BackColor, then the paint pass strokes the
    /// outline in Border.
    /// </summary>
    sealed class StatusPanel : Panel {
        internal StatusPanel() {
            DoubleBuffered = true; AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            Dock = System.Windows.Forms.DockStyle.Fill; Padding = new System.Windows.Forms.Padding(12);
            Margin = new System.Windows.Forms.Padding(0);
        }
        protected override void OnPaintBackground(PaintEventArgs e) {
            // Below 2 pixels, Width - 1 or Height - 1 would give an empty rectangle, so no path is
            // built.
            if (Width < 2 || Height < 2) return;
            e.Graphics.Clear(ParentSurface(this)); e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // The corner radius scales with the font: at 9 pt it is 8, and at 12 pt it is 8 * 12 /
            // 9 = 10.67, truncated to 10.
            using (var path = RoundPath(new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1), (int)(8 * Font.Size / 9f)))
            using (var b = new System.Drawing.SolidBrush(BackColor)) e.Graphics.FillPath(b, path);
        }
        protected override void OnPaint(PaintEventArgs e) {
            if (Width < 2 || Height < 2) return;
            e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var path = RoundPath(new System.Drawing.Rectangle(0, 0, Width - 1, Height - 1), (int)(8 * Font.Size / 9f)))
            using (var p = new System.Drawing.Pen(Border)) e.Graphics.DrawPath(p, path);
            // The base call comes after the outline, so Paint handlers draw on top of the card.
            base.OnPaint(e);
        }
    }
    /// <summary>
    /// An owner-drawn button. Mouse and focus events update hovered and pressed and invalidate, so
    /// OnPaint always picks the fill for the current state.
    /// </summary>
    sealed class ActionControl : Button {
        internal bool Primary; private bool hovered, pressed;
        internal ActionControl() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); FlatStyle = System.Windows.Forms.FlatStyle.Flat; FlatAppearance.BorderSize = 0; UseVisualStyleBackColor = false; AccessibleRole = System.Windows.Forms.AccessibleRole.PushButton; }
        protected override void OnMouseEnter(System.EventArgs e) { hovered = true; Invalidate(); base.OnMouseEnter(e); }
        /// <summary>
        /// Leaving also clears pressed, so dragging out with the mouse button held does not keep
        /// the pressed look.
        /// </summary>
        protected override void OnMouseLeave(System.EventArgs e) { hovered = pressed = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { pressed = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { pressed = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnGotFocus(System.EventArgs e) { Invalidate(); base.OnGotFocus(e); }
        protected override void OnLostFocus(System.EventArgs e) { Invalidate(); base.OnLostFocus(e); }
        protected override void OnEnabledChanged(System.EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        /// <summary>
        /// Clearing to the parent's surface makes the corners outside the rounded shape match the
        /// container.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e) { e.Graphics.Clear(ParentSurface(this)); }
        protected override void OnPaint(PaintEventArgs e) {
            if (Width < 3 || Height < 3) return;
            var g = e.Graphics; g.Clear(ParentSurface(this)); g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            // A disabled button gets Surface whether primary or not. Otherwise, for example, a
            // hovered primary button gets (20, 62, 108) and a pressed secondary one gets (205,
            // 236, 221).
            var fill = !Enabled ? Surface : Primary ? (pressed ? System.Drawing.Color.FromArgb(7, 30, 60) : hovered ? System.Drawing.Color.FromArgb(20, 62, 108) : Navy) : (pressed ? System.Drawing.Color.FromArgb(205, 236, 221) : hovered ? Mint : System.Drawing.Color.White);
            // The shape is inset by 1 pixel and is 3 pixels smaller than the control, so the pen
            // stays inside; the size guard above keeps it positive.
            using (var path = RoundPath(new System.Drawing.Rectangle(1, 1, Width - 3, Height - 3), (int)(6 * Font.Size / 9f)))
            using (var b = new System.Drawing.SolidBrush(fill)) using (var p = new System.Drawing.Pen(Enabled ? (Primary ? fill : Border) : Border)) { g.FillPath(b, path); g.DrawPath(p, path); }
            // A 2-pixel ring inset by 3 pixels is drawn only when the control has focus and focus
            // cues are shown. It is white on primary and Green on secondary buttons.
            if (Focused && ShowFocusCues)
                using (var path = RoundPath(new System.Drawing.Rectangle(3, 3, Width - 7, Height - 7), (int)(4 * Font.Size / 9f)))
                using (var p = new System.Drawing.Pen(Primary ? System.Drawing.Color.White : Green, 2)) g.DrawPath(p, path);
            // The text area shrinks each side by half the padding total: with 8 pixels left and 8
            // right, Horizontal is 16, so each side moves in by 8.
            TextRenderer.DrawText(g, Text, Font, System.Drawing.Rectangle.Inflate(ClientRectangle, -Padding.Horizontal / 2, -Padding.Vertical / 2), !Enabled ? Muted : Primary ? System.Drawing.Color.White : Navy, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
    internal sealed class VaultGroup { internal string Key, Label; }
    internal sealed class VaultChallengeData { internal string SessionId; internal long ExpiresAt; internal List<VaultGroup> Groups; }
    internal sealed class StatusAccessRule { internal string Sid; internal uint Mask; internal bool Allow; }
    /// <summary>
    /// Returns the process exit code: 5 when the mode cannot be resolved or is rejected, 1 when
    /// launching the status copy fails, and 0 otherwise, including when another instance already
    /// holds the mutex.
    /// </summary>
    [STAThread]
    static int Main(string[] args) {
        System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
        // Preview needs "--preview" as the first of exactly two or three arguments; args[1] is the
        // path where the rendered image is saved.
        var preview = (args.Length == 2 || args.Length == 3) && args[0] == "--preview";
        string instance, mode;
        try {
            // The --production flag alone selects production. Without it, outside preview,
            // production is chosen only when the running executable is the installed production
            // console.
            instance = Array.IndexOf(args, "--production") >= 0 || (!preview && SamePath(System.Windows.Forms.Application.ExecutablePath, InstalledConsole("production"))) ? "production" : "sandbox";
            // Tracing a non-administrator starting the installed production console with no flags:
            // production and installed are true, administrator and adminFlag are false, so
            // EntryMode returns "copy".
            mode = EntryMode(instance == "production", preview, Array.IndexOf(args, "--admin") >= 0, IsAdministrator(), !preview && SamePath(System.Windows.Forms.Application.ExecutablePath, InstalledConsole(instance)), !preview && IsStatusCopy(System.Windows.Forms.Application.ExecutablePath), Array.IndexOf(args, "--readonly-status") >= 0);
        }
        catch { return 5; }
        if (mode == "reject") return 5;
        if (mode == "copy") {
            try {
                // The tray flag is passed on to the copy, and this process ends at once without
                // waiting for it.
                LaunchStatusCopy(Array.IndexOf(args, "--tray") >= 0);
                return 0;
            } catch { return 1; }
        }
        // Only "status" makes the window read-only; "console" gives full control.
        var readOnly = mode == "status";
        // The mutex name decides which starts exclude each other. Preview adds a new GUID so it
        // never collides, read-only status adds the user's SID so each user has their own status
        // window, and other modes share the instance name. The Local prefix scopes the name to the
        // session.
        var instanceName = "Local\\JALVILIAServerConsole-" + (preview ? "preview-" + System.Guid.NewGuid().ToString("N") : readOnly ? "readonly-production-" + System.Security.Principal.WindowsIdentity.GetCurrent().User.Value : instance);
        using (var single = new System.Threading.Mutex(true, instanceName, out bool available)) {
            if (!available) return 0;
            using (var form = new ServerConsole(instance, preview, readOnly)) {
                if (preview) {
                    // Fixed sample values let the layout render without a server; the backup time
                    // is the current moment.
                    form.Render(new Dictionary<string, object> { { "service", "Running" }, { "reachable", true }, { "version", "0.1.13" }, { "detail", new Dictionary<string, object> { { "database", true }, { "backupAt", System.DateTimeOffset.Now.ToString("o") }, { "backupStatus", "success" }, { "backupAvailable", true } } } });
                    form.feedback.Text = "Layout-Vorschau · keine Verbindung und keine Dienstaktion";
                    // DoEvents lets pending layout and paint messages run before the window is
                    // captured.
                    form.Show(); System.Windows.Forms.Application.DoEvents();
                    using (var bmp = new System.Drawing.Bitmap(form.Width, form.Height)) { form.DrawToBitmap(bmp, new System.Drawing.Rectangle(0,0,bmp.Width,bmp.Height)); bmp.Save(args[1]); }
                    return 0;
                }
                // In tray mode the form is shown and hidden at once to create its handle without a
                // visible window. The formless message loop then runs until ExitThread, which Quit
                // and ExternalClose call.
                if (Array.IndexOf(args, "--tray") >= 0) { form.Show(); form.Hide(); System.Windows.Forms.Application.Run(); }
                else System.Windows.Forms.Application.Run(form);
            }
        }
        return 0;
    }
    const string ConsoleExe = "JALVILIA.Serververwaltung.exe";
    const string UpdaterExe = "JALVILIA.Updater.exe";
    /// <summary>
    /// Checks the current process token, so a process running without elevation under UAC is not
    /// reported as an administrator.
    /// </summary>
    static bool IsAdministrator() { return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
    /// <summary>
    /// Full paths compared case-insensitively with a trailing separator ignored; a null path never
    /// matches.
    /// </summary>
    static bool SamePath(string a, string b) {
        if (a == null || b == null) return false;
        char[] separators = { System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar };
        return string.Equals(System.IO.Path.GetFullPath(a).TrimEnd(separators), System.IO.Path.GetFullPath(b).TrimEnd(separators), StringComparison.OrdinalIgnoreCase);
    }
    /// <summary>
    /// The installation folder of an instance under ProgramFiles; the sandbox has one of its own.
    /// </summary>
    static string Installation(string instance) {
        // The ProgramFiles environment variable is tried first, with the special folder as
        // fallback. Production maps to JALVILIA\PraxisSMS and every other value to
        // JALVILIA\PraxisSMS Sandbox.
        return System.IO.Path.Combine(Environment.GetEnvironmentVariable("ProgramFiles") ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "JALVILIA", instance == "production" ? "PraxisSMS" : "PraxisSMS Sandbox");
    }
    static string ProductionManagement() { return System.IO.Path.Combine(Installation("production"), "Management"); }
    static string ProductionUpdater() { return System.IO.Path.Combine(Installation("production"), "Updater"); }
    /// <summary>
    /// True only when the production Management folder exists and the updater executable is present
    /// in the Updater folder.
    /// </summary>
    static bool ProductionLayout() { return System.IO.Directory.Exists(ProductionManagement()) && System.IO.File.Exists(System.IO.Path.Combine(ProductionUpdater(), UpdaterExe)); }
    static string InstalledConsole(string instance) { return System.IO.Path.Combine(Installation(instance), "Management", ConsoleExe); }
    /// <summary>
    /// "status" only for the production status copy asked for read-only status, "copy" when a
    /// user without administrator rights starts the installed production console, "reject" when
    /// that user asked for --admin or the console is not the installed one, else "console".
    /// </summary>
    internal static string EntryMode(bool production, bool preview, bool adminFlag, bool administrator, bool installed, bool statusCopy, bool readOnlyStatus) {
        // The read-only flag is checked first so it can never lead to the full console: a sandbox
        // start with that flag, or any start outside the status copy, is rejected.
        if (readOnlyStatus) return production && statusCopy ? "status" : "reject";
        // Preview and sandbox starts always get the full console, whatever the rights or location.
        if (preview || !production) return "console";
        if (!installed) return "reject";
        if (administrator) return "console";
        // A non-administrator at the installed production console gets "copy", unless --admin
        // asked for elevated use, which is then rejected.
        return adminFlag ? "reject" : "copy";
    }
    /// <summary>
    /// A per-user path under local application data, so creating and overwriting the copy needs no
    /// administrator rights.
    /// </summary>
    static string StatusCopy() { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALVILIA", "PraxisSMS", "Status", ConsoleExe); }
    static bool IsStatusCopy(string path) { return SamePath(path, StatusCopy()); }
    /// <summary>
    /// Copies this console into the user's local application data and starts the copy read-only,
    /// so the installed production console never runs without administrator rights.
    /// </summary>
    static void LaunchStatusCopy(bool tray) {
        var copy = StatusCopy();
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(copy));
        // Overwriting on each launch keeps the copy identical to the executable that started it.
        System.IO.File.Copy(System.Windows.Forms.Application.ExecutablePath, copy, true);
        // Started with --production and --readonly-status, the copy finds itself at StatusCopy()
        // and therefore resolves to "status" mode.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(copy, "--production --readonly-status" + (tray ? " --tray" : "")) { UseShellExecute = false });
    }
    /// <summary>
    /// Closes only when idle with no confirmation pending and the shutdown handle already
    /// signalled; WaitOne(0) checks it without blocking. Setting quitting lets HideOnClose allow
    /// the close.
    /// </summary>
    private void ExternalClose(object s, System.EventArgs e) { if (!busy && pending == null && shutdown.WaitOne(0)) { quitting = true; Close(); System.Windows.Forms.Application.ExitThread(); } }
    /// <summary>
    /// Backup, update-now and restart go through Ask, while check-update and status are passed
    /// straight to RunAction.
    /// </summary>
    void BackupAction() { Ask("backup"); }
    void UpdateAction() { RunAction("check-update"); }
    void Status(object s, System.EventArgs e) { RunAction("status"); }
    void UpgradeAction(object s, System.EventArgs e) { Ask("update-now"); }
    void RestartAction(object s, System.EventArgs e) { Ask("restart"); }
    void OpenRecoveryAction(object s, System.EventArgs e) { OpenRecoveryWindow(); }
    void MoreOpening(object s, System.ComponentModel.CancelEventArgs e) { UpdateMenuActions(); }
    /// <summary>
    /// The pending operation is cleared before RunAction so a re-entrant confirm cannot start it twice.
    /// </summary>
    void ConfirmPending() { var op = pending; pending = null; RunAction(op); }
    /// <summary>
    /// Clears the confirmation, leaves the busy state and returns focus to the More link when
    /// update-now was cancelled.
    /// </summary>
    void CancelPending() { var old = pending; pending = null; SetBusy(false); feedback.Text = "Aktion abgebrochen."; if (old == "update-now" && moreAction != null) moreAction.Focus(); }
    void RefreshStatus() { RunAction("status"); }
    void VaultChallenge() { RunVault("restore-vault-challenge"); }
    void VaultConfirm() { RunVault("restore-vault-confirm"); }
    void SnapshotInspect() { StartOfflineAction("snapshot-inspect"); }
    void RecoveryCode() { StartOfflineAction("recovery-code"); }
    void SnapshotRestore() { StartOfflineAction("snapshot-restore"); }
    void MoveRequest() { RunMove("restore-move-request"); }
    void MoveAuthorize() { RunMove("restore-move-authorize"); }
    void MoveRedeem() { RunMove("restore-move-redeem"); }
    void ReviewState() { RunReview("restore-review-state"); }
    void ReviewStart() { RunReview("restore-review-start"); }
    void ReviewComplete() { RunReview("restore-review-complete"); }
    void RestoreSourceChanged(object s, System.EventArgs e) { UpdateOfflineActions(); }
    void RestoreOptionChanged(object s, System.EventArgs e) { UpdateOfflineActions(); }
    void OfflineContentChanged(object s, System.EventArgs e) { FitOfflineContent(); }
    /// <summary>
    /// A different archive drops the vault session, the snapshot fingerprint and the typed
    /// confirmation before the buttons are re-evaluated.
    /// </summary>
    void RestoreArchiveChanged(object s, System.EventArgs e) { InvalidateVault(); snapshotFingerprint = null; restoreConfirmation.Clear(); UpdateOfflineActions(); }
    /// <summary>
    /// Changing the mode keeps the vault session but drops the fingerprint and the typed
    /// confirmation.
    /// </summary>
    void RestoreModeChanged(object s, System.EventArgs e) { snapshotFingerprint = null; restoreConfirmation.Clear(); UpdateOfflineActions(); }
    /// <summary>
    /// Editing the recovery code also drops the vault session and fingerprint, and the confirmation
    /// box is cleared along with them.
    /// </summary>
    void RestoreCodeChanged(object s, System.EventArgs e) { InvalidateVault(); snapshotFingerprint = null; restoreConfirmation.Clear(); UpdateOfflineActions(); }
    void RecoveryDisplayChanged(object s, System.EventArgs e) { UpdateOfflineActions(); }
    void MoveContentChanged(object s, System.EventArgs e) { FitOfflineContent(); }
    /// <summary>
    /// Closing the recovery window only hides it unless the app is quitting or Windows is ending the
    /// session. While an action runs or awaits confirmation, closing is ignored entirely, so its
    /// state is not cleared mid-operation.
    /// </summary>
    void RecoveryClosing(object s, FormClosingEventArgs e) {
        if (quitting || e.CloseReason == CloseReason.WindowsShutDown) return;
        e.Cancel = true;
        if (busy || pending != null) return;
        InvalidateVault(); restoreCode.Clear(); restoreConfirmation.Clear();
        snapshotFingerprint = null;
        recoveryWindow.Hide();
    }
    void MirrorFeedback(object s, System.EventArgs e) {
        // Copies the main feedback into the recovery window and hides it while the text is empty.
        if (recoveryFeedback != null) { recoveryFeedback.Text = feedback.Text; recoveryFeedback.Visible = !string.IsNullOrEmpty(feedback.Text); }
    }
    /// <summary>
    /// Opens the menu directly below the More link.
    /// </summary>
    void ShowMoreMenu(object s, System.Windows.Forms.LinkLabelLinkClickedEventArgs e) { moreMenu.Show(moreAction, new System.Drawing.Point(0, moreAction.Height)); }
    void Open(object s, System.EventArgs e) { Open(); }
    void Activate(object s, System.EventArgs e) { Open(); }
    void StatusClick(object s, System.EventArgs e) { RunAction("status"); }
    /// <summary>
    /// Ignored while busy, but unlike ExternalClose it does not wait for a pending confirmation.
    /// </summary>
    void Quit(object s, System.EventArgs e) { if (busy) return; quitting = true; Close(); System.Windows.Forms.Application.ExitThread(); }
    void DoubleOpen(object s, System.EventArgs e) { Open(); }
    /// <summary>
    /// The main window's close button hides it to the tray, and the recovery window goes with it;
    /// only Quit or ExternalClose set quitting first, and the end of the Windows session closes it.
    /// </summary>
    void HideOnClose(object s, System.Windows.Forms.FormClosingEventArgs e) { if (!quitting && e.CloseReason != CloseReason.WindowsShutDown) { e.Cancel = true; if (recoveryWindow != null) recoveryWindow.Hide(); Hide(); } }
    /// <summary>
    /// Periodic refresh skips a tick while an action runs or awaits confirmation.
    /// </summary>
    void Due(object s, System.EventArgs e) { if (!busy && pending == null) RunAction("status"); }
    void UpdatePoll(object s, System.EventArgs e) { PollUpdate(); }
    /// <summary>
    /// vaultExpiresAt of 0 means no active session. Expiry is compared in epoch milliseconds and is
    /// skipped while busy so an in-flight action is not invalidated underneath itself.
    /// </summary>
    void VaultExpired(object s, System.EventArgs e) { if (!busy && vaultExpiresAt != 0 && vaultExpiresAt <= EpochNow()) { InvalidateVault(); vaultStatus.Text = "Bestätigung abgelaufen. Praxis bei Bedarf erneut bestätigen."; UpdateOfflineActions(); } }
    /// <summary>
    /// A read-only window only starts status polling. A full console first reads the latest update
    /// state and starts status and the timer only when no update is pending.
    /// </summary>
    void Loaded(object s, System.EventArgs e) { FitWorkingArea(); if (!preview) { if (readOnly) { RunAction("status"); timer.Start(); return; } ReadLatestUpdate(); if (!updatePending) { RunAction("status"); timer.Start(); } } }
    /// <summary>
    /// Re-anchors the window to the bottom right when the working area changes, but only while it
    /// is visible and outside preview.
    /// </summary>
    void WorkingArea(object s, System.EventArgs e) { if (Visible && !preview) PositionBottomRight(); }
    IDictionary<string, object> ReviewRead() { return Invoke("restore-review-state"); }
    IDictionary<string,object> StatusGet() { return Invoke("status"); }
    /// <summary>
    /// These async void wrappers let event-style callers start the move and vault flows without
    /// awaiting them.
    /// </summary>
    async void RunMove(string operation) { await RunMoveAction(operation); }
    async void RunVault(string operation) { await RunVaultAction(operation); }
    /// <summary>
    /// Runs one step of a server move: request, authorize or redeem. SetBusy(true) comes before the
    /// try, so every exit, including a cancelled file dialog, passes the finally block that clears
    /// the vault codes and the busy state.
    /// </summary>
    async System.Threading.Tasks.Task RunMoveAction(string operation) {
        if (!MoveOperation(operation) || !MoveCanRun()) return;
        var inspect = false;
        SetBusy(true);
        try {
            try {
                string import = null, export = null, phrase = null;
                // A request imports nothing; authorize and redeem read a chosen file, and the flag
                // tells the chooser which of the two is asking.
                if (operation != "restore-move-request") {
                    import = ChooseMoveImport(operation == "restore-move-authorize");
                    if (import == null) return;
                }
                // Authorize needs an explicit confirmation and then sends the fixed phrase with
                // the request.
                if (operation == "restore-move-authorize") {
                    if (!ConfirmMoveAuthorization()) return;
                    phrase = "UMZUG FREIGEBEN";
                }
                // Redeem writes no file; request and authorize export one, and the flag marks the
                // request case.
                if (operation != "restore-move-redeem") {
                    export = ChooseMoveExport(operation == "restore-move-request");
                    if (export == null) return;
                }
                var request = MoveRequest(operation, import, export, phrase);
                // Redeeming a move ticks the relocate option for the restore that follows.
                if (operation == "restore-move-redeem") restoreRelocate.Checked = true;
                // Earlier codes and the vault session are dropped before sending, so nothing from
                // an older session survives this step.
                restoreCode.Clear(); recoveryDisplay.Clear(); recoveryDisplay.Visible = false;
                InvalidateVault();
                moveStatus.Text = "Serverumzug wird vorbereitet …";
                string id;
                // The request contents are cleared in the finally block even if writing fails;
                // only the returned id is kept.
                try { id = WriteRequest(request); }
                finally { request.Clear(); }
                // Invoke runs on the thread pool to keep the window responsive, and the await
                // resumes on the UI thread, where the control updates below run.
                var response = await System.Threading.Tasks.Task.Run<IDictionary<string, object>>(() => Invoke(operation, id));
                // The request id is passed as the expected session only for redeem, whose expiry
                // then becomes the vault session lifetime.
                var expiresAt = ParseMoveResponse(operation, response, operation == "restore-move-redeem" ? id : null, EpochNow());
                // Only redeem opens a vault session: the request id becomes the session and the
                // parsed expiry starts the timer that VaultExpired checks.
                if (operation == "restore-move-redeem") {
                    vaultSessionId = id;
                    vaultExpiresAt = expiresAt;
                    vaultTimer.Start();
                    vaultStatus.Text = "Serverumzug freigegeben. Serversicherung kann geprüft werden.";
                    moveStatus.Text = "Umzugsfreigabe eingelesen. Jetzt Serversicherung prüfen und wiederherstellen.";
                    // Inspection starts automatically only when an archive path has been entered.
                    inspect = !string.IsNullOrEmpty(restoreArchive.Text);
                }
                else moveStatus.Text = operation == "restore-move-request" ? "Anfrage erstellt. Auf dem bisherigen Server mit Umzug freigeben öffnen. Die Anfrage gilt eine Stunde." : "Freigabe erstellt. Innerhalb von 10 Minuten auf dem neuen Server einlesen.";
                feedback.Text = operation == "restore-move-redeem" ? "Umzugsfreigabe eingelesen." : "Umzugsdatei erstellt.";
            }
            catch {
                InvalidateVault();
                moveStatus.Text = "Umzug nicht abgeschlossen. Bei unklarem Abruf eine neue Anfrage erstellen oder die Praxis per E-Mail-Code bestätigen.";
                feedback.Text = "Serverumzug nicht abgeschlossen.";
            }
        }
        finally { ClearVaultCodes(); SetBusy(false); }
        // Inspection starts only after the finally block has cleared the busy state.
        if (inspect) await RunOfflineAction("snapshot-inspect");
    }
}
