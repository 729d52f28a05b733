using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;

// Starts the MultiScreen server and the tray helper, and talks to the server over HTTP.
internal static class App
{
    public const int Port = 8080;
    public static Process Server;

    [STAThread]
    static void Main(string[] args)
    {
        Server = Process.Start(new ProcessStartInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MultiScreenServer.exe"))
                               { UseShellExecute = false, CreateNoWindow = true });
        // The login link passes --startup, so MultiScreen starts in the tray without opening a page.
        if (Array.IndexOf(args, "--startup") < 0) Open("");
        Application.EnableVisualStyles();
        Application.Run(new Tray());
    }

    /// <summary>Opens a page of the server in the default browser; "" is the main page.</summary>
    public static void Open(string page)
    {
        Process.Start("http://localhost:" + Port + "/" + page);
    }

    /// <summary>Opens or closes the fullscreen screen windows of this PC.</summary>
    public static void Screens(string action)
    {
        Get("api/screens/" + action, 2000);
    }

    /// <summary>The body of the server's reply, or null when it does not answer within the timeout (ms).</summary>
    public static string Get(string path, int timeout)
    {
        try
        {
            var req = WebRequest.Create("http://localhost:" + Port + "/" + path);
            req.Timeout = timeout;
            using (var res = req.GetResponse())
            using (var r = new StreamReader(res.GetResponseStream()))
                return r.ReadToEnd();
        }
        catch { return null; }
    }
}
