/*
 * Runs the recovery side of the server console window. It places and sizes the form. It enables or
 * hides menu items, action buttons and the offline recovery panel from shared flags such as busy,
 * pending, updatePending, readOnly and restoreNeedsReconciliation. It also turns user choices into
 * JSON requests for a separate updater executable. Capabilities come from running the updater with
 * "--version", and the static availability checks built on them gate the offline controls.
 * Requests and answers are validated strictly, and a mismatch is thrown as
 * InvalidOperationException; vault, move and review state live in fields that InvalidateVault and
 * AcceptReviewState reset.
 */
using System;
using System.IO;
using System.Globalization;
using System.ServiceProcess;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Web.Script.Serialization;

internal sealed partial class ServerConsole : Form {
  /// <summary>
  /// Caps the maximum size at the working area of the screen under the cursor minus 32 pixels per
  /// axis, never below 200. For example, a 1920x1040 area gives 1888x1008. If the current minimum
  /// width would exceed that cap, the minimum is lowered to the cap with height 0, so the minimum
  /// never exceeds the maximum.
  /// </summary>
  private void FitWorkingArea() {
    Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
    MaximumSize = new Size(Math.Max(200, area.Width - 32), Math.Max(200, area.Height - 32));
    Size minimum = MinimumSize;
    if (minimum.Width > MaximumSize.Width) MinimumSize = new Size(MaximumSize.Width, 0);
  }
  private void PositionBottomRight() {
    // The positioning flag blocks re-entrant calls while size and location change; the finally
    // clears it even if placement throws.
    if (positioning) return;
    positioning = true;
    try {
      FitWorkingArea();
      Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
      // Places the window 16 pixels in from the bottom-right corner of the working area. Math.Max
      // clamps it so the top-left corner stays inside the area, and a form wider than the area
      // sticks to the left edge.
      Location = new Point(Math.Max(area.Left, area.Right - Width - 16),
        Math.Max(area.Top, area.Bottom - Height - 16));
    } finally { positioning = false; }
  }
  /// <summary>
  /// Shows the form and restores it from minimized state before positioning, so placement uses the
  /// normal size, then brings it to the front.
  /// </summary>
  private void Open() {
    Show();
    WindowState = FormWindowState.Normal;
    PositionBottomRight();
    Activate();
  }

  private void UpdateMenuActions() {
    // Status stays usable during a pending update only while the last update state is "unknown",
    // so the user can query again.
    menuStatus.Enabled = !busy && pending == null && (!updatePending || lastUpdateState == "unknown");
    updateNow.Visible = pending == null && mode == "production" && !readOnly;
    // Restart and update-now are also blocked while a restore waits for reconciliation, unlike
    // status.
    updateNow.Enabled = menuRestart.Enabled = !readOnly && !busy && pending == null &&
      !restoreNeedsReconciliation && !updatePending;
    // Restore also needs the offline panel to have been built and the native offline restore
    // capability to have been reported.
    menuRestore.Enabled = !readOnly && !busy && pending == null && !updatePending &&
      offlinePanel != null && OfflineControlsAvailable();
    if (moreAction != null) {
      moreAction.Visible = pending == null;
      moreAction.Enabled = !busy && pending == null;
    }
  }
  /// <summary>
  /// Refuses to open during any blocking state. It refreshes the offline controls first so the
  /// window never shows stale enabled states. Show(this) makes the window owned by the console, and
  /// the labels are refitted once it is active.
  /// </summary>
  private void OpenRecoveryWindow() {
    if (readOnly || busy || updatePending || pending != null || recoveryWindow == null ||
      !OfflineControlsAvailable()) return;
    UpdateOfflineActions();
    if (!recoveryWindow.Visible) recoveryWindow.Show(this);
    recoveryWindow.Activate();
    FitOfflineContent();
  }

  private void SetBusy(bool value) {
    busy = value;
    // While reconciliation is required, only statusAction stays enabled. While an update is
    // pending, statusAction is enabled only if the last update state is "unknown", and every other
    // control is disabled.
    foreach (Control control in actions.Controls) control.Enabled = !value &&
      !(restoreNeedsReconciliation && control != statusAction) && (!updatePending ||
      (control == statusAction && lastUpdateState == "unknown"));
    // A pending confirmation swaps the normal action row for the confirm and cancel buttons.
    // SetBusy(false) is also the refresh path after pending changes, as Ask uses it.
    confirm.Visible = cancel.Visible = pending != null;
    foreach (Control control in actions.Controls)
      if (control != confirm && control != cancel) control.Visible = pending == null;
    UpdateMenuActions();
    UpdateOfflineActions();
  }
  /// <summary>
  /// Starts a two-step confirmation by storing the operation in pending. The feedback text and
  /// confirm label depend on the operation, and anything other than update-now or backup gets the
  /// restart wording. Focus goes to cancel, so pressing Enter or Space right away cancels rather
  /// than confirms.
  /// </summary>
  private void Ask(string operation) {
    if (readOnly || busy || updatePending ||
      (operation == "update-now" && mode != "production")) return;
    // InvalidateVault also clears snapshotFingerprint and the typed restore confirmation, so a
    // staged restore has to be inspected again after a service action.
    if (offlinePanel != null) InvalidateVault();
    pending = operation;
    SetBusy(false);
    feedback.Text = operation == "update-now"
      ? "Jetzt aktualisieren? Der Dienst startet kurz neu. Clients müssen sich danach erneut anmelden. Die Verwaltung kann sich schließen."
      : operation == "backup"
      ? "Jetzt sichern? Der Dienst pausiert kurz. Clients müssen sich danach erneut anmelden."
      : "Dienst neu starten? Clients müssen sich danach erneut anmelden.";
    confirm.Text = operation == "update-now" ? "Jetzt aktualisieren" :
      operation == "backup" ? "Sicherung starten" : "Neu starten";
    confirm.AccessibleName = confirm.Text;
    cancel.Focus();
  }
  /// <summary>
  /// The availability checks are layered. Each one requires offline restore. Vault and practice
  /// recovery each add their own flag, and move needs vault plus its own flag. All of them read the
  /// static fields set by ProbeOfflineCapability.
  /// </summary>
  internal static bool OfflineControlsAvailable() {
    return nativeOfflineRestoreAvailable;
  }
  internal static bool SnapshotActionsAvailable() {
    return OfflineControlsAvailable();
  }
  internal static bool RecoveryVaultAvailable() {
    return OfflineControlsAvailable() && nativeRecoveryVaultAvailable;
  }
  internal static bool RecoveryMoveAvailable() {
    return RecoveryVaultAvailable() && nativeRecoveryMoveAvailable;
  }
  internal static bool PracticeRecoveryAvailable() {
    return OfflineControlsAvailable() && nativePracticeRecoveryAvailable;
  }
  private void ProbeOfflineCapability() {
    // All four flags are reset first, so an early return or a thrown call leaves every offline
    // feature off.
    nativeOfflineRestoreAvailable = false;
    nativeRecoveryVaultAvailable = false;
    nativeRecoveryMoveAvailable = false;
    nativePracticeRecoveryAvailable = false;
    // Only an administrator console running in production mode, not read-only and not in preview,
    // whose own folder is the production Management folder, goes on to ask the updater.
    if (mode != "production" || readOnly || preview || !IsAdministrator() ||
      !ProductionLayout() || !SamePath(AppDomain.CurrentDomain.BaseDirectory, ProductionManagement()))
      return;
    var result = Invoke("--version");
    // The product value must equal the expected identifier. Offline restore accepts a boolean true
    // or the string "true", while the other capabilities need a real JSON true.
    nativeOfflineRestoreAvailable = Value(result, "product") == "jalvilia-native-updater" &&
      BoolValue(result, "offlineRestoreAvailable");
    nativeRecoveryVaultAvailable = RecoveryVaultCapability(result); nativeRecoveryMoveAvailable = RecoveryMoveCapability(result);
    nativePracticeRecoveryAvailable = PracticeRecoveryCapability(result);
  }
  internal static bool ValidRecoveryCode(string code) {
    // Needs exactly 64 hex digits in either case. \A and \z also reject a trailing newline, which
    // $ would let through.
    return code != null && Regex.IsMatch(code, @"\A[a-fA-F0-9]{64}\z");
  }
  /// <summary>
  /// A string "true" is not enough here, unlike BoolValue; the value must deserialize as a boolean.
  /// </summary>
  internal static bool RecoveryVaultCapability(IDictionary<string, object> result) {
    return Value(result, "product") == "jalvilia-native-updater" && StrictTrue(result, "recoveryVaultAvailable");
  }
  internal static bool RecoveryMoveCapability(IDictionary<string, object> result) {
    return Value(result, "product") == "jalvilia-native-updater" && StrictTrue(result, "recoveryMoveAvailable");
  }
  internal static bool PracticeRecoveryCapability(IDictionary<string, object> result) {
    return Value(result, "product") == "jalvilia-native-updater" && StrictTrue(result, "practiceRecoveryAvailable");
  }
  private static CheckBox ReviewCheck(string label) {
    // MaximumSize with height 0 caps only the width, so AutoSize wraps long labels onto several
    // lines.
    return new CheckBox {
      Text = label, AccessibleName = label, AutoSize = true, Dock = DockStyle.Top,
      MaximumSize = new Size(400, 0), Margin = new Padding(0, 4, 0, 4)
    };
  }
  private void FitOfflineContent() {
    if (offlinePanel == null) return;
    // Clamps the usable width to 160..400. For example, a 520-pixel panel gives 400 and a
    // 100-pixel panel gives 160.
    int width = Math.Max(160, Math.Min(400, offlinePanel.ClientSize.Width));
    if (recoveryFeedback != null) recoveryFeedback.MaximumSize = new Size(width, 0);
    FitOfflineLabels(offlinePanel, width);
  }
  private static void FitOfflineLabels(Control parent, int width) {
    // Only nested TableLayoutPanels are descended into; labels inside other container types keep
    // their sizes.
    foreach (Control child in parent.Controls) {
      // Each label or checkbox gets the width minus its horizontal margin, but at least 120.
      if (child is Label || child is CheckBox) child.MaximumSize = new Size(Math.Max(120, width - child.Margin.Horizontal), 0);
      if (child is CheckBox) {
        // Leaves room for the check glyph: 24 pixels at 9pt, scaled with font size, so a 12pt
        // checkbox loses 32. The text width never drops below 80.
        int checkWidth = Math.Max(80, child.MaximumSize.Width - (int)(24f * child.Font.Size / 9f));
        Size measured = TextRenderer.MeasureText(child.Text, child.Font, new Size(checkWidth, int.MaxValue), TextFormatFlags.WordBreak);
        // The wrapped text height plus padding and 4 becomes the minimum height, so multi-line
        // checkbox text is not clipped.
        child.MinimumSize = new Size(0, measured.Height + child.Padding.Vertical + 4);
      }
      if (child is TableLayoutPanel) FitOfflineLabels(child, width);
    }
  }

  /// <summary>
  /// This is the central refresh, called after every input change in the offline panel. Practice
  /// recovery and the vault and move flows are mutually exclusive: when practice recovery is
  /// available, the vault and move panels are hidden.
  /// </summary>
  private void UpdateOfflineActions() {
    if (offlinePanel == null) return;
    offlinePanel.Visible = OfflineControlsAvailable();
    reviewPanel.Visible = restoreNeedsReconciliation || restoreReviewId != null;
    offlinePanel.Enabled = !busy && !updatePending && pending == null;
    if (!RecoveryVaultAvailable() || PracticeRecoveryAvailable()) {
      // Invalidates only when there is something to clear. InvalidateVault also empties
      // restoreConfirmation, so calling it on every refresh would erase the user's typing.
      if (vaultExpiresAt != 0 || vaultGroups.Count > 0) InvalidateVault();
    }
    // vaultExpiresAt is 0 when no session is open, and otherwise a millisecond epoch compared
    // against EpochNow.
    if (vaultExpiresAt != 0 && vaultExpiresAt <= EpochNow()) InvalidateVault();
    restoreIntroduction.Text = PracticeRecoveryAvailable()
      ? "Serversicherung auswählen, prüfen und wiederherstellen. Der passende Schlüssel wird automatisch anhand der Branetor-Praxis ermittelt."
      : "Serversicherung auswählen und prüfen. Ein vorhandener lokaler Schlüssel wird direkt verwendet.";
    vaultPanel.Visible = RecoveryVaultAvailable() && !PracticeRecoveryAvailable();
    vaultChallenge.Enabled = RecoveryVaultAvailable() && !PracticeRecoveryAvailable() && !restoreNeedsReconciliation;
    vaultConfirm.Visible = vaultChallengeSessionId != null;
    // Confirm needs one box per challenge group, at least one group, and every box holding exactly
    // six digits.
    vaultConfirm.Enabled = vaultChallenge.Enabled && vaultChallengeSessionId != null &&
      vaultCodes.Count == vaultGroups.Count && vaultCodes.Count > 0 &&
      vaultCodes.TrueForAll(delegate(TextBox box) { return ValidVaultCode(box.Text); });
    movePanel.Visible = RecoveryMoveAvailable() && !PracticeRecoveryAvailable();
    moveRequest.Enabled = moveAuthorize.Enabled = moveRedeem.Enabled =
      RecoveryMoveAvailable() && !PracticeRecoveryAvailable() && !restoreNeedsReconciliation;
    recoveryExport.Enabled = ValidRecoveryCode(recoveryDisplay.Text);
    snapshotInspect.Enabled = SnapshotActionsAvailable() && !restoreNeedsReconciliation &&
      !string.IsNullOrEmpty(restoreArchive.Text);
    // Staging needs a fingerprint from a successful inspection and the exact, case-sensitive
    // confirmation phrase typed.
    snapshotStage.Enabled = snapshotInspect.Enabled &&
      snapshotFingerprint != null && restoreConfirmation.Text == "WIEDERHERSTELLEN";
    if (reviewStart != null) reviewStart.Enabled = restoreReviewId != null &&
      reviewChannelsPaused && reviewCanStart;
    // Completing a review needs all four checkboxes, paused channels and the exact review phrase.
    if (reviewComplete != null) reviewComplete.Enabled = restoreReviewId != null &&
      reviewChannelsPaused && previousServerOffline.Checked && providerResultsReviewed.Checked &&
      sourceReviewed.Checked && pendingJobsReviewed.Checked &&
      reviewConfirmation.Text == "WIEDERHERSTELLUNG GEPRUEFT";
  }
  /// <summary>
  /// Picking a new archive drops the fingerprint and the typed confirmation, so staging can never
  /// use an inspection of a different file.
  /// </summary>
  private void ChooseSnapshot() {
    if (readOnly || preview || busy || updatePending) return;
    using (OpenFileDialog dialog = new OpenFileDialog {
      Title = "Vollständige Serversicherung auswählen",
      Filter = "PraxisSMS Serversicherung (*.t2smsfull)|*.t2smsfull",
      CheckFileExists = true, Multiselect = false, RestoreDirectory = true
    }) {
      if (dialog.ShowDialog(this) != DialogResult.OK) return;
      restoreArchive.Text = dialog.FileName;
      snapshotFingerprint = null;
      restoreConfirmation.Clear();
      UpdateOfflineActions();
    }
  }
  /// <summary>
  /// Defaults to no relocation and no vault session.
  /// </summary>
  internal static Dictionary<string, object> SnapshotRequest(string operation, string archive,
    string code, string fingerprint, string confirmation) {
    return SnapshotRequest(operation, archive, code, fingerprint, confirmation, false);
  }
  internal static Dictionary<string, object> SnapshotRequest(string operation, string archive,
    string code, string fingerprint, string confirmation, bool relocate) {
    return SnapshotRequest(operation, archive, code, fingerprint, confirmation, relocate, null);
  }
  /// <summary>
  /// Builds the request for inspect or restore and throws for any other operation. For example, an
  /// inspect with no code and no vault session yields only archivePath and relocate.
  /// </summary>
  internal static Dictionary<string, object> SnapshotRequest(string operation, string archive,
    string code, string fingerprint, string confirmation, bool relocate, string vaultSessionId) {
    if (operation != "snapshot-inspect" && operation != "snapshot-restore") throw new InvalidOperationException();
    // The archive must start with a drive letter and backslash, so relative and UNC paths are
    // rejected. It must also be at most 1024 characters and free of NUL.
    if (archive == null || archive.Length > 1024 || !Regex.IsMatch(archive, @"\A[A-Za-z]:\\") ||
      archive.IndexOf('\0') >= 0) throw new InvalidOperationException();
    Dictionary<string, object> request = new Dictionary<string, object> {
      { "archivePath", Path.GetFullPath(archive) }, { "relocate", relocate }
    };
    if (vaultSessionId != null) {
      // A vault session and a recovery code are mutually exclusive, and the session id must be 32
      // lowercase hex digits.
      if (!ValidRequest(vaultSessionId) || !string.IsNullOrEmpty(code)) throw new InvalidOperationException();
      request.Add("vaultSessionId", vaultSessionId);
    }
    if (!string.IsNullOrEmpty(code)) {
      if (!ValidRecoveryCode(code)) throw new InvalidOperationException();
      request.Add("recoveryCode", code);
    }
    if (operation == "snapshot-restore") {
      // Restore needs a 64-hex fingerprint, sent in lowercase, plus the exact confirmation phrase.
      if (!ValidRecoveryCode(fingerprint) || confirmation != "WIEDERHERSTELLEN")
        throw new InvalidOperationException();
      request.Add("fingerprint", fingerprint.ToLowerInvariant());
      request.Add("confirmation", confirmation);
    }
    return request;
  }
  /// <summary>
  /// True only for a boxed boolean true; a missing key, null result or string value gives false.
  /// </summary>
  private static bool StrictTrue(IDictionary<string, object> result, string key) {
    object value;
    return result != null && result.TryGetValue(key, out value) && value is bool && (bool)value;
  }
  private static string VaultString(IDictionary<string, object> result, string key) {
    object value;
    if (result == null || !result.TryGetValue(key, out value)) return null;
    // A non-string value gives null rather than a conversion, so numbers never pass as ids or
    // labels.
    return value as string;
  }
  internal static bool ValidVaultCode(string code) {
    return code != null && Regex.IsMatch(code, @"\A[0-9]{6}\z");
  }
  private static bool ValidVaultKey(string key) {
    // Unlike recovery codes, vault keys must be lowercase hex.
    return key != null && Regex.IsMatch(key, @"\A[0-9a-f]{64}\z");
  }
  /// <summary>
  /// Requires ok to be a real true, no error key, and an integer expiresAt later than now but at
  /// most 600000 ms ahead. With now at 1,000,000, an expiry of 1,600,000 passes and 1,600,001
  /// throws. A fractional or string expiry is rejected.
  /// </summary>
  private static long VaultResponseExpiry(IDictionary<string, object> result, long now) {
    object value;
    if (result == null || result.ContainsKey("error") || !StrictTrue(result, "ok") ||
      !result.TryGetValue("expiresAt", out value) || !(value is long || value is int))
      throw new InvalidOperationException();
    long expires = Convert.ToInt64(value, CultureInfo.InvariantCulture);
    if (now < 0 || expires <= now || expires - now > 600000) throw new InvalidOperationException();
    return expires;
  }
  internal static VaultChallengeData ParseVaultChallenge(IDictionary<string, object> result, long now) {
    // The expiry is checked first, so a stale or malformed answer throws before the groups are
    // read.
    long expires = VaultResponseExpiry(result, now);
    string session = VaultString(result, "sessionId");
    object value;
    IList items = result.TryGetValue("groups", out value) ? value as IList : null;
    if (!ValidRequest(session) ||
      items == null || items.Count < 1 || items.Count > 16) throw new InvalidOperationException();
    List<VaultGroup> groups = new List<VaultGroup>();
    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
    foreach (object item in items) {
      IDictionary<string, object> group = item as IDictionary<string, object>;
      string key = VaultString(group, "key"), label = VaultString(group, "label");
      // Keys must be unique lowercase 64-hex values. Labels must be non-blank, at most 160
      // characters, and contain no run of 32 hex digits. An item that is not a JSON object yields
      // null strings and fails here.
      if (!ValidVaultKey(key) || !seen.Add(key) || string.IsNullOrWhiteSpace(label) ||
        label.Length > 160 || Regex.IsMatch(label, "[a-fA-F0-9]{32}"))
        throw new InvalidOperationException();
      // Control characters and invisible format characters, such as zero-width or direction marks,
      // are rejected in labels.
      foreach (char ch in label)
        if (char.IsControl(ch) || char.GetUnicodeCategory(ch) == UnicodeCategory.Format)
          throw new InvalidOperationException();
      groups.Add(new VaultGroup { Key = key, Label = label });
    }
    return new VaultChallengeData { SessionId = session, ExpiresAt = expires, Groups = groups };
  }
  internal static long ParseVaultConfirmation(IDictionary<string, object> result,
    string expectedSession, long now) {
    long expires = VaultResponseExpiry(result, now);
    // The echoed session must equal the one sent, and verified must be a real true.
    if (!ValidRequest(expectedSession) || VaultString(result, "sessionId") != expectedSession ||
      !StrictTrue(result, "verified")) throw new InvalidOperationException();
    return expires;
  }
  internal static Dictionary<string, object> VaultConfirmRequest(string sessionId,
    IList<VaultGroup> groups, IList<string> codes) {
    // The codes are paired with the groups by index, so both lists must have the same length
    // within the same 1..16 bounds as the challenge.
    if (!ValidRequest(sessionId) || groups == null || codes == null ||
      groups.Count < 1 || groups.Count > 16 || codes.Count != groups.Count)
      throw new InvalidOperationException();
    HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
    List<Dictionary<string, object>> values = new List<Dictionary<string, object>>();
    for (int index = 0; index < groups.Count; index++) {
      // Each key is checked again and deduplicated, and each code must be six digits before it is
      // sent.
      if (groups[index] == null || !ValidVaultKey(groups[index].Key) ||
        !seen.Add(groups[index].Key) || !ValidVaultCode(codes[index]))
        throw new InvalidOperationException();
      values.Add(new Dictionary<string, object> {
        { "key", groups[index].Key }, { "code", codes[index] }
      });
    }
    return new Dictionary<string, object> { { "sessionId", sessionId }, { "codes", values } };
  }
  private void ClearVaultCodes() {
    foreach (TextBox box in vaultCodes) box.Clear();
  }
  /// <summary>
  /// Drops every piece of vault state, together with the snapshot fingerprint and the typed restore
  /// confirmation. The null checks allow a call before those controls exist.
  /// </summary>
  private void InvalidateVault() {
    vaultChallengeSessionId = null; vaultSessionId = null; vaultExpiresAt = 0; vaultTimer.Stop();
    snapshotFingerprint = null;
    vaultGroups.Clear(); ClearVaultCodes(); vaultCodes.Clear();
    // Disposing a control removes it from its parent, so the count falls on each pass until the
    // panel is empty.
    if (vaultCodesPanel != null) {
      while (vaultCodesPanel.Controls.Count > 0) vaultCodesPanel.Controls[0].Dispose();
      vaultCodesPanel.Visible = false;
    }
    if (vaultConfirm != null) vaultConfirm.Visible = false;
    if (vaultStatus != null) vaultStatus.Text = "Praxis bei Bedarf mit E-Mail-Codes bestätigen.";
    if (restoreConfirmation != null) restoreConfirmation.Clear();
  }
  private void AcceptVaultChallenge(IDictionary<string, object> result) {
    // Parsing happens before invalidation, so a malformed answer throws and leaves the current
    // session untouched.
    VaultChallengeData data = ParseVaultChallenge(result, EpochNow());
    InvalidateVault();
    vaultChallengeSessionId = data.SessionId; vaultExpiresAt = data.ExpiresAt; vaultGroups = data.Groups;
    foreach (VaultGroup group in vaultGroups) {
      // Adds one label and one masked six-character box per group. Each box refreshes the actions
      // on every keystroke, which is how confirm becomes enabled.
      vaultCodesPanel.Controls.Add(TextLabel(group.Label + " · E-Mail-Code (6 Ziffern)", Muted, 9f, false));
      TextBox box = new TextBox { Dock = DockStyle.Top, MaxLength = 6, UseSystemPasswordChar = true,
        ShortcutsEnabled = false, AccessibleName = "E-Mail-Code für " + group.Label };
      box.TextChanged += delegate { UpdateOfflineActions(); };
      vaultCodes.Add(box); vaultCodesPanel.Controls.Add(box);
    }
    vaultCodesPanel.Visible = true;
    vaultStatus.Text = "Für jede Praxisgruppe den E-Mail-Code eingeben. Die Bestätigung ist höchstens 10 Minuten gültig.";
    // The timer runs only while a challenge is open; InvalidateVault stops it.
    vaultTimer.Start();
    FitOfflineContent();
  }
  internal static bool MoveOperation(string operation) {
    return operation == "restore-move-request" || operation == "restore-move-authorize" ||
      operation == "restore-move-redeem";
  }
  /// <summary>
  /// Accepts only a drive-rooted path with the given extension, compared without case. It rejects
  /// invalid path characters, any colon after the drive letter (as in a stream name), forward
  /// slashes and control characters.
  /// </summary>
  private static string MovePath(string path, string extension) {
    if (path == null || path.Length > 1024 || !Regex.IsMatch(path, @"\A[A-Za-z]:\\") ||
      path.Substring(2).IndexOfAny(Path.GetInvalidPathChars()) >= 0 || path.Substring(2).IndexOf(':') >= 0 ||
      path.IndexOf('/') >= 0 || !string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase))
      throw new InvalidOperationException();
    foreach (char value in path) if (char.IsControl(value)) throw new InvalidOperationException();
    string full = Path.GetFullPath(path);
    // The path must already be in full form: GetFullPath has to return the same string, ignoring
    // case. Paths with ".." segments or trailing dots are therefore rejected.
    if (!string.Equals(full, path, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException();
    return full;
  }
  internal static Dictionary<string, object> MoveRequest(string operation, string importPath,
    string exportPath, string confirmation) {
    if (!MoveOperation(operation)) throw new InvalidOperationException();
    // A request only exports the request file to a new path.
    if (operation == "restore-move-request") {
      if (importPath != null || confirmation != null) throw new InvalidOperationException();
      return new Dictionary<string, object> { { "exportPath",
        MovePath(exportPath, ".t2smsmove-request") } };
    }
    // Redeem only imports the authorization file.
    if (operation == "restore-move-redeem") {
      if (exportPath != null || confirmation != null) throw new InvalidOperationException();
      return new Dictionary<string, object> { { "importPath", MovePath(importPath, ".t2smsmove") } };
    }
    // Authorize reads a request file, writes an authorization file and needs the exact typed
    // phrase.
    if (confirmation != "UMZUG FREIGEBEN") throw new InvalidOperationException();
    return new Dictionary<string, object> { { "importPath",
      MovePath(importPath, ".t2smsmove-request") }, { "exportPath", MovePath(exportPath, ".t2smsmove") },
      { "confirmation", confirmation } };
  }
  internal static long ParseMoveResponse(string operation, IDictionary<string, object> result,
    string expectedSession, long now) {
    if (!MoveOperation(operation) || result == null || result.ContainsKey("error") ||
      !StrictTrue(result, "ok")) throw new InvalidOperationException();
    object value;
    if (!result.TryGetValue("expiresAt", out value) || !(value is long || value is int))
      throw new InvalidOperationException();
    long expires = Convert.ToInt64(value, CultureInfo.InvariantCulture);
    // Request answers may be valid for up to one hour, and authorize or redeem answers for up to
    // ten minutes. With now at 5,000,000, an expiry of 8,600,000 passes for a request and throws
    // for redeem.
    long maximum = operation == "restore-move-request" ? 3600000 : 600000;
    if (now < 0 || expires <= now || expires - now > maximum) throw new InvalidOperationException();
    // Exact key counts reject any extra field. Authorize must hold only ok, expiresAt and
    // exported. Request and redeem must hold four keys, including a valid sessionId.
    if (operation == "restore-move-authorize") {
      if (result.Count != 3 || !StrictTrue(result, "exported")) throw new InvalidOperationException();
    } else if (result.Count != 4 || !ValidRequest(VaultString(result, "sessionId"))) {
      throw new InvalidOperationException();
    } else if (operation == "restore-move-request") {
      if (!StrictTrue(result, "exported")) throw new InvalidOperationException();
    } else if (!StrictTrue(result, "verified") || !ValidRequest(expectedSession) ||
      VaultString(result, "sessionId") != expectedSession) throw new InvalidOperationException();
    return expires;
  }
  /// <summary>
  /// Combines the move capability with the same blocking flags as the other actions, and checks
  /// administrator rights again when the move runs.
  /// </summary>
  private bool MoveCanRun() {
    return RecoveryMoveAvailable() && !PracticeRecoveryAvailable() && !readOnly && !preview && mode == "production" &&
      !busy && !updatePending && pending == null && !restoreNeedsReconciliation && IsAdministrator();
  }
  /// <summary>
  /// Returns null when the user cancels.
  /// </summary>
  private string ChooseMoveImport(bool request) {
    using (OpenFileDialog dialog = new OpenFileDialog {
      Title = request ? "Umzugsanfrage des neuen Servers auswählen" : "Umzugsfreigabe auswählen",
      Filter = request ? "PraxisSMS Umzugsanfrage (*.t2smsmove-request)|*.t2smsmove-request" :
        "PraxisSMS Umzugsfreigabe (*.t2smsmove)|*.t2smsmove",
      CheckFileExists = true, Multiselect = false, RestoreDirectory = true
    }) return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
  }
  /// <summary>
  /// Overwrite prompting is off; instead the FileOk handler refuses any existing file or folder, so
  /// an existing file is never replaced.
  /// </summary>
  private string ChooseMoveExport(bool request) {
    using (SaveFileDialog dialog = new SaveFileDialog {
      Title = request ? "Umzugsanfrage speichern" : "Umzugsfreigabe speichern",
      FileName = request ? "PraxisSMS-Serverumzug.t2smsmove-request" : "PraxisSMS-Serverumzug.t2smsmove",
      Filter = request ? "PraxisSMS Umzugsanfrage (*.t2smsmove-request)|*.t2smsmove-request" :
        "PraxisSMS Umzugsfreigabe (*.t2smsmove)|*.t2smsmove",
      OverwritePrompt = false, RestoreDirectory = true
    }) {
      dialog.FileOk += delegate(object sender, System.ComponentModel.CancelEventArgs e) {
        if (File.Exists(dialog.FileName) || Directory.Exists(dialog.FileName)) {
          // Cancelling FileOk keeps the dialog open, so the user can pick another name under the
          // changed title.
          e.Cancel = true;
          dialog.Title = "Datei existiert – bitte einen neuen Dateinamen wählen";
          feedback.Text = "Bitte einen neuen Dateinamen wählen. Vorhandene Dateien werden nicht ersetzt.";
        }
      };
      return dialog.ShowDialog(this) == DialogResult.OK ? dialog.FileName : null;
    }
  }
  /// <summary>
  /// Builds a fixed, auto-sized modal. Only the continue button sets DialogResult to OK.
  /// </summary>
  private Form CreateMoveAuthorizationDialog() {
    Form dialog = new Form {
      Text = "Umzug freigeben", StartPosition = FormStartPosition.CenterParent,
      FormBorderStyle = FormBorderStyle.FixedDialog, ShowInTaskbar = false, MinimizeBox = false,
      MaximizeBox = false, AutoScaleMode = AutoScaleMode.Dpi, AutoSize = true,
      AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(440, 0), BackColor = Surface,
      Font = new Font("Segoe UI", 9F)
    };
    TableLayoutPanel layout = Stack(dialog, new Padding(20));
    layout.Controls.Add(TextLabel("Umzug freigeben", Navy, 12f, true));
    layout.Controls.Add(TextLabel("Den konkreten neuen Server aus dieser Umzugsanfrage für die Wiederherstellung freigeben? Die Freigabe gilt einmalig für höchstens 10 Minuten. Alter und neuer Server dürfen nicht parallel senden.", Muted, 9f, false));
    FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 12, 0, 0) };
    layout.Controls.Add(actions);
    Button continueAction = ActionButton("Umzug freigeben", delegate { dialog.DialogResult = DialogResult.OK; dialog.Close(); }, 180, true);
    actions.Controls.Add(continueAction);
    Button cancelAction = ActionButton("Abbrechen", delegate { dialog.DialogResult = DialogResult.Cancel; dialog.Close(); }, 120, false);
    actions.Controls.Add(cancelAction);
    // Enter and Escape both trigger cancel, and focus starts on cancel, so confirming takes a
    // deliberate move to the continue button.
    dialog.AcceptButton = cancelAction;
    dialog.CancelButton = cancelAction;
    dialog.Shown += delegate { cancelAction.Focus(); };
    return dialog;
  }
  private bool ConfirmMoveAuthorization() {
    // The using block disposes the modal after it closes, and the method returns true only for OK.
    using (Form modal = CreateMoveAuthorizationDialog()) {
      return modal.ShowDialog(this) == DialogResult.OK;
    }
  }
  /// <summary>
  /// Converts with the invariant culture and gives null for a missing key or null value. For
  /// example, a long 42 becomes "42" and a boolean true becomes "True".
  /// </summary>
  internal static string Value(IDictionary<string, object> result, string key) {
    object value;
    if (result == null || !result.TryGetValue(key, out value) || value == null) return null;
    return Convert.ToString(value, CultureInfo.InvariantCulture);
  }
  internal static bool BoolValue(IDictionary<string, object> result, string key) {
    object value;
    // The lenient twin of StrictTrue: a real true or the string "true".
    return result != null && result.TryGetValue(key, out value) &&
      (value is bool ? (bool)value : value as string == "true");
  }
  /// <summary>
  /// Milliseconds since the Unix epoch in UTC, the same unit as the expiresAt values from the
  /// updater.
  /// </summary>
  internal static long EpochNow() {
    return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
  }
  /// <summary>
  /// 32 lowercase hex digits, the form Guid.ToString("N") gives in WriteRequest; it is also used
  /// for session and review ids.
  /// </summary>
  internal static bool ValidRequest(string id) {
    return id != null && Regex.IsMatch(id, @"\A[0-9a-f]{32}\z");
  }
  internal static Dictionary<string, object> ParseManagementResult(int exitCode, string stdout) {
    Dictionary<string, object> result = null;
    // Null output is parsed as empty. A parse exception, or a top-level value that is not an
    // object, leaves result null and yields "updater-output".
    try { result = new JavaScriptSerializer().DeserializeObject(stdout ?? "") as Dictionary<string, object>; }
    catch { }
    // The updater prints one JSON object. A failing exit must carry its own error; anything else
    // becomes an error with the reason why the answer was not taken.
    if (result != null && (exitCode == 0 || result.ContainsKey("error"))) return result;
    return new Dictionary<string, object> {
      { "error", true }, { "reason", result == null ? "updater-output" : "updater-exit" }
    };
  }
  private static Dictionary<string, object> RunUpdater(string updater, string arguments) {
    // A missing executable yields an error result without starting a process.
    if (!File.Exists(updater))
      return new Dictionary<string, object> { { "error", true }, { "reason", "updater-missing" } };
    ProcessStartInfo start = new ProcessStartInfo {
      FileName = updater, Arguments = arguments,
      UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
    };
    using (Process process = Process.Start(start)) {
      // Both pipes are read asynchronously before waiting, so a full stdout or stderr buffer
      // cannot stall the child while the console waits. Stderr is read and then ignored.
      Task<string> stdout = process.StandardOutput.ReadToEndAsync();
      Task<string> stderr = process.StandardError.ReadToEndAsync();
      process.WaitForExit();
      Task.WaitAll(stdout, stderr);
      // The answer is judged from the exit code and stdout together. For example, exit 1 with only
      // an ok key becomes "updater-exit".
      return ParseManagementResult(process.ExitCode, stdout.Result);
    }
  }
  private static IDictionary<string, object> Invoke(string operation, string requestId = null) {
    // Runs the updater from the production folder; a request id, when given, is passed as a second
    // argument after a space.
    return RunUpdater(Path.Combine(ProductionUpdater(), UpdaterExe),
      requestId == null ? operation : operation + " " + requestId);
  }
  internal static class ServerApi {
    internal sealed class Answer { internal IDictionary<string, object> Data, Review; }
    // Service actions go to the updater of this console's own installation, beside Management.
    internal static Answer Execute(string operation) {
      Dictionary<string, object> data = RunUpdater(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,
        "..", "Updater", UpdaterExe), operation);
      // Review is filled only when the answer's review value is a JSON object, and is null
      // otherwise.
      object review;
      return new Answer {
        Data = data, Review = data.TryGetValue("review", out review) ? review as IDictionary<string, object> : null
      };
    }
    internal static IDictionary<string, object> Status() {
      return Execute("status").Data;
    }
  }
  private static string DataFolder() {
    // Uses the ProgramData environment variable and falls back to the common application data
    // folder when it is unset.
    return Path.Combine(Environment.GetEnvironmentVariable("ProgramData") ??
      Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JALVILIA", "PraxisSMS");
  }
  private string WriteRequest(IDictionary<string, object> request) {
    // The updater reads the request from this file, named by the id passed on its command line.
    string id = Guid.NewGuid().ToString("N"), folder = Path.Combine(DataFolder(), "Requests");
    // CreateDirectory does nothing when the folder already exists. Each request gets a fresh GUID
    // file name, so earlier requests are never overwritten.
    Directory.CreateDirectory(folder);
    File.WriteAllText(Path.Combine(folder, id + ".json"), json.Serialize(request));
    return id;
  }
  /// <summary>
  /// Copies the values as given without validation; revision is the review revision held by the
  /// console.
  /// </summary>
  internal static Dictionary<string, object> RestoreReviewRequest(string operation, string reviewId,
    long revision, string confirmation, bool previousServerOffline, bool providerResultsReviewed,
    bool sourceReviewed, bool pendingJobsReviewed) {
    return new Dictionary<string, object> {
      { "reviewId", reviewId }, { "revision", revision },
      { "confirmation", confirmation }, { "previousServerOffline", previousServerOffline },
      { "providerResultsReviewed", providerResultsReviewed }, { "sourceReviewed", sourceReviewed },
      { "pendingJobsReviewed", pendingJobsReviewed }
    };
  }
  private void AcceptReviewState(IDictionary<string, object> state) {
    // An unanswered state query must not lift the reconciliation block.
    if (state.ContainsKey("error")) throw new InvalidOperationException();
    // An id that is missing or malformed becomes null, which hides the review panel unless
    // reconciliation is still required and disables start and complete.
    restoreReviewId = ValidRequest(Value(state, "reviewId")) ? Value(state, "reviewId") : null;
    // A missing revision counts as 0; a non-numeric one throws FormatException.
    restoreReviewRevision = Convert.ToInt64(Value(state, "revision") ?? "0", CultureInfo.InvariantCulture);
    reviewChannelsPaused = BoolValue(state, "channelsPaused");
    reviewCanStart = BoolValue(state, "canStart");
    // The reconciliation flag accepts a boolean true or the string "true", and it blocks restart,
    // update, vault, move and snapshot actions.
    restoreNeedsReconciliation = BoolValue(state, "reconciliationRequired");
    // The flags are stored before this check, so they apply even when the review controls are not
    // built yet.
    if (reviewStatus == null) return;
    string step = Value(state, "state");
    // Any state other than the three known ones shows the "nothing to review" text.
    reviewStatus.Text = step == "restored"
      ? "Wiederhergestellt. Dienst gestoppt, Versand und Automatik pausiert. Prüfung starten, sobald der bisherige Server ausgeschaltet ist."
      : step == "reviewing"
      ? "Prüfbetrieb: Server läuft, Versand und Automatik bleiben pausiert. Prüfpunkte bestätigen und abschließen."
      : step == "completed" ? "Prüfung abgeschlossen." : "Keine Wiederherstellung zu prüfen.";
  }
}
