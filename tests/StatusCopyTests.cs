/*
 * Checks the reduced, read-only console and how a user without administrator rights is given it.
 * In read-only mode the console shows the status the updater publishes and creates none of the
 * action controls. When the console is started as an ordinary user, it places a status copy of the
 * executable under that user's data folder. The second test relies on chmod, runuser and an X
 * authority file, so it runs on Linux under Mono.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class StatusCopyTests {
    [Fact]
    public void TheReadOnlyConsoleShowsThePublishedStatusAndNoActions() {
        using (ServerConsole console = Driver.Start(readOnly: true, show: false)) {
            // The updater's status command publishes the status before the console is shown.
            using (Process status = Process.Start(new ProcessStartInfo(Driver.Updater, "status") { UseShellExecute = false, RedirectStandardOutput = true })) status.WaitForExit();
            console.Show();
            Driver.Until(() => Driver.Text(console, "service") == "Dienst läuft");
            Assert.Equal("Server 1.0.0", Driver.Text(console, "version"));
            Assert.StartsWith("Gemeldet: ", Driver.Text(console, "database"));
            // None of the action controls exist, so each lookup returns null.
            Assert.Null(Driver.Find<Button>(console, "Jetzt sichern"));
            Assert.Null(Driver.Get<LinkLabel>(console, "moreAction"));
            Assert.Null(Driver.Get<Form>(console, "recoveryWindow"));
        }
    }

    [Fact]
    public void AUserWhoIsNoAdministratorGetsTheStatusCopy() {
        string home = Path.Combine(Path.GetTempPath(), "status-copy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        // The folder is opened to every account so nobody can write there; the copied X authority
        // file is made readable for the same reason.
        Process.Start("chmod", "777 " + home).WaitForExit();
        string display = Path.Combine(home, "display");
        File.Copy(Environment.GetEnvironmentVariable("XAUTHORITY"), display);
        Process.Start("chmod", "644 " + display).WaitForExit();
        string console = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JALVILIA.Serververwaltung.exe");
        // HOME and XDG_DATA_HOME point at the temporary folder and ProgramFiles at the test
        // installation, so the status copy lands where the test looks.
        using (Process start = Process.Start(new ProcessStartInfo("runuser", "-u nobody -- env HOME=" + home + " XDG_DATA_HOME=" + home +
            " XAUTHORITY=" + display + " ProgramFiles=" + Driver.Installation + " mono " + console + " --production") { UseShellExecute = false })) {
            start.WaitForExit();
            Assert.Equal(0, start.ExitCode);
        }
        string copy = Path.Combine(home, "JALVILIA", "PraxisSMS", "Status", "JALVILIA.Serververwaltung.exe");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", home);
        // IsStatusCopy is private and static, so reflection calls it with XDG_DATA_HOME set to the
        // same folder; the variable is cleared again afterwards.
        try { Assert.True((bool)typeof(ServerConsole).GetMethod("IsStatusCopy", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { copy })); }
        finally { Environment.SetEnvironmentVariable("XDG_DATA_HOME", null); }
        Assert.True(File.Exists(copy));
    }
}
