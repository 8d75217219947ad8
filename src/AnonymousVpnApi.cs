/*
 * Talks to a VPN service over HTTP. One call exchanges a grant for a CSRF token and then requests
 * a lease for a public key, another renews a lease with its renewal token, and a third revokes
 * one. A single client keeps a cookie container, so cookies set by the grant response go out with
 * the lease request on the same instance. Non-success status codes throw, and empty JSON bodies
 * raise InvalidOperationException.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Serialization;

namespace GalreLix.Vpn.Windows;

internal sealed class AnonymousVpnApi : IDisposable
{
    private readonly HttpClient client;

    public AnonymousVpnApi(Uri baseUrl)
    {
        var cookies = new CookieContainer();
        // Redirects are not followed, so a 3xx reply reaches EnsureSuccessStatusCode and throws.
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = false,
            CookieContainer = cookies,
            UseCookies = true
        };
        // Each request is cut off after 10 seconds, even if the caller's token never cancels.
        client = new HttpClient(handler) { BaseAddress = baseUrl, Timeout = TimeSpan.FromSeconds(10) };
    }

    public async Task<VpnLease> AuthorizeAndRequestLeaseAsync(
        string grant,
        string publicKey,
        CancellationToken cancellationToken = default)
    {
        using var authorizationResponse = await client.PostAsJsonAsync(
            "/api/auth/grant",
            new { grant },
            cancellationToken);
        authorizationResponse.EnsureSuccessStatusCode();
        var authorization = await authorizationResponse.Content.ReadFromJsonAsync<AuthorizationResponse>(
                cancellationToken)
            ?? throw new InvalidOperationException("VPN authorization response was empty");

        using var leaseRequest = new HttpRequestMessage(HttpMethod.Post, "/api/vpn/lease")
        {
            Content = JsonContent.Create(new { publicKey })
        };
        // The token from the grant response is sent as this header, together with any cookies the
        // grant step stored in the shared container.
        leaseRequest.Headers.Add("x-csrf-token", authorization.CsrfToken);
        using var response = await client.SendAsync(leaseRequest, cancellationToken);
        response.EnsureSuccessStatusCode();
        var lease = await response.Content.ReadFromJsonAsync<LeaseResponse>(cancellationToken)
            ?? throw new InvalidOperationException("VPN lease response was empty");
        return lease.Lease;
    }

    public async Task RevokeLeaseAsync(string revocationToken, CancellationToken cancellationToken = default)
    {
        // An invalid revocation token makes this call return without contacting the server, while
        // RenewLeaseAsync throws for an invalid renewal token.
        if (!AnonymousCapability.IsValid(revocationToken))
        {
            return;
        }
        using var response = await client.PostAsJsonAsync(
            "/api/vpn/lease/revoke",
            new { revocationToken },
            cancellationToken);
        response.EnsureSuccessStatusCode();
    }

    public async Task<VpnLease> RenewLeaseAsync(
        VpnLease current,
        CancellationToken cancellationToken = default)
    {
        if (!AnonymousCapability.IsValid(current.RenewalToken))
        {
            throw new InvalidDataException("The anonymous renewal capability is invalid");
        }
        using var response = await client.PostAsJsonAsync(
            "/api/vpn/lease/renew",
            new { renewalToken = current.RenewalToken },
            cancellationToken);
        response.EnsureSuccessStatusCode();
        var renewal = await response.Content.ReadFromJsonAsync<RenewalResponse>(cancellationToken)
            ?? throw new InvalidOperationException("VPN renewal response was empty");
        // Only the expiry, renewable-until time and renewal token are replaced; every other lease
        // field is copied from current.
        return current with
        {
            ExpiresAtUnixMilliseconds = renewal.Renewal.ExpiresAtUnixMilliseconds,
            RenewableUntilUnixMilliseconds = renewal.Renewal.RenewableUntilUnixMilliseconds,
            RenewalToken = renewal.Renewal.RenewalToken
        };
    }
    /// <summary>
    /// Disposing the client also disposes the handler it was built with, and with it the stored
    /// cookies.
    /// </summary>
    public void Dispose() => client.Dispose();

    private sealed record AuthorizationResponse([property: JsonPropertyName("authorized")] bool Authorized, [property: JsonPropertyName("csrfToken")] string CsrfToken);
    private sealed record LeaseResponse([property: JsonPropertyName("lease")] VpnLease Lease);
    private sealed record RenewalResponse([property: JsonPropertyName("renewal")] Renewal Renewal);
    /// <summary>
    /// Both times are Unix milliseconds, read from the JSON names expiresAt and renewableUntil.
    /// </summary>
    private sealed record Renewal(
        [property: JsonPropertyName("expiresAt")] long ExpiresAtUnixMilliseconds,
        [property: JsonPropertyName("renewableUntil")] long RenewableUntilUnixMilliseconds,
        [property: JsonPropertyName("renewalToken")] string RenewalToken);
}
