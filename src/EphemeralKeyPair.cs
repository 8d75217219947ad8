using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace GalreLix.Vpn.Windows;

/// <summary>
/// An X25519 (WireGuard) key pair for one connection or rotation. The private key exists only in
/// this byte array, is read only by <see cref="TunnelController"/>, and is cleared on dispose.
/// </summary>
internal sealed class EphemeralKeyPair : IDisposable
{
    private EphemeralKeyPair(byte[] privateKey, string publicKey)
    {
        PrivateKey = privateKey;
        PublicKey = publicKey;
    }

    /// <summary>Base64 of the 32-byte public key, as the lease request sends it.</summary>
    public string PublicKey { get; }

    internal byte[] PrivateKey { get; }

    public static EphemeralKeyPair Generate()
    {
        var privateKey = new X25519PrivateKeyParameters(new SecureRandom());
        return new EphemeralKeyPair(
            privateKey.GetEncoded(),
            Convert.ToBase64String(privateKey.GeneratePublicKey().GetEncoded()));
    }

    public void Dispose() => Array.Clear(PrivateKey, 0, PrivateKey.Length);
}
