/*
 * Prepares the process so that a ServerConsole under test finds its installation and state where
 * the tests put them, then operates the console through its controls and private fields. Start
 * must run first, because it sets the environment variables and Data, which Read, Write, Set and
 * Newest use. Every action waits by polling the console's private busy field while pumping Windows
 * messages. The assembly attribute turns off parallel tests because the environment variables and
 * Data are shared by the whole process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Drives the real console in-process: the test output folder is the production Management folder,
/// ProgramFiles points at its installation root and ProgramData at a fresh folder for each test.
/// </summary>
static class Driver {
    internal static readonly string Installation = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".."));
    internal static readonly string Updater = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "Updater", "JALVILIA.Updater.exe");
    internal static string Data;

    internal static ServerConsole Start(string mode = "production", bool readOnly = false, bool show = true, bool keepData = false) {
        Environment.SetEnvironmentVariable("ProgramFiles", Installation);
        // With keepData the current ProgramData is reused, so a second console sees the files the
        // first one left; otherwise each call gets a new temporary folder.
        string root = keepData ? Environment.GetEnvironmentVariable("ProgramData") : Path.Combine(Path.GetTempPath(), "console-test-" + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("ProgramData", root);
        Data = Path.Combine(root, "JALVILIA", "PraxisSMS");
        Directory.CreateDirectory(Data);
        // Work posted to this context runs on the test thread only while Until pumps messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        ServerConsole console = new ServerConsole(mode, false, readOnly);
        if (show) {
            console.Show();
            Until(() => !Get<bool>(console, "busy"));
        }
        return console;
    }

    /// <summary>
    /// Polls every 10 ms and throws TimeoutException after the limit, which is 30 s by default; the
    /// last DoEvents handles messages queued by the final step.
    /// </summary>
    internal static void Until(Func<bool> done, int milliseconds = 30000) {
        DateTime end = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (!done()) {
            if (DateTime.UtcNow > end) throw new TimeoutException();
            Application.DoEvents();
            Thread.Sleep(10);
        }
        Application.DoEvents();
    }

    internal static T Get<T>(ServerConsole console, string field) {
        // A field name that does not exist gives a null FieldInfo and so a NullReferenceException.
        return (T)typeof(ServerConsole).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(console);
    }

    internal static string Text(ServerConsole console, string label) { return Get<Control>(console, label).Text; }

    internal static T Find<T>(Control root, string text) where T : Control {
        foreach (Control child in root.Controls) {
            // Searches depth first; the first control of type T whose Text or AccessibleName
            // matches wins.
            if (child is T && (child.Text == text || child.AccessibleName == text)) return (T)child;
            T found = Find<T>(child, text);
            if (found != null) return found;
        }
        return null;
    }

    /// <summary>Clicks a button of the window as a user does and waits until the action is done.</summary>
    internal static void Click(ServerConsole console, Control window, string text) {
        Button button = Find<Button>(window, text);
        Assert.True(button != null && button.Visible && button.Enabled, text);
        button.PerformClick();
        Until(() => !Get<bool>(console, "busy"));
    }

    internal static void Menu(ServerConsole console, string field) {
        ToolStripMenuItem item = Get<ToolStripMenuItem>(console, field);
        Assert.True(item.Enabled && item.Available, field);
        item.PerformClick();
        Until(() => !Get<bool>(console, "busy"));
    }

    internal static Dictionary<string, object> Read(string name) {
        return (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(File.ReadAllText(Path.Combine(Data, name)));
    }

    internal static void Write(string name, object content) {
        File.WriteAllText(Path.Combine(Data, name), new JavaScriptSerializer().Serialize(content));
    }

    /// <summary>Changes one value of the stand-in server's state, as the installed server would.</summary>
    internal static void Set(string key, object value) {
        Dictionary<string, object> state = Read("server.json");
        state[key] = value;
        Write("server.json", state);
    }

    internal static string Newest(string folder) {
        // Returns the most recently written file; an empty folder makes Last throw.
        return Directory.GetFiles(Path.Combine(Data, folder)).OrderBy(File.GetLastWriteTimeUtc).Last();
    }
}
