namespace GalreLix.Vpn.Windows;

/// <summary>
/// The shape of a capability token (renewal or revocation): 32 random bytes in unpadded base64url,
/// so exactly 43 URL-safe characters. Anything else is not sent to the server.
/// </summary>
internal static class AnonymousCapability
{
    public static bool IsValid(string? token) =>
        token is { Length: 43 }
        && token.All(c => c is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9' or '-' or '_');
}
