/*
 * Tests for MultiScreen-Setup.exe and its SetupForm window, each installing into a random folder
 * under the temp directory and then checking the files, folders, console output and the
 * MultiScreen key under the current user's Uninstall registry branch. xUnit makes a new instance
 * for each test, so each test gets its own folder in dir. Each passing test removes the registry
 * key and the folder itself.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

public class InstallerTests
{
    readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    const string Apps = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\MultiScreen";

    // Runs MultiScreen-Setup.exe as a user does; its exit code and what it printed.
    static int Setup(string args, out string[] lines)
    {
        var p = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MultiScreen-Setup.exe"), args)
                              { UseShellExecute = false, RedirectStandardOutput = true });
        // Lines are split on '\n' only, and Trim removes any trailing '\r'.
        lines = p.StandardOutput.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Trim()).ToArray();
        // Output is read to the end before WaitForExit, so a full output pipe cannot leave setup
        // blocked while the test waits for it to exit.
        p.WaitForExit();
        return p.ExitCode;
    }

    [Fact]
    public void SilentInstall()
    {
        Directory.CreateDirectory(dir);
        // A file left from an earlier install, which the install must remove.
        File.WriteAllText(Path.Combine(dir, "server.py"), "old");
        string[] lines;
        Assert.Equal(0, Setup("/S /NOSHORTCUTS /NORUN /D=" + dir, out lines));
        // Every printed line must be a progress line that starts with digits, '%' and a space,
        // such as "100% Done".
        Assert.All(lines, l => Assert.Matches("^\\d+% ", l));
        Assert.Equal("100% Done", lines.Last());
        foreach (var f in new[] { "MultiScreen.exe", "MultiScreenServer.exe", "uninstall.ps1" })
            Assert.True(File.Exists(Path.Combine(dir, f)), f);
        Assert.True(Directory.Exists(Path.Combine(dir, "videos")) && Directory.Exists(Path.Combine(dir, "photos")));
        Assert.False(File.Exists(Path.Combine(dir, "server.py")));
        using (var key = Registry.CurrentUser.OpenSubKey(Apps))     // /NOSHORTCUTS still registers in "Apps"
            Assert.Equal(dir, key?.GetValue("InstallLocation"));
        Registry.CurrentUser.DeleteSubKeyTree(Apps);
        Directory.Delete(dir, true);
    }

    [Fact]
    public void SilentInstallThatFailsSaysErrorAndExits1()
    {
        // dir is made a file, so setup cannot create the folder dir\MultiScreen inside it.
        File.WriteAllText(dir, "a file");
        string[] lines;
        Assert.Equal(1, Setup("/S /NOSHORTCUTS /NORUN /D=" + Path.Combine(dir, "MultiScreen"), out lines));
        Assert.StartsWith("ERROR ", lines.Last());
        File.Delete(dir);
    }

    [Fact]
    public void WindowInstallsWithoutDesktopIcon()
    {
        var form = new SetupForm(dir);
        var go = (Button)form.AcceptButton;
        // Single throws unless the form holds exactly one CheckBox directly in Controls.
        form.Controls.OfType<CheckBox>().Single().Checked = false;
        form.Shown += delegate { go.PerformClick(); };
        int ticks = 0;
        using (var timer = new Timer { Interval = 200, Enabled = true })
        {
            // Closes the form once the accept button is enabled again, or after 100 ticks of 200
            // ms, about 20 seconds.
            timer.Tick += delegate { if (go.Enabled || ++ticks > 100) form.Close(); };
            form.ShowDialog();
        }
        Assert.Contains(form.Controls.OfType<Label>(), l => l.Text == "MultiScreen is installed.");
        Assert.Equal("Start MultiScreen ▶", go.Text);
        Assert.True(File.Exists(Path.Combine(dir, "MultiScreen.exe")));
        Registry.CurrentUser.DeleteSubKeyTree(Apps);
        Directory.Delete(dir, true);
    }
}
