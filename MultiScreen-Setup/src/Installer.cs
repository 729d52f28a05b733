/*
 * Installs MultiScreen for the current user from a zip archive embedded in the executable, either
 * silently from the command line or through a small window. Main reads the switches and then
 * either calls Install directly, printing progress to the console, or shows SetupForm, which runs
 * Install on a worker thread and passes progress back to the window. Install stops copies already
 * running from the target folder and extracts the archive without overwriting existing license and
 * config files. It then deletes leftover files, creates shortcuts through Link, and writes an
 * uninstall entry under the current user's registry hive. Progress is reported as a message plus a
 * percentage that climbs from 5 to 100.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>
/// MultiScreen – Windows installer.
///
/// Normally double-click "MultiScreen-Setup.exe". It unpacks MultiScreen into
/// %LocalAppData%\Programs\MultiScreen, puts a window icon on the desktop and in the
/// Start menu, and registers an uninstaller in Windows "Apps".
///
///   /S                 install silently without asking
///   /NOSHORTCUTS       do not create the desktop icon
///   /NORUN             do not start MultiScreen even with /S
///   /D=<path>          target folder
/// </summary>
internal static class Installer
{
    /// <summary>
    /// Shown in the setup window and written to the uninstall entry as DisplayVersion.
    /// </summary>
    public const string Version = "1.0.0";
    /// <summary>
    /// Lower-case file names that are never overwritten once they exist; compared against each
    /// entry's lower-cased Name.
    /// </summary>
    static readonly string[] keep = { "license.key", "config.json" };

    /// <summary>Unpacks the program.</summary>
    public static void Install(string dir, bool shortcuts, Action<string, int> progress)
    {
        progress("Closing MultiScreen if it is running…", 5);
        // Running copies are killed and given up to 3 seconds each to exit, so their files are no
        // longer locked when extraction overwrites them.
        foreach (string n in new[] { "MultiScreen", "MultiScreenServer" })
            foreach (var p in Process.GetProcessesByName(n))
            {
                // Only close the copy that lives in THIS folder.
                try { if (p.MainModule.FileName.StartsWith(dir, StringComparison.OrdinalIgnoreCase)) { p.Kill(); p.WaitForExit(3000); } } catch { /* if already shutting down or access denied — just carry on */ }
            }

        Directory.CreateDirectory(dir);
        // The payload is the embedded resource "app.zip"; the archive is read straight from the
        // resource stream and disposed when extraction ends.
        using (Stream payload = Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip"))
        using (var zip = new ZipArchive(payload, ZipArchiveMode.Read))
        {
            // Counts every entry, including skipped ones, so the percentage reaches 80 on the last
            // entry whatever is skipped.
            int n = 0;
            foreach (ZipArchiveEntry e in zip.Entries)
            {
                n++;
                // GetFullPath resolves ".." segments, so an entry such as "..\other\f.txt" under
                // C:\A becomes C:\other\f.txt, fails the prefix test and is skipped.
                string target = Path.GetFullPath(Path.Combine(dir, e.FullName));
                if (!target.StartsWith(Path.GetFullPath(dir), StringComparison.OrdinalIgnoreCase))
                    continue;
                // An entry with an empty Name is a directory entry (its FullName ends in a slash);
                // only the folder is created.
                if (e.Name.Length == 0) { Directory.CreateDirectory(target); continue; }
                // The keep list is matched on the file name only, lower-cased, so a license.key or
                // config.json in any subfolder is also left alone when it already exists. On a
                // first install the bundled copy is written.
                if (Array.IndexOf(keep, e.Name.ToLowerInvariant()) >= 0 && File.Exists(target))
                    continue;                       // license and settings are not overwritten
                // Copying is given the 10–80 band: with 50 entries, the 5th reports 10 + 70*5/50 =
                // 17. Multiplying before dividing keeps the integer result from dropping to zero.
                progress("Copying " + e.FullName, 10 + 70 * n / zip.Entries.Count);
                // Entries can name files in subfolders that have no directory entry of their own,
                // so the parent folder is created first.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // Only IOException is retried, for files still locked: attempts 0 to 10 sleep 500
                // ms each and the 12th failure is rethrown, about 5.5 seconds in total. Other
                // exceptions end Install at once.
                for (int tries = 0; ; tries++)
                { try { e.ExtractToFile(target, true); break; } catch (IOException) { if (tries > 10) throw; System.Threading.Thread.Sleep(500); } }
            }
        }
        // Empty media folders are created next to the program whether or not the archive contains
        // them.
        Directory.CreateDirectory(Path.Combine(dir, "videos"));
        Directory.CreateDirectory(Path.Combine(dir, "photos"));

        // Remove the old scripts and folders in case the same folder is re-used.
        foreach (var x in new[] { "Start MultiScreen.bat", "install.ps1", "Installer MultiScreen.bat",
                                  "server.py", "license.py",
                                  "Open Screens Fullscreen.bat", "Close Screens.bat", "Uninstall MultiScreen.bat" })
        { try { File.Delete(Path.Combine(dir, x)); } catch { /* file is in use or already deleted — no matter */ } }
        // Recursive delete of the whole folder; a missing folder throws and is ignored.
        try { Directory.Delete(Path.Combine(dir, "__pycache__"), true); } catch { /* may not exist */ }

        // Every shortcut, the registry icon and the startup link point at this path.
        string exe = Path.Combine(dir, "MultiScreen.exe");

        // The desktop and Start-menu links are only made when shortcuts are requested; the
        // uninstall registry entry and the startup link are written either way.
        if (shortcuts)
        {
            progress("Creating the desktop icon…", 85);
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            // Per-user Start menu Programs folder, with a MultiScreen subfolder created below.
            string startMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "MultiScreen");
            Directory.CreateDirectory(startMenu);
            // A desktop link with another name is removed so only MultiScreen.lnk remains.
            try { File.Delete(Path.Combine(desktop, "MultiScreen - Open Screens.lnk")); } catch { /* nothing to remove */ }
            Link(Path.Combine(desktop, "MultiScreen.lnk"), exe, "", dir, "Start MultiScreen");
            Link(Path.Combine(startMenu, "MultiScreen.lnk"), exe, "", dir, "Start MultiScreen");
            // The uninstall link runs uninstall.ps1 from the install folder through PowerShell and
            // borrows its icon from MultiScreen.exe instead of powershell.exe.
            Link(Path.Combine(startMenu, "Uninstall MultiScreen.lnk"), "powershell.exe",
                 "-NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(dir, "uninstall.ps1") + "\"",
                 dir, "Remove MultiScreen", exe + ",0");
            foreach (var x in new[] { "Open Screens Fullscreen.lnk", "Close Screens.lnk" })
            { try { File.Delete(Path.Combine(startMenu, x)); } catch { /* not there — fine */ } }
        }

        progress("Registering in Windows “Apps”…", 92);
        // CreateSubKey opens the key if it already exists, so reinstalling overwrites the same
        // values. Keys under HKEY_CURRENT_USER are written per user.
        using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MultiScreen"))
        {
            key.SetValue("DisplayName", "MultiScreen");
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "MultiScreen");
            key.SetValue("DisplayIcon", exe + ",0");
            key.SetValue("InstallLocation", dir);
            key.SetValue("UninstallString", "powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"" + Path.Combine(dir, "uninstall.ps1") + "\"");
            // NoModify and NoRepair set to 1 leave only the remove action for this entry in the
            // Apps list.
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        // The startup link is only refreshed, never created here: if one already exists, it is
        // rewritten to start the exe with "--startup".
        string startup = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "MultiScreen Server.lnk");
        if (File.Exists(startup))
            Link(startup, exe, "--startup", dir, "Start MultiScreen");
        progress("Done", 100);
    }

    /// <summary>
    /// Creates or overwrites a .lnk file through the WScript.Shell COM object, using late binding
    /// via reflection. Without an icon argument the first icon in the target (",0") is used.
    /// </summary>
    static void Link(string lnk, string target, string args, string workDir, string desc, string icon = null)
    {
        Type sh = Type.GetTypeFromProgID("WScript.Shell");
        object shell = Activator.CreateInstance(sh);
        object s = sh.InvokeMember("CreateShortcut", BindingFlags.InvokeMethod, null, shell, new object[] { lnk });
        Type st = s.GetType();
        st.InvokeMember("TargetPath", BindingFlags.SetProperty, null, s, new object[] { target });
        st.InvokeMember("Arguments", BindingFlags.SetProperty, null, s, new object[] { args });
        st.InvokeMember("WorkingDirectory", BindingFlags.SetProperty, null, s, new object[] { workDir });
        st.InvokeMember("Description", BindingFlags.SetProperty, null, s, new object[] { desc });
        st.InvokeMember("IconLocation", BindingFlags.SetProperty, null, s, new object[] { icon ?? target + ",0" });
        st.InvokeMember("Save", BindingFlags.InvokeMethod, null, s, null);
    }

    // ------------------------------------------------------------------

    [STAThread]
    static int Main(string[] args)
    {
        // Default target folder, used unless a /D= switch replaces it.
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                  @"Programs\MultiScreen");
        bool silent = false, shortcuts = true, run = true;
        foreach (string a in args)
        {
            // Switches are matched without regard to case and unknown ones are ignored. A later
            // /D= replaces an earlier one.
            string A = a.ToUpperInvariant();
            if (A == "/S") silent = true;
            else if (A == "/NOSHORTCUTS") shortcuts = false;
            else if (A == "/NORUN") run = false;
            else if (A.StartsWith("/D=")) dir = Path.GetFullPath(a.Substring(3).Trim('"'));
        }

        if (silent)
        {
            // Progress lines look like "17% Copying bin/app.dll"; any failure prints ERROR and the
            // process exits with code 1.
            try { Install(dir, shortcuts, (m, p) => Console.WriteLine(p + "% " + m)); }
            catch (Exception e) { Console.WriteLine("ERROR " + e.Message); return 1; }
            if (run) Process.Start(Path.Combine(dir, "MultiScreen.exe"));
            return 0;
        }

        // The window path always returns 0; install errors are shown in the form instead.
        Application.EnableVisualStyles();
        Application.Run(new SetupForm(dir));
        return 0;
    }
}

/// <summary>
/// A single dialog that collects the folder and the shortcut choice, runs Install, and then turns
/// its button into a launcher.
/// </summary>
class SetupForm : Form
{
    readonly TextBox folder = new TextBox();
    readonly CheckBox desk = new CheckBox();
    readonly Button go = new Button();
    readonly ProgressBar bar = new ProgressBar();
    readonly Label status = new Label();
    /// <summary>
    /// Set only after a successful install; it changes what the main button does.
    /// </summary>
    bool done;

    public SetupForm(string dir)
    {
        Text = "MultiScreen Setup";
        // Reuses the setup executable's own icon for the window.
        Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new System.Drawing.Size(560, 330);
        BackColor = System.Drawing.Color.FromArgb(24, 27, 33);
        ForeColor = System.Drawing.Color.FromArgb(232, 232, 234);
        Font = new System.Drawing.Font("Segoe UI", 10f);

        var logo = new PictureBox();
        Stream png = Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png");
        // The logo is optional; if the resource is missing the picture box stays empty.
        if (png != null) logo.Image = System.Drawing.Image.FromStream(png);
        logo.SizeMode = PictureBoxSizeMode.Zoom;
        logo.SetBounds(24, 24, 96, 96);
        Controls.Add(logo);

        var title = new Label { Text = "MultiScreen", Font = new System.Drawing.Font("Segoe UI", 22f, System.Drawing.FontStyle.Bold) };
        title.SetBounds(136, 30, 400, 44);
        Controls.Add(title);
        var sub = new Label { Text = "One film on many screens – video walls and projection rooms.\nVersion " + Installer.Version, ForeColor = System.Drawing.Color.FromArgb(154, 160, 166) };
        sub.SetBounds(138, 76, 400, 44);
        Controls.Add(sub);

        var lf = new Label { Text = "Install folder", ForeColor = System.Drawing.Color.FromArgb(154, 160, 166) };
        lf.SetBounds(24, 140, 300, 20);
        Controls.Add(lf);
        folder.Text = dir;
        folder.SetBounds(24, 162, 420, 26);
        folder.BackColor = System.Drawing.Color.FromArgb(34, 37, 44);
        folder.ForeColor = ForeColor;
        folder.BorderStyle = BorderStyle.FixedSingle;
        Controls.Add(folder);
        var browse = new Button { Text = "Browse…" };
        browse.SetBounds(452, 160, 84, 28);
        browse.FlatStyle = FlatStyle.Flat;
        browse.Click += (s, e) =>
        {
            using (var dlg = new FolderBrowserDialog())
            {
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    folder.Text = Path.Combine(dlg.SelectedPath, "MultiScreen");
            }
        };
        Controls.Add(browse);

        desk.Text = "Put the MultiScreen icon on the desktop and in the Start menu";
        desk.Checked = true;
        desk.SetBounds(24, 200, 512, 26);
        Controls.Add(desk);

        bar.SetBounds(24, 240, 512, 8);
        bar.Visible = false;
        Controls.Add(bar);
        status.SetBounds(24, 252, 512, 22);
        status.ForeColor = System.Drawing.Color.FromArgb(154, 160, 166);
        Controls.Add(status);

        go.Text = "Install";
        go.SetBounds(396, 282, 140, 36);
        go.FlatStyle = FlatStyle.Flat;
        go.BackColor = System.Drawing.Color.FromArgb(61, 139, 253);
        go.ForeColor = System.Drawing.Color.White;
        go.FlatAppearance.BorderSize = 0;
        go.Click += (s, e) => Go();
        Controls.Add(go);
        AcceptButton = go;
    }

    void Go()
    {
        if (done)                                  // the button was "Start MultiScreen"
        {
            Process.Start(Path.Combine(folder.Text, "MultiScreen.exe"));
            Close();
            return;
        }
        // The inputs are locked while installing, and their values are read here on the UI thread
        // before the worker starts.
        go.Enabled = false; folder.Enabled = false; desk.Enabled = false; bar.Visible = true;
        string dir = folder.Text.Trim();
        bool sc = desk.Checked;
        // A background thread keeps the window responsive and does not keep the process alive if
        // the window is closed mid-install.
        new System.Threading.Thread(() =>
        {
            try
            {
                // Each progress report is passed to the UI thread with BeginInvoke. Math.Min keeps
                // the value within the bar's default maximum of 100.
                Installer.Install(dir, sc, (msg, p) => BeginInvoke(new MethodInvoker(() =>
                {
                    status.Text = msg; bar.Value = Math.Min(100, p);
                })));
                BeginInvoke(new MethodInvoker(() =>
                {
                    done = true;
                    status.Text = "MultiScreen is installed." + (sc ? " Its icon is on your desktop." : "");
                    status.ForeColor = System.Drawing.Color.FromArgb(62, 207, 142);
                    go.Text = "Start MultiScreen ▶";
                    go.Enabled = true;
                }));
            }
            catch (Exception e)
            {
                // On failure the inputs are unlocked and done stays false, so pressing the button
                // runs the install again.
                BeginInvoke(new MethodInvoker(() =>
                {
                    status.Text = "Error: " + e.Message;
                    status.ForeColor = System.Drawing.Color.FromArgb(255, 107, 107);
                    go.Enabled = true; folder.Enabled = true; desk.Enabled = true;
                }));
            }
        }) { IsBackground = true }.Start();
    }
}
