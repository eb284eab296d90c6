/*
 * Drives the console's recovery window through its buttons and text boxes, then checks the
 * feedback text, private console members and the files the steps leave under the test data folder.
 * The helpers Recovery, Backup and Type are shared with the vault tests. Backup writes a
 * two-record data.json and copies the archive just made to a fresh path, so a test can overwrite
 * data.json and later check that a restore brings the saved text back. The last two tests call the
 * static request and capability builders directly and expect them to reject each malformed input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class RecoveryTests {
    /// <summary>
    /// Opens the window through the restore menu entry, then reads the form back from the console's
    /// recoveryWindow member.
    /// </summary>
    internal static Form Recovery(ServerConsole console) {
        Driver.Menu(console, "menuRestore");
        return Driver.Get<Form>(console, "recoveryWindow");
    }

    /// <summary>
    /// Makes a backup through the window and names it as the file dialog does on Windows; Mono keeps
    /// "C:\..." as a file of that literal name in the current folder.
    /// </summary>
    internal static string Backup(ServerConsole console) {
        // The two records are what later checks count: a good inspection reports "Sicherung
        // geprüft (2 Einträge).".
        Driver.Write("data.json", new Dictionary<string, object> { { "records", new[] { "Termin A", "Termin B" } } });
        // Backup takes two clicks: the first asks for confirmation and the second starts it, the
        // same flow BackupIsAskedCancelledAskedAgainAndConfirmed checks.
        Driver.Click(console, console, "Jetzt sichern");
        Driver.Click(console, console, "Sicherung starten");
        // A GUID in format N is 32 hex digits without dashes, so each run gets its own archive
        // name.
        string chosen = "C:\\Sicherung-" + Guid.NewGuid().ToString("N") + ".t2smsfull";
        // File.Copy throws if the target already exists, which the fresh name avoids.
        File.Copy(Driver.Newest("Backups"), Path.GetFullPath(chosen));
        return chosen;
    }

    /// <summary>
    /// Sets the text box directly instead of typing; the console sees the new value just as if it
    /// had been typed.
    /// </summary>
    internal static void Type(Control window, string field, string text) { Driver.Find<TextBox>(window, field).Text = text; }

    [Fact]
    public void TheRecoveryCodeIsShownAndExported() {
        using (ServerConsole console = Driver.Start()) {
            Form window = Recovery(console);
            Driver.Click(console, window, "Recoverycode anzeigen");
            // Showing the code must display exactly the text stored in key.hex.
            Assert.Equal(File.ReadAllText(Path.Combine(Driver.Data, "key.hex")), Driver.Text(console, "recoveryDisplay"));
            // The save dialog runs modally: a timer on this thread fills its file name and saves.
            string export = Path.Combine(Driver.Data, "Recoverycode.txt");
            // Tick keeps firing every 200 ms until the export dialog's title turns up, and Stop
            // comes first so the handler does not run again while the save is in progress.
            Timer dialog = new Timer { Interval = 200 };
            dialog.Tick += delegate {
                foreach (Form form in Application.OpenForms) if (form.Text == "Recoverycode exportieren") {
                    dialog.Stop();
                    // The file name box is found by the default name it shows; replacing that with
                    // a full path puts the export in the test data folder.
                    Driver.Find<ComboBox>(form, "PraxisSMS-Recoverycode.txt").Text = export;
                    Driver.Find<Button>(form, "Save").PerformClick();
                    return;
                }
            };
            dialog.Start();
            // This click returns only after the timer has closed the modal dialog, so the file
            // exists for the checks below.
            Driver.Click(console, window, "Exportieren …");
            // Trim drops any line ending the export adds; the file must hold the same code that is
            // displayed.
            Assert.Equal(Driver.Text(console, "recoveryDisplay"), File.ReadAllText(export).Trim());
            Assert.Equal("Recoverycode exportiert. Datei geschützt aufbewahren.", Driver.Text(console, "feedback"));
        }
    }

    [Fact]
    public void ABackupIsInspectedRestoredAndReviewed() {
        using (ServerConsole console = Driver.Start()) {
            string chosen = Backup(console);
            // saved holds the two-record content Backup wrote, to compare with after the restore.
            string saved = File.ReadAllText(Path.Combine(Driver.Data, "data.json"));
            // One different record replaces it, so only a real restore can bring saved back.
            Driver.Write("data.json", new Dictionary<string, object> { { "records", new[] { "später" } } });
            Form window = Recovery(console);
            Type(window, "Serversicherung (*.t2smsfull)", chosen);
            // A well-formed but wrong code of 64 'a' characters must fail with the generic offline
            // message and leave snapshotFingerprint null.
            Type(window, "Recoverycode, falls der lokale Schlüssel die Sicherung nicht öffnet", new string('a', 64));
            Driver.Click(console, window, "Sicherung prüfen");
            Assert.Equal("Offline-Aktion nicht abgeschlossen.", Driver.Text(console, "feedback"));
            Assert.Null(Driver.Get<string>(console, "snapshotFingerprint"));
            // With the code box empty, the local key, which made this archive, opens it.
            Type(window, "Recoverycode, falls der lokale Schlüssel die Sicherung nicht öffnet", "");
            Driver.Click(console, window, "Sicherung prüfen");
            Assert.StartsWith("Sicherung geprüft (2 Einträge).", Driver.Text(console, "feedback"));
            // The restore needs the confirmation word in capitals;
            // SnapshotRequestsCarryOnlyWhatTheirStepAllows shows the lowercase form being refused.
            Type(window, "Zum Wiederherstellen WIEDERHERSTELLEN eingeben", "WIEDERHERSTELLEN");
            Driver.Click(console, window, "Wiederherstellen");
            Assert.StartsWith("Server wiederhergestellt.", Driver.Text(console, "feedback"));
            Assert.Equal(saved, File.ReadAllText(Path.Combine(Driver.Data, "data.json")));
            // After a restore, backup and further inspections stay disabled until the review below
            // is finished.
            Assert.False(Driver.Find<Button>(console, "Jetzt sichern").Enabled);
            Assert.False(Driver.Find<Button>(window, "Sicherung prüfen").Enabled);
            Driver.Click(console, window, "Prüfstatus laden");
            Driver.Click(console, window, "Prüfung starten");
            Assert.StartsWith("Server läuft ausschließlich zur Prüfung.", Driver.Text(console, "feedback"));
            // All four check boxes and the exact phrase are needed to finish the review, which
            // then enables backup again.
            foreach (string check in new[] { "previousServerOffline", "providerResultsReviewed", "sourceReviewed", "pendingJobsReviewed" })
                Driver.Get<CheckBox>(console, check).Checked = true;
            Type(window, "Zum Abschluss WIEDERHERSTELLUNG GEPRUEFT eingeben", "WIEDERHERSTELLUNG GEPRUEFT");
            Driver.Click(console, window, "Prüfung abschließen");
            Assert.StartsWith("Prüfung abgeschlossen.", Driver.Text(console, "feedback"));
            Assert.True(Driver.Find<Button>(console, "Jetzt sichern").Enabled);
        }
    }

    [Fact]
    public void PracticeRecoveryFindsTheKeyOfAnOlderBackupWithoutACode() {
        // chosen lives outside both using blocks because the second console start reuses the
        // archive made in the first.
        string chosen;
        using (ServerConsole console = Driver.Start()) {
            chosen = Backup(console);
            // A different 64-character key replaces the one that made the archive, so without a
            // code the inspection fails.
            File.WriteAllText(Path.Combine(Driver.Data, "key.hex"), new string('b', 64));
            Form window = Recovery(console);
            Type(window, "Serversicherung (*.t2smsfull)", chosen);
            Driver.Click(console, window, "Sicherung prüfen");
            Assert.Equal("Offline-Aktion nicht abgeschlossen.", Driver.Text(console, "feedback"));
        }
        // The second start keeps the data folder, including the replaced key, and has
        // practiceRecovery on. The inspection then succeeds without any code, so in this mode the
        // console must reach the older key on its own.
        Driver.Set("practiceRecovery", true);
        using (ServerConsole console = Driver.Start(keepData: true)) {
            Form window = Recovery(console);
            Type(window, "Serversicherung (*.t2smsfull)", chosen);
            Driver.Click(console, window, "Sicherung prüfen");
            Assert.StartsWith("Sicherung geprüft (2 Einträge).", Driver.Text(console, "feedback"));
            Type(window, "Zum Wiederherstellen WIEDERHERSTELLEN eingeben", "WIEDERHERSTELLEN");
            Driver.Click(console, window, "Wiederherstellen");
            Assert.StartsWith("Server wiederhergestellt.", Driver.Text(console, "feedback"));
        }
    }

    [Fact]
    public void SnapshotRequestsCarryOnlyWhatTheirStepAllows() {
        // archive is an absolute local path, code is 64 uppercase characters and session is a
        // 32-digit hex GUID.
        string archive = "C:\\Sicherung.t2smsfull", code = new string('A', 64), session = Guid.NewGuid().ToString("N");
        // Each rejected call breaks one rule: an unsupported action, a relative path, a UNC share,
        // a four-digit recovery code, a recovery code together with a vault session, a lowercase
        // confirmation word, or a fingerprint of "abc".
        Assert.Throws<InvalidOperationException>(() => ServerConsole.SnapshotRequest("snapshot-delete", archive, null, null, null));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.SnapshotRequest("snapshot-inspect", "Sicherung.t2smsfull", null, null, null));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.SnapshotRequest("snapshot-inspect", "\\\\server\\s.t2smsfull", null, null, null));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.SnapshotRequest("snapshot-inspect", archive, "1234", null, null));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.SnapshotRequest("snapshot-inspect", archive, code, null, null, false, session));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.SnapshotRequest("snapshot-restore", archive, null, code, "wiederherstellen"));
        Assert.Throws<InvalidOperationException>(() => ServerConsole.SnapshotRequest("snapshot-restore", archive, null, "abc", "WIEDERHERSTELLEN"));
        // A fingerprint and the confirmation word are passed, yet the inspect request holds just
        // these three keys in this order, so this step drops those values.
        Dictionary<string, object> inspect = ServerConsole.SnapshotRequest("snapshot-inspect", archive, null, code, "WIEDERHERSTELLEN", true, session);
        Assert.Equal(new[] { "archivePath", "relocate", "vaultSessionId" }, inspect.Keys);
        // The fingerprint argument of 64 'A' characters comes back as 64 'a' characters, while the
        // recovery code passes through unchanged.
        Dictionary<string, object> restore = ServerConsole.SnapshotRequest("snapshot-restore", archive, code, code, "WIEDERHERSTELLEN");
        Assert.Equal(new string('a', 64), restore["fingerprint"]);
        Assert.Equal(code, restore["recoveryCode"]);
    }

    [Fact]
    public void CapabilitiesNeedTheProductAndARealTrue() {
        // A capability counts only with the expected product name and a boolean true. The string
        // "true", another product name and a null answer all yield false.
        Assert.True(ServerConsole.RecoveryVaultCapability(new Dictionary<string, object> { { "product", "jalvilia-native-updater" }, { "recoveryVaultAvailable", true } }));
        Assert.False(ServerConsole.RecoveryVaultCapability(new Dictionary<string, object> { { "product", "jalvilia-native-updater" }, { "recoveryVaultAvailable", "true" } }));
        Assert.False(ServerConsole.RecoveryMoveCapability(new Dictionary<string, object> { { "product", "other" }, { "recoveryMoveAvailable", true } }));
        Assert.False(ServerConsole.PracticeRecoveryCapability(null));
        using (ServerConsole console = Driver.Start()) {
            Assert.True(ServerConsole.RecoveryMoveAvailable());
            Assert.False(ServerConsole.PracticeRecoveryAvailable());
        }
        // Under the sandbox start, both the offline controls and the move are unavailable, unlike
        // the default start above.
        using (ServerConsole console = Driver.Start("sandbox")) {
            Assert.False(ServerConsole.OfflineControlsAvailable());
            Assert.False(ServerConsole.RecoveryMoveAvailable());
        }
    }
}
