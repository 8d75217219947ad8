/*
 * Drives MainForm through its buttons and status labels on one shared STA thread, as a user would.
 * Each test starts its own portal process from portal.py, and the stubs folder goes first on PATH
 * so that wireguard-tunnel.exe and explorer.exe resolve there. Outside processes record events in
 * a temp log file named by STUBS_LOG, and the assertions read that log. Some tests configure the
 * portal through NAME=value settings, and two call the API and tunnel classes directly.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

namespace GalreLix.Vpn.Windows.Tests;

/// <summary>
/// The jobs, driven through the main window as a user does, each test with its own stand-in portal
/// and the stand-in shell and tunnel first on PATH.
/// </summary>
public sealed class JobTests : IDisposable
{
    /// <summary>
    /// Resolves four levels up from the test binary folder, and both portal.py and the PATH entry
    /// come from here.
    /// </summary>
    private static readonly string Stubs = Path.GetFullPath(
        Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
    /// <summary>
    /// Static, so a single UI thread serves every test in the run.
    /// </summary>
    private static readonly BlockingCollection<Action> UiThread = StartUiThread();
    /// <summary>
    /// GetTempFileName creates the file empty, so Log reads "" until something writes to it.
    /// </summary>
    private readonly string log = Path.GetTempFileName();
    private Process? portal;
    private string portalUrl = "";

    public JobTests()
    {
        // Environment variables are process-wide, so each test's constructor redirects every child
        // process started afterwards to its own log.
        Environment.SetEnvironmentVariable("STUBS_LOG", log);
        var path = Environment.GetEnvironmentVariable("PATH") ?? "";
        // PATH persists across tests, and the prefix check keeps the stubs entry from being added
        // again for each test.
        if (!path.StartsWith(Stubs)) Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + path);
    }

    /// <summary>
    /// Read again on each access, so every assertion sees the latest lines.
    /// </summary>
    private string Log => File.ReadAllText(log);

    [Fact]
    public void ConnectThenDisconnect() => WithWindow(true, form =>
    {
        Click(form, "Anslut");
        WaitFor(form, "Ansluten – anonym lease till");
        Assert.Contains("tunnel galrelix up peer", Log);
        Assert.Contains("endpoint 127.0.0.1:51820", Log);
        Click(form, "Koppla från");
        WaitFor(form, "Inte ansluten");
        Assert.Contains("tunnel galrelix down", Log);
        Assert.Contains("portal lease revoked", Log);
    });

    [Fact]
    public void ConnectWithoutPremiumIsRefused() => WithWindow(false, form =>
    {
        Click(form, "Anslut");
        WaitFor(form, "Anslutningen kunde inte startas.");
        Assert.Contains("portal grant refused", Log);
        Assert.DoesNotContain("lease issued", Log);
    });

    [Fact]
    public void RenewsBeforeExpiry() => WithWindow(true, form =>
    {
        Click(form, "Anslut");
        WaitFor(form, "anonym lease förnyad till");
        Assert.Contains("portal lease renewed", Log);
        Assert.Contains("tunnel galrelix replaced", Log);
        // A tunnel that fails after the server renewed must not cost the lease its new renewal token.
        ((Process)Field(Field(form, "controller"), "process")).Kill();
        WaitFor(form, "Förnyelse misslyckades");
        // Three renewals are needed: the one seen above, the one whose tunnel step failed after
        // the kill, and the retry with the token that the failed step returned. The wait allows 45
        // seconds instead of the default 30.
        WaitUntil(() => Regex.Matches(Log, "portal lease renewed").Count == 3, "a retry with the new token", 45);
    }, "LEASE_SECONDS=300");

    [Fact]
    public void RotatesNearTheEndOfTheRenewableWindow() => WithWindow(true, form =>
    {
        Click(form, "Anslut");
        WaitFor(form, "ny anonym period till");
        // The last word of the first "portal lease issued" line is that lease's key, and the
        // rotation must revoke exactly that key.
        var firstKey = Log.Split('\n').First(line => line.StartsWith("portal lease issued")).Split(' ').Last();
        Assert.Contains("portal lease revoked " + firstKey, Log);
        Assert.Contains("tunnel galrelix replaced", Log);
    }, "LEASE_SECONDS=300", "RENEWABLE_SECONDS=600");

    [Fact]
    public void ClosingWhileConnectedRevokesTheLease() => WithWindow(true, form =>
    {
        Click(form, "Anslut");
        WaitFor(form, "Ansluten – anonym lease till");
        form.Close();
        WaitUntil(() => form.IsDisposed, "the window to close");
        Assert.Contains("portal lease revoked", Log);
        Assert.Contains("tunnel galrelix down", Log);
    });

    [Fact]
    public void StartsAVerifiedUpdate() => WithWindow(false, form =>
    {
        Click(form, "Sök efter uppdatering");
        WaitFor(form, "Verifierad uppdatering startad.");
        WaitUntil(() => Log.Contains("explorer started"), "the installer to start");
        // The line must name the temp .msi for version 1.1.0, then a number, then 64 lowercase hex
        // digits.
        Assert.Matches(@"explorer started \S+GalreLixVpnSetup-1\.1\.0\.msi \d+ [0-9a-f]{64}", Log);
    });

    [Fact]
    public void ReportsTheLatestVersion() => WithWindow(false, form =>
    {
        Click(form, "Sök efter uppdatering");
        WaitFor(form, "Du har den senaste versionen.");
        // With the manifest at 1.0.0, the updater stops before downloading anything.
        Assert.DoesNotContain("portal download", Log);
    }, "UPDATE_VERSION=1.0.0");

    [Fact]
    public void RefusesATamperedInstaller() => WithWindow(false, form =>
    {
        Click(form, "Sök efter uppdatering");
        WaitFor(form, "Ingen betrodd uppdatering kunde installeras.");
        Assert.Contains("portal download", Log);
        // A hash mismatch throws before the file is written, so explorer is never started.
        Assert.DoesNotContain("explorer started", Log);
    }, "UPDATE_TAMPERED=1");

    [Fact]
    public async Task MalformedCapabilitiesAreNotSent()
    {
        StartPortal(false);
        using var api = new AnonymousVpnApi(new Uri(portalUrl));
        // The stand-in answers an unknown token with 404, so a request sent would throw.
        await api.RevokeLeaseAsync("not-a-capability");
        // 42 'A's plus '=' makes 43 characters, but '=' is outside base64url, so the token fails
        // AnonymousCapability.IsValid.
        var lease = new VpnLease("127.0.0.1:51820", "", 0, 0, new string('A', 42) + "=", null);
        await Assert.ThrowsAsync<InvalidDataException>(() => api.RenewLeaseAsync(lease));
    }

    [Fact]
    public async Task RefusedTunnelConfigurationFailsTheStart()
    {
        using var key = EphemeralKeyPair.Generate();
        // "no port" is an endpoint the tunnel script must refuse. The test then asserts that
        // StartAsync throws and that "up" never appears in the log.
        var lease = new VpnLease("no port", key.PublicKey, 0, 0, "", null);
        await Assert.ThrowsAsync<InvalidOperationException>(() => TunnelController.StartAsync(key, lease, default));
        Assert.DoesNotContain("up", Log);
    }

    public void Dispose()
    {
        if (portal is { HasExited: false }) portal.Kill();
        File.Delete(log);
    }

    private void StartPortal(bool premium, params string[] settings)
    {
        var start = new ProcessStartInfo("python3", Path.Combine(Stubs, "portal.py"))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        // Each "NAME=value" setting becomes a variable of the portal process only. For example,
        // "LEASE_SECONDS=300" sets LEASE_SECONDS to "300". Text after a second '=' is dropped.
        foreach (var setting in settings) start.EnvironmentVariables[setting.Split('=')[0]] = setting.Split('=')[1];
        portal = Process.Start(start)!;
        // The portal's first output line is its port, so this read blocks until the portal is
        // listening.
        portalUrl = "http://127.0.0.1:" + portal.StandardOutput.ReadLine();
        // SecureUpdater reads the website URL on every check, so each test's updates go to its own
        // portal.
        Environment.SetEnvironmentVariable("GALRELIX_WEBSITE_URL", portalUrl);
        Environment.SetEnvironmentVariable("GALRELIX_VPN_URL", portalUrl);
        // Only the test's own call turns Premium on.
        if (premium) new WebClient().UploadString(portalUrl + "/test/premium", "");
    }

    /// <summary>
    /// Mono's WinForms posts every continuation to the thread that first made a synchronization
    /// context, so all windows live on one thread, which pumps their messages while a test waits.
    /// </summary>
    private void WithWindow(bool premium, Action<Form> test, params string[] settings)
    {
        StartPortal(premium, settings);
        // The test body runs on the UI thread while this thread waits. GetResult rethrows the
        // test's own exception, not an AggregateException, so xUnit reports the real failure.
        var done = new TaskCompletionSource<bool>();
        UiThread.Add(() =>
        {
            try
            {
                // The form is created on the UI thread, so its handle and its awaited
                // continuations belong to that thread.
                var form = new MainForm();
                form.Show();
                test(form);
                done.SetResult(true);
            }
            catch (Exception e) { done.SetException(e); }
        });
        done.Task.GetAwaiter().GetResult();
    }

    private static BlockingCollection<Action> StartUiThread()
    {
        var queue = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            // The context is set before any form exists, which makes this the thread that first
            // creates one.
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            // Queued tests run one at a time. The queue is never completed, and the background
            // thread ends with the process.
            foreach (var test in queue.GetConsumingEnumerable()) test();
        }) { IsBackground = true };
        // The apartment state must be set before Start.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return queue;
    }

    /// <summary>
    /// Depth-first, listing each child before its own descendants.
    /// </summary>
    private static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    /// <summary>
    /// A missing field fails with NullReferenceException, not with a null result.
    /// </summary>
    private static object Field(object owner, string name) =>
        owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    /// <summary>
    /// Single throws unless exactly one button has that exact text.
    /// </summary>
    private static void Click(Form form, string text) =>
        All(form).OfType<Button>().Single(button => button.Text == text).PerformClick();

    /// <summary>
    /// Matches a substring of any label anywhere in the form.
    /// </summary>
    private static void WaitFor(Form form, string status) =>
        WaitUntil(() => All(form).OfType<Label>().Any(label => label.Text.Contains(status)), status);

    private static void WaitUntil(Func<bool> done, string what, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for " + what);
            // Continuations are posted to this same thread, so pumping messages here is what lets
            // the form make progress while the test waits.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
