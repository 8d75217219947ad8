using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace GalreLix.Vpn.Windows;

/// <summary>
/// Gets an anonymous Premium grant: the signed-in browser visits the website, which redirects to a
/// listener on this machine with the grant. No customer identity reaches this program.
/// </summary>
internal static class LoopbackAuthorization
{
    public static async Task<string> ReceiveGrantAsync(Uri websiteBase, CancellationToken cancellationToken)
    {
        // Port 0 lets the system pick a free port for the listener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var callback = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        // The random state ties the answer to this request, so no other page can hand in a grant.
        var state = Guid.NewGuid().ToString("N");
        using var listener = new HttpListener();
        listener.Prefixes.Add(callback);
        listener.Start();
        // Stopping the listener ends the pending wait below.
        using var registration = cancellationToken.Register(listener.Stop);
        var url = new Uri(websiteBase, $"/vpn/authorize?redirect_uri={Uri.EscapeDataString(callback)}&state={state}");
        // explorer.exe opens the URL in the default browser.
        Process.Start("explorer.exe", "\"" + url.AbsoluteUri + "\"")?.Dispose();
        HttpListenerContext context;
        try
        {
            context = await listener.GetContextAsync();
        }
        catch when (cancellationToken.IsCancellationRequested)
        {
            throw new OperationCanceledException(cancellationToken);
        }
        var query = context.Request.QueryString;
        var grant = query["state"] == state ? query["grant"] : null;
        var page = Encoding.UTF8.GetBytes(grant is null
            ? "<p>GalreLix VPN fick ingen anonym Premium-auktorisering.</p>"
            : "<p>GalreLix VPN är auktoriserad. Du kan stänga den här fliken.</p>");
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.ContentLength64 = page.Length;
        context.Response.OutputStream.Write(page, 0, page.Length);
        context.Response.Close();
        return grant ?? throw new UnauthorizedAccessException(
            $"No grant for this request ({query["error"] ?? "state mismatch"})");
    }
}
