/*
 * A desktop window that starts, keeps alive and stops a VPN tunnel, and can trigger an update
 * check. Connecting makes an ephemeral key pair and receives a grant through a loopback
 * authorization flow. It trades that grant and the public key for a lease, then starts a
 * TunnelController with them. The keyPair, lease and controller fields describe the live
 * connection, and a background loop renews or replaces the lease before it expires. Disconnecting
 * and closing cancel that loop, stop the tunnel and revoke the lease, and changingState keeps
 * connect and disconnect from overlapping.
 */
namespace GalreLix.Vpn.Windows;

internal sealed class MainForm : Form
{
    private readonly Button connectButton = new() { Text = "Anslut", AutoSize = true };
    private readonly Label statusLabel = new() { Text = "Inte ansluten", AutoSize = true };
    private readonly Button updateButton = new() { Text = "Sök efter uppdatering", AutoSize = true };
    /// <summary>
    /// Cancelled when the form closes; the renewal source is linked to it, so cancelling this also
    /// stops the renewal loop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Created once per connection in ConnectAsync and disposed and cleared in DisconnectAsync.
    /// </summary>
    private CancellationTokenSource? renewalCancellation;
    private TunnelController? controller;
    private EphemeralKeyPair? keyPair;
    private VpnLease? lease;
    /// <summary>
    /// Both ConnectAsync and DisconnectAsync return at once while this is set, so clicks made
    /// during one of their awaits are ignored.
    /// </summary>
    private bool changingState;
    /// <summary>
    /// Set on the first close attempt made while connected, so the second OnFormClosing pass skips
    /// the disconnect and goes straight to cleanup.
    /// </summary>
    private bool closeAfterDisconnect;

    public MainForm()
    {
        Text = "GalreLix VPN";
        Width = 460;
        Height = 240;
        StartPosition = FormStartPosition.CenterScreen;

        var heading = new Label
        {
            Text = "GALRELIX VPN",
            AutoSize = true,
            Font = new Font(Font.FontFamily, 18, FontStyle.Bold)
        };
        var privacy = new Label
        {
            Text = "Ingen kundidentitet skickas till VPN-servern. Nycklar och lease lagras bara i minnet.",
            AutoSize = true,
            MaximumSize = new Size(380, 0)
        };
        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            Padding = new Padding(30)
        };
        layout.Controls.Add(heading);
        layout.Controls.Add(privacy);
        layout.Controls.Add(statusLabel);
        layout.Controls.Add(connectButton);
        layout.Controls.Add(updateButton);
        Controls.Add(layout);

        connectButton.Click += async (_, _) =>
        {
            // A non-null controller is the only sign of being connected, so the one button both
            // connects and disconnects.
            if (controller is null) await ConnectAsync();
            else await DisconnectAsync();
        };
        updateButton.Click += async (_, _) => await CheckForUpdateAsync();
    }

    protected override async void OnFormClosing(FormClosingEventArgs eventArgs)
    {
        if (!closeAfterDisconnect && controller is not null)
        {
            // The close is held back until the tunnel is down; the Close call below then re-enters
            // this method with closeAfterDisconnect set.
            eventArgs.Cancel = true;
            closeAfterDisconnect = true;
            lifetime.Cancel();
            await DisconnectAsync();
            Close();
            return;
        }
        lifetime.Cancel();
        renewalCancellation?.Cancel();
        keyPair?.Dispose();
        lifetime.Dispose();
        renewalCancellation?.Dispose();
        base.OnFormClosing(eventArgs);
    }

    private async Task ConnectAsync()
    {
        if (changingState) return;
        changingState = true;
        connectButton.Enabled = false;
        statusLabel.Text = "Väntar på anonym Premium-auktorisering…";
        // These locals hold objects not yet committed to fields; they are nulled after commit, so
        // the finally block disposes them only when a step failed.
        EphemeralKeyPair? nextKeyPair = null;
        TunnelController? nextController = null;
        try
        {
            nextKeyPair = EphemeralKeyPair.Generate();
            var nextLease = await RequestNewLeaseAsync(nextKeyPair, lifetime.Token);
            statusLabel.Text = "Startar skyddad tunnel…";
            nextController = await TunnelController.StartAsync(nextKeyPair, nextLease, lifetime.Token);
            // Fields are assigned only after the tunnel has started, so a failure leaves the form
            // in its disconnected state.
            keyPair = nextKeyPair;
            lease = nextLease;
            controller = nextController;
            nextKeyPair = null;
            nextController = null;
            connectButton.Text = "Koppla från";
            statusLabel.Text = $"Ansluten – anonym lease till {lease.ExpiresAt.ToLocalTime():HH:mm}";
            // The loop starts only after controller and lease are set, because its condition stops
            // it as soon as either is null.
            renewalCancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            _ = RenewLoopAsync(renewalCancellation.Token);
        }
        catch (OperationCanceledException) { statusLabel.Text = "Anslutningen avbröts."; }
        catch { statusLabel.Text = "Anslutningen kunde inte startas."; }
        finally
        {
            nextKeyPair?.Dispose();
            if (nextController is not null) await nextController.DisposeAsync();
            changingState = false;
            connectButton.Enabled = true;
        }
    }

    private async Task RenewLoopAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested && controller is not null && lease is not null)
        {
            // The loop wakes five minutes before expiry: a lease ending in 60 minutes gives 55
            // minutes, and one ending in 3 minutes gives a negative value clamped to 5 seconds.
            var delay = lease.ExpiresAt - DateTimeOffset.UtcNow - TimeSpan.FromMinutes(5);
            if (delay < TimeSpan.FromSeconds(5)) delay = TimeSpan.FromSeconds(5);
            try
            {
                await Task.Delay(delay, cancellationToken);
                // When 12 minutes or less remain of the renewable window, a plain renewal would
                // not last, so a new key and lease are obtained instead.
                if (lease.RenewableUntil - DateTimeOffset.UtcNow <= TimeSpan.FromMinutes(12))
                    await RotateAnonymousEntitlementAsync(cancellationToken);
                else
                    await RenewAnonymousLeaseAsync(cancellationToken);
            }
            catch (OperationCanceledException) { return; }
            catch
            {
                // lease is read with ?. because DisconnectAsync may have cleared it while the
                // failed call was awaited.
                statusLabel.Text = $"Förnyelse misslyckades – nätet stängs vid {lease?.ExpiresAt.ToLocalTime():HH:mm}";
                await Task.Delay(TimeSpan.FromSeconds(30), cancellationToken);
            }
        }
    }

    private async Task RenewAnonymousLeaseAsync(CancellationToken cancellationToken)
    {
        // The renewed lease is kept before the tunnel takes it, because the server has already
        // retired the old renewal token.
        var currentLease = lease ?? throw new InvalidOperationException("No active lease");
        using var api = new AnonymousVpnApi(VpnBaseUrl());
        var renewed = await api.RenewLeaseAsync(currentLease, cancellationToken);
        lease = renewed;
        await (controller ?? throw new InvalidOperationException("No active tunnel"))
            .ReplaceAsync(keyPair ?? throw new InvalidOperationException("No active key"), renewed, cancellationToken);
        statusLabel.Text = $"Ansluten – anonym lease förnyad till {renewed.ExpiresAt.ToLocalTime():HH:mm}";
    }

    private async Task RotateAnonymousEntitlementAsync(CancellationToken cancellationToken)
    {
        statusLabel.Text = "Premium behöver bekräftas igen för en ny anonym period…";
        // The tunnel switches to the new key and lease before any field changes; if the request or
        // the switch fails, the old key and lease stay in use and the finally block disposes the
        // new key.
        var nextKeyPair = EphemeralKeyPair.Generate();
        try
        {
            var nextLease = await RequestNewLeaseAsync(nextKeyPair, cancellationToken);
            await (controller ?? throw new InvalidOperationException("No active tunnel"))
                .ReplaceAsync(nextKeyPair, nextLease, cancellationToken);
            var previousLease = lease;
            var previousKeyPair = keyPair;
            keyPair = nextKeyPair;
            nextKeyPair = null;
            lease = nextLease;
            // The old key is disposed only after the tunnel no longer uses it.
            previousKeyPair?.Dispose();
            if (previousLease is not null)
            {
                using var api = new AnonymousVpnApi(VpnBaseUrl());
                // Revocation runs after the new lease is committed, so a failure here reaches the
                // loop's catch while the tunnel already runs on the new lease.
                await api.RevokeLeaseAsync(previousLease.RevocationToken, cancellationToken);
            }
            statusLabel.Text = $"Ansluten – ny anonym period till {nextLease.ExpiresAt.ToLocalTime():HH:mm}";
        }
        finally
        {
            nextKeyPair?.Dispose();
        }
    }

    private async Task DisconnectAsync()
    {
        if (changingState) return;
        changingState = true;
        connectButton.Enabled = false;
        // Cancelling first stops the renewal loop from replacing the lease while the tunnel is
        // being torn down.
        renewalCancellation?.Cancel();
        var activeController = controller;
        var activeLease = lease;
        // The fields are cleared before any await, so the renewal loop's condition and the connect
        // button both see the disconnected state at once.
        controller = null;
        lease = null;
        try
        {
            // Revocation is started before the tunnel is disposed, so both run at the same time.
            var revokeTask = RevokeWithoutIdentityAsync(activeLease);
            if (activeController is not null) await activeController.DisposeAsync();
            await revokeTask;
            statusLabel.Text = "Inte ansluten";
        }
        catch { statusLabel.Text = "Frånkopplad lokalt; server-leasen upphör automatiskt inom 15 minuter."; }
        finally
        {
            keyPair?.Dispose();
            keyPair = null;
            renewalCancellation?.Dispose();
            renewalCancellation = null;
            connectButton.Text = "Anslut";
            connectButton.Enabled = true;
            changingState = false;
        }
    }

    private static async Task RevokeWithoutIdentityAsync(VpnLease? activeLease)
    {
        if (activeLease is null) return;
        using var api = new AnonymousVpnApi(VpnBaseUrl());
        // The default token is used because the close path has already cancelled lifetime, and
        // that must not stop the revocation.
        await api.RevokeLeaseAsync(activeLease.RevocationToken, default);
    }

    private static async Task<VpnLease> RequestNewLeaseAsync(EphemeralKeyPair key, CancellationToken cancellationToken)
    {
        // The environment variable overrides the built-in website address.
        var websiteBase = new Uri(Environment.GetEnvironmentVariable("GALRELIX_WEBSITE_URL")
            ?? "https://portal.example");
        // Waits until the grant arrives through the loopback flow, or until the token is
        // cancelled.
        var grant = await LoopbackAuthorization.ReceiveGrantAsync(websiteBase, cancellationToken);
        using var api = new AnonymousVpnApi(VpnBaseUrl());
        return await api.AuthorizeAndRequestLeaseAsync(grant, key.PublicKey, cancellationToken);
    }

    private static Uri VpnBaseUrl()
    {
        // The environment variable overrides the built-in VPN service address.
        return new Uri(Environment.GetEnvironmentVariable("GALRELIX_VPN_URL")
            ?? "https://vpn.portal.example");
    }

    private async Task CheckForUpdateAsync()
    {
        updateButton.Enabled = false;
        try
        {
            // This uses the lifetime token, so closing the form cancels a running update check.
            var installed = await SecureUpdater.CheckAndInstallAsync(lifetime.Token);
            statusLabel.Text = installed
                ? "Verifierad uppdatering startad."
                : "Du har den senaste versionen.";
        }
        catch { statusLabel.Text = "Ingen betrodd uppdatering kunde installeras."; }
        finally { updateButton.Enabled = true; }
    }
}
