/*
 * Keeps the program as a notification-area icon whose menu and double-click pass requests to App
 * to open the interface, open or close fullscreen screens, or start the setup wizard. ShowAddress
 * asks the local service for its info and lists a screen URL for each address it finds. Quit hides
 * the icon, stops the server process if it is still running, and ends the message loop this
 * context holds open.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Text.RegularExpressions;

// Tiny tray helper for MultiScreen — lives in the notification area.
internal class Tray : ApplicationContext
{
    private readonly NotifyIcon icon = new NotifyIcon();

    public Tray()
    {
        icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        icon.Text = "MultiScreen (running)";

        var menu = new ContextMenuStrip();
        var open = menu.Items.Add("Open MultiScreen", null, delegate { App.Open(""); });
        open.Font = new Font(open.Font, FontStyle.Bold);
        menu.Items.Add("Open screens fullscreen (this PC)", null, delegate { App.Screens("open"); });
        menu.Items.Add("Close fullscreen screens", null, delegate { App.Screens("close"); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Network address for other PCs…", null, delegate { ShowAddress(); });
        menu.Items.Add("Setup wizard", null, delegate { App.Open("setup"); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit MultiScreen", null, delegate { Quit(); });

        icon.ContextMenuStrip = menu;
        icon.DoubleClick += delegate { App.Open(""); };
        icon.Visible = true;
        icon.ShowBalloonTip(3000, "MultiScreen is running", "Right-click this icon for the menu.", ToolTipIcon.Info);
    }

    private void ShowAddress()
    {
        // A null reply becomes empty text, which gives zero matches and so the not-answering
        // message.
        var info = App.Get("api/info", 2000) ?? "";
        var ips = Regex.Matches(info, "\"(\\d+\\.\\d+\\.\\d+\\.\\d+)\"");
        var text = "";
        foreach (Match m in ips) text += "   http://" + m.Groups[1].Value + ":" + App.Port + "/screen\n";
        MessageBox.Show(text.Length > 0
            ? "On each other PC / TV, open:\n\n" + text + "\nor in the setup wizard of that PC choose “Screen only” and enter the address of this PC."
            : "MultiScreen is not answering. Quit it and start it again.", "MultiScreen – network address");
    }

    private void Quit()
    {
        icon.Visible = false;
        // Any error from the check or Kill is swallowed so that shutdown still reaches ExitThread.
        try { if (App.Server != null && !App.Server.HasExited) App.Server.Kill(); } catch {}
        ExitThread();
    }
}
