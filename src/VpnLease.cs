using System.Text.Json.Serialization;

namespace GalreLix.Vpn.Windows;

/// <summary>
/// An anonymous lease, bound by the server to the public key it was requested for. Times are Unix
/// milliseconds as the server sends them; the lease lives only in memory.
/// </summary>
internal sealed record VpnLease(
    [property: JsonPropertyName("endpoint")] string Endpoint,
    [property: JsonPropertyName("serverPublicKey")] string ServerPublicKey,
    [property: JsonPropertyName("expiresAt")] long ExpiresAtUnixMilliseconds,
    [property: JsonPropertyName("renewableUntil")] long RenewableUntilUnixMilliseconds,
    [property: JsonPropertyName("renewalToken")] string RenewalToken,
    [property: JsonPropertyName("revocationToken")] string? RevocationToken)
{
    // Ignored by the serializer, whose names would otherwise collide with the JSON names above.
    [JsonIgnore]
    public DateTimeOffset ExpiresAt => DateTimeOffset.FromUnixTimeMilliseconds(ExpiresAtUnixMilliseconds);

    [JsonIgnore]
    public DateTimeOffset RenewableUntil => DateTimeOffset.FromUnixTimeMilliseconds(RenewableUntilUnixMilliseconds);
}
