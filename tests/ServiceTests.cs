/*
 * Exercises the console at the process and window level: the preview command, hiding to the tray,
 * Windows session end, the named shutdown event, status refreshes, the backup and restart
 * confirmations, update checks and how updater output becomes a result. Most tests start a console
 * through Driver and change the fake server state with Driver.Set or with files under Driver.Data.
 * They then trigger a refresh by a button, a tray item or the timer and compare label text. The
 * last test calls ParseManagementResult directly and reads fields back through Value.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Xunit;

public class ServiceTests {
    [Fact]
    public void PreviewWritesAPictureOfTheWindow() {
        string picture = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
        // The console executable next to the test assembly is started as its own process, with the
        // picture path quoted in case it holds spaces.
        ProcessStartInfo start = new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JALVILIA.Serververwaltung.exe"), "--preview \"" + picture + "\"") { UseShellExecute = false };
        using (Process process = Process.Start(start)) {
            // A 60-second limit keeps a hung preview from stalling the run; exit code 0 and a
            // picture of at least 400×300 pixels must follow.
            Assert.True(process.WaitForExit(60000));
            Assert.Equal(0, process.ExitCode);
        }
        using (Bitmap bitmap = new Bitmap(picture)) Assert.True(bitmap.Width >= 400 && bitmap.Height >= 300);
    }

    [Fact]
    public void ClosingHidesToTheTrayWhoseMenuOpensAndQuits() {
        using (ServerConsole console = Driver.Start()) {
            // Close must turn into a hide: once DoEvents has handled the pending messages, the
            // form is invisible but not disposed.
            console.Close();
            Application.DoEvents();
            Assert.False(console.Visible);
            Assert.False(console.IsDisposed);
            ContextMenuStrip menu = Driver.Get<NotifyIcon>(console, "tray").ContextMenuStrip;
            // Tray item 0 shows the window again and item 2 quits for real; item 1 is the status
            // refresh used in StatusLoadsOnStartAndByButtonTrayAndTimer.
            menu.Items[0].PerformClick();
            Assert.True(console.Visible);
            menu.Items[2].PerformClick();
            Assert.True(console.IsDisposed);
        }
    }

    [Fact]
    public void EndingTheWindowsSessionIsNotHeldUpByEitherWindow() {
        using (ServerConsole console = Driver.Start()) {
            // Both the console and its recovery window are checked, since either one cancelling a
            // shutdown close would hold up the session end.
            foreach (Form window in new[] { console, Driver.Get<Form>(console, "recoveryWindow") }) {
                FormClosingEventArgs end = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
                // OnFormClosing is protected, so reflection calls it with event args whose Cancel
                // starts false; the handler must leave it false.
                typeof(Form).GetMethod("OnFormClosing", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(window, new object[] { end });
                Assert.False(end.Cancel);
            }
        }
    }

    [Fact]
    public void TheShutdownEventClosesAnIdleConsole() {
        using (ServerConsole console = Driver.Start())
        using (EventWaitHandle shutdown = new EventWaitHandle(false, EventResetMode.ManualReset, "Local\\JALVILIAServerConsole-production-shutdown")) {
            // A manual-reset event stays signalled until Reset, so the finally clears it for later
            // tests that open the same name.
            shutdown.Set();
            try { Driver.Until(() => console.IsDisposed); }
            finally { shutdown.Reset(); }
        }
    }

    [Fact]
    public void StatusLoadsOnStartAndByButtonTrayAndTimer() {
        using (ServerConsole console = Driver.Start()) {
            Assert.Equal("Dienst läuft", Driver.Text(console, "service"));
            Assert.Equal("Server 1.0.0", Driver.Text(console, "version"));
            // Each new fake version is picked up by a different trigger: the Status prüfen button,
            // tray item 1 and then the timer.
            Driver.Set("version", "1.0.1");
            Driver.Click(console, console, "Status prüfen");
            Assert.Equal("Server 1.0.1", Driver.Text(console, "version"));
            Driver.Set("version", "1.0.2");
            Driver.Get<NotifyIcon>(console, "tray").ContextMenuStrip.Items[1].PerformClick();
            // The tray refresh is awaited with Until rather than checked at once, as the button
            // path is.
            Driver.Until(() => Driver.Text(console, "version") == "Server 1.0.2");
            Driver.Set("service", "Stopped");
            // A 50 ms interval makes the periodic refresh pick up the stopped service quickly.
            Driver.Get<System.Windows.Forms.Timer>(console, "timer").Interval = 50;
            Driver.Until(() => Driver.Text(console, "service") == "Dienst gestoppt");
        }
    }

    [Fact]
    public void BackupIsAskedCancelledAskedAgainAndConfirmed() {
        using (ServerConsole console = Driver.Start()) {
            Assert.Equal("Noch keine Sicherung", Driver.Text(console, "backup"));
            Driver.Click(console, console, "Jetzt sichern");
            // Cancelling must report the abort and create no Backups folder.
            Driver.Click(console, console, "Abbrechen");
            Assert.Equal("Aktion abgebrochen.", Driver.Text(console, "feedback"));
            Assert.False(Directory.Exists(Path.Combine(Driver.Data, "Backups")));
            Driver.Click(console, console, "Jetzt sichern");
            // While the confirmation is shown, the original button is hidden.
            Assert.False(Driver.Find<Button>(console, "Jetzt sichern").Visible);
            Driver.Click(console, console, "Sicherung starten");
            Assert.StartsWith("Sicherung erstellt und geprüft", Driver.Text(console, "feedback"));
            Assert.StartsWith("Letzte Sicherung: ", Driver.Text(console, "backup"));
            Assert.EndsWith(".t2smsfull", Driver.Newest("Backups"));
        }
    }

    [Fact]
    public void RestartIsAskedAndConfirmed() {
        using (ServerConsole console = Driver.Start()) {
            // Loading the stopped state first makes the restart visible as the label changing back
            // to running.
            Driver.Set("service", "Stopped");
            Driver.Click(console, console, "Status prüfen");
            Assert.Equal("Dienst gestoppt", Driver.Text(console, "service"));
            Driver.Menu(console, "menuRestart");
            Driver.Click(console, console, "Neu starten");
            Assert.Equal("Dienst neu gestartet.", Driver.Text(console, "feedback"));
            Assert.Equal("Dienst läuft", Driver.Text(console, "service"));
        }
    }

    [Fact]
    public void CheckForUpdatesWithAndWithoutARelease() {
        using (ServerConsole console = Driver.Start()) {
            Driver.Click(console, console, "Updates prüfen");
            Assert.Equal("Server ist aktuell (Version 1.0.0).", Driver.Text(console, "feedback"));
            // Without any release file the server counts as current; a file named 1.2.0.release is
            // then reported as version 1.2.0, so the version comes from the file name.
            Directory.CreateDirectory(Path.Combine(Driver.Data, "Releases"));
            File.WriteAllText(Path.Combine(Driver.Data, "Releases", "1.2.0.release"), "Paket");
            Driver.Click(console, console, "Updates prüfen");
            Assert.Equal("Update auf Version 1.2.0 ist freigegeben.", Driver.Text(console, "feedback"));
        }
    }

    [Fact]
    public void AMissingUpdaterShowsTheStatusAsUnavailable() {
        // The updater is put back in finally, so later tests find it even if an assertion fails.
        string aside = Driver.Updater + ".aside";
        File.Move(Driver.Updater, aside);
        try {
            using (ServerConsole console = Driver.Start()) {
                Assert.Equal("Status nicht verfügbar", Driver.Text(console, "service"));
                Assert.Equal("Updater nicht gefunden. Installation prüfen.", Driver.Text(console, "database"));
            }
        } finally { File.Move(aside, Driver.Updater); }
    }

    [Fact]
    public void ManagementResultsThatAreNoAnswerBecomeErrors() {
        // A nonzero exit with a status object becomes reason updater-exit, while an error object
        // keeps its own reason. Output that is not a JSON object, such as an array or plain text,
        // becomes updater-output. Exit 0 with an object is returned as the answer.
        Assert.Equal("updater-exit", ServerConsole.Value(ServerConsole.ParseManagementResult(3, "{\"service\":\"Running\"}"), "reason"));
        Assert.Equal("busy", ServerConsole.Value(ServerConsole.ParseManagementResult(3, "{\"error\":true,\"reason\":\"busy\"}"), "reason"));
        Assert.Equal("updater-output", ServerConsole.Value(ServerConsole.ParseManagementResult(0, "[1,2]"), "reason"));
        Assert.Equal("updater-output", ServerConsole.Value(ServerConsole.ParseManagementResult(0, "Fehler"), "reason"));
        Assert.Equal("Running", ServerConsole.Value(ServerConsole.ParseManagementResult(0, "{\"service\":\"Running\"}"), "service"));
    }
}
