// Stand-in for the real MultiScreen server, which plays one film across the screens of several PCs
// and is not part of this code. It answers only what MultiScreen.exe asks of it, on port 8080.
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

static class MultiScreenServer
{
    static void Main()
    {
        var screens = "closed";
        var http = new HttpListener();
        http.Prefixes.Add("http://*:8080/");
        http.Start();
        while (true)
        {
            var c = http.GetContext();
            var path = c.Request.Url.AbsolutePath.Trim('/');
            string body, type = "application/json";
            if (path == "api/info")
            {
                var ips = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                    .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => "\"" + a.Address + "\"");
                body = "{\"addresses\":[" + string.Join(",", ips) + "],\"screens\":\"" + screens + "\"}";
            }
            else if (path == "api/screens/open" || path == "api/screens/close")
                body = "{\"screens\":\"" + (screens = path == "api/screens/open" ? "open" : "closed") + "\"}";
            else
            {
                body = "<!DOCTYPE html><title>MultiScreen</title><h1>MultiScreen – " + (path == "" ? "main" : path) + " page</h1>";
                type = "text/html; charset=utf-8";
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            c.Response.ContentType = type;
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
    }
}
