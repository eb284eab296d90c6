/*
 * Follows an update from confirmation to result. The console marks the update pending and disables
 * backup and restart. It clears the pending state once a status shows the outcome. A release is
 * faked with a .release file and a running update with latest-update.json, and the updater is
 * replaced by a non-program to make the call fail.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Xunit;

public class UpdateTests {
    [Fact]
    public void AConfirmedUpdateIsPendingUntilThePollSeesItFinish() {
        using (ServerConsole console = Driver.Start()) {
            Directory.CreateDirectory(Path.Combine(Driver.Data, "Releases"));
            File.WriteAllText(Path.Combine(Driver.Data, "Releases", "1.1.0.release"), "Paket");
            // updateNow opens the confirmation and Jetzt aktualisieren confirms it; backup and
            // restart then stay disabled until the poll sees version 1.1.0.
            Driver.Menu(console, "updateNow");
            Driver.Click(console, console, "Jetzt aktualisieren");
            Assert.True(Driver.Get<bool>(console, "updatePending"));
            Assert.False(Driver.Find<Button>(console, "Jetzt sichern").Enabled);
            Assert.False(Driver.Get<ToolStripMenuItem>(console, "menuRestart").Enabled);
            Driver.Until(() => Driver.Text(console, "version") == "Server 1.1.0");
            Assert.Equal("Update auf Version 1.1.0 installiert.", Driver.Text(console, "feedback"));
            Assert.True(Driver.Find<Button>(console, "Jetzt sichern").Enabled);
        }
    }

    [Fact]
    public void AFailedUpdateCallIsUnknownUntilTheNextStatus() {
        using (ServerConsole console = Driver.Start()) {
            Directory.CreateDirectory(Path.Combine(Driver.Data, "Releases"));
            File.WriteAllText(Path.Combine(Driver.Data, "Releases", "1.1.0.release"), "Paket");
            string aside = Driver.Updater + ".aside";
            File.Move(Driver.Updater, aside);
            // A text file in the updater's place makes the call fail. The finally puts the real
            // updater back before the checks, so the next status check can reach it.
            File.WriteAllText(Driver.Updater, "kein Programm");
            try {
                Driver.Menu(console, "updateNow");
                Driver.Click(console, console, "Jetzt aktualisieren");
            } finally { File.Delete(Driver.Updater); File.Move(aside, Driver.Updater); }
            // A failed call leaves the outcome unknown rather than failed, and backup stays
            // blocked until a status settles it.
            Assert.Equal("unknown", Driver.Get<string>(console, "lastUpdateState"));
            Assert.False(Driver.Find<Button>(console, "Jetzt sichern").Enabled);
            // The status check clears the pending flag and reports the version actually running,
            // 1.0.0.
            Driver.Click(console, console, "Status prüfen");
            Assert.False(Driver.Get<bool>(console, "updatePending"));
            Assert.Equal("Updateergebnis geklärt: Server läuft mit Version 1.0.0.", Driver.Text(console, "feedback"));
            Assert.True(Driver.Find<Button>(console, "Jetzt sichern").Enabled);
        }
    }

    [Fact]
    public void ARunningUpdateIsAwaitedBeforeTheStatus() {
        using (ServerConsole console = Driver.Start(show: false)) {
            // The running record is written before Show, so the first load sees an update in
            // progress and waits instead of showing the service state.
            Driver.Write("latest-update.json", new Dictionary<string, object> { { "state", "running" }, { "startedAt", 1 } });
            console.Show();
            Assert.True(Driver.Get<bool>(console, "updatePending"));
            Assert.Equal("Status wird geladen …", Driver.Text(console, "service"));
            // Switching the record to success ends the wait, and its message becomes the feedback.
            Driver.Write("latest-update.json", new Dictionary<string, object> { { "state", "success" }, { "startedAt", 1 }, { "message", "Update installiert." } });
            Driver.Until(() => Driver.Text(console, "service") == "Dienst läuft");
            Assert.Equal("Update installiert.", Driver.Text(console, "feedback"));
        }
    }
}
