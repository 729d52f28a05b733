/*
 * Tests for the tray helper and App against the MultiScreenServer.exe found next to the tests, on
 * port 8080. Tests that need the server start it with StartServer and kill it at the end, and the
 * address-without-server test depends on no server being left running. The private icon field of
 * Tray and the message box text are read through reflection. Clicks on menu items run on the test
 * thread, and WinForms timers tick inside the message loop of a modal box or of Application.Run,
 * which is what lets the tests read and close what they opened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

// The tests that use port 8080 must not run at the same time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class TrayTests
{
    static readonly string bin = AppDomain.CurrentDomain.BaseDirectory;

    static Process StartServer()
    {
        var server = Process.Start(new ProcessStartInfo(Path.Combine(bin, "MultiScreenServer.exe")) { UseShellExecute = false });
        // Up to 50 tries, each waiting up to 500 ms for an answer and then 100 ms, so about 30
        // seconds at most. The process is returned even if it never answered.
        for (int i = 0; i < 50 && App.Get("api/info", 500) == null; i++) System.Threading.Thread.Sleep(100);
        return server;
    }

    static NotifyIcon Icon(Tray tray)
    {
        // Reads the private "icon" field of Tray; this throws if Tray has no such field.
        return (NotifyIcon)typeof(Tray).GetField("icon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
    }

    static ToolStripItem Item(Tray tray, string text)
    {
        // First throws if no menu item has exactly this text.
        return Icon(tray).ContextMenuStrip.Items.Cast<ToolStripItem>().First(i => i.Text == text);
    }

    // Clicks the item and reads and closes the message box that it shows.
    static string Message(Tray tray, string item)
    {
        string shown = null;
        using (var timer = new Timer { Interval = 100, Enabled = true })
        {
            timer.Tick += delegate
            {
                // The message box is found by the type name MessageBoxForm and its text is read
                // from the private field msgbox_text. While the box is not open yet the tick does
                // nothing.
                var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "MessageBoxForm");
                if (box == null) return;
                shown = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box);
                box.Close();
            };
            // PerformClick returns only after the box is closed by the timer. If no box opens,
            // shown stays null.
            Item(tray, item).PerformClick();
        }
        return shown;
    }

    [Fact]
    public void AddressWithoutServerSaysNotAnswering()
    {
        // No server runs here, so App.Get gets no answer.
        Assert.StartsWith("MultiScreen is not answering.", Message(new Tray(), "Network address for other PCs…"));
    }

    [Fact]
    public void AddressListsEachAddressOfTheServer()
    {
        using (var server = StartServer())
            try
            {
                // Takes each dotted IPv4 address from the info JSON. The message must list one URL
                // ending in /screen for each, in the same order.
                var ips = Regex.Matches(App.Get("api/info", 2000), "\\d+\\.\\d+\\.\\d+\\.\\d+").Cast<Match>().Select(m => m.Value).ToArray();
                Assert.NotEmpty(ips);
                var text = Message(new Tray(), "Network address for other PCs…");
                Assert.StartsWith("On each other PC / TV, open:\n\n", text);
                Assert.Equal(ips.Select(ip => "http://" + ip + ":" + App.Port + "/screen"),
                             text.Split('\n').Select(l => l.Trim()).Where(l => l.StartsWith("http://")));
            }
            finally { server.Kill(); }
    }

    [Fact]
    public void ScreensOpenAndClose()
    {
        using (var server = StartServer())
            try
            {
                var tray = new Tray();
                Item(tray, "Open screens fullscreen (this PC)").PerformClick();
                Assert.Contains("\"screens\":\"open\"", App.Get("api/info", 2000));
                Item(tray, "Close fullscreen screens").PerformClick();
                Assert.Contains("\"screens\":\"closed\"", App.Get("api/info", 2000));
            }
            finally { server.Kill(); }
    }

    [Fact]
    public void QuitEndsServerAndHidesIcon()
    {
        var tray = new Tray();
        // Quit is expected to end the process held in App.Server, so the started server is stored
        // there.
        App.Server = StartServer();
        Item(tray, "Quit MultiScreen").PerformClick();
        Assert.True(App.Server.WaitForExit(5000));
        Assert.False(Icon(tray).Visible);
    }

    [Fact]
    public void StartupStartsServer()
    {
        string info = null;
        int ticks = 0;
        using (var timer = new Timer { Interval = 200, Enabled = true })
        {
            timer.Tick += delegate
            {
                info = App.Get("api/info", 500);
                // Keeps polling while there is no answer and fewer than 50 ticks have passed.
                if (info == null && ++ticks < 50) return;
                App.Server.Kill();
                Application.ExitThread();
            };
            // Main is private and blocks in Application.Run. --startup keeps it from opening a
            // browser page, and ExitThread in the timer ends Run so Invoke returns.
            typeof(App).GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new[] { "--startup" } });
        }
        Assert.Contains("\"addresses\"", info);
    }
}
