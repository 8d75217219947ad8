using System.Diagnostics;

namespace GalreLix.Vpn.Windows;

/// <summary>
/// Runs the tunnel through the service that owns the WireGuard adapter. Keys and peer go to it over
/// standard input in WireGuard's text configuration protocol, so the private key never touches the
/// disk; closing that input takes the tunnel down.
/// </summary>
internal sealed class TunnelController
{
    private readonly Process process;

    private TunnelController(Process process) => this.process = process;

    public static async Task<TunnelController> StartAsync(
        EphemeralKeyPair keyPair,
        VpnLease lease,
        CancellationToken cancellationToken)
    {
        var process = Process.Start(new ProcessStartInfo("wireguard-tunnel.exe", "galrelix")
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true
        }) ?? throw new InvalidOperationException("The tunnel service did not start");
        var controller = new TunnelController(process);
        try
        {
            await controller.ReplaceAsync(keyPair, lease, cancellationToken);
            return controller;
        }
        catch
        {
            // A tunnel that never took its configuration must not stay up.
            if (!process.HasExited) process.Kill();
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Sends one set operation with the key and the lease's peer, replacing any earlier peer, and
    /// throws unless the service answers errno=0.
    /// </summary>
    public async Task ReplaceAsync(EphemeralKeyPair keyPair, VpnLease lease, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // The protocol's lines end in a bare line feed on every platform.
        await process.StandardInput.WriteAsync(
            $"set=1\nprivate_key={Hex(keyPair.PrivateKey)}\nreplace_peers=true\n" +
            $"public_key={Hex(Convert.FromBase64String(lease.ServerPublicKey))}\nendpoint={lease.Endpoint}\n" +
            "replace_allowed_ips=true\nallowed_ip=0.0.0.0/0\nallowed_ip=::/0\n\n");
        await process.StandardInput.FlushAsync();
        var answer = await process.StandardOutput.ReadLineAsync();
        await process.StandardOutput.ReadLineAsync();
        if (answer != "errno=0")
            throw new InvalidOperationException($"The tunnel refused its configuration ({answer ?? "no answer"})");
    }

    public async ValueTask DisposeAsync()
    {
        process.StandardInput.Close();
        await Task.Run(process.WaitForExit);
        process.Dispose();
    }

    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
}
