/*
 * Installs a newer Windows build from the website in four steps, stopping at the first one that
 * fails: it fetches a JSON manifest, compares the manifest's version with this assembly's version,
 * downloads the installer only from the website's own scheme, host and port, and checks the
 * installer's SHA-256. Only then does it write the installer to the temp folder and open it. It
 * returns false when no update is needed, returns true once the installer is opened, and throws in
 * every other case.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace GalreLix.Vpn.Windows;

/// <summary>
/// Installs an update only when it is newer than this build, comes from the website itself and has
/// the SHA-256 that the website's manifest names.
/// </summary>
internal static class SecureUpdater
{
    public static async Task<bool> CheckAndInstallAsync(CancellationToken cancellationToken)
    {
        var websiteBase = new Uri(Environment.GetEnvironmentVariable("GALRELIX_WEBSITE_URL")
            ?? "https://portal.example");
        using var client = new HttpClient { BaseAddress = websiteBase };
        var manifest = await client.GetFromJsonAsync<Manifest>("/api/updates/windows", cancellationToken)
            ?? throw new InvalidDataException("The update manifest was empty");
        // Versions with fewer parts compare lower, so a manifest "1.0.0" (revision -1) counts as
        // not newer than a build 1.0.0.0.
        if (new Version(manifest.Version) <= typeof(SecureUpdater).Assembly.GetName().Version) return false;
        var installerUrl = new Uri(websiteBase, manifest.InstallerUrl);
        // SchemeAndServer includes the port, so a relative installer path passes, and an absolute
        // URL to another host, scheme or port is refused before any download.
        if (Uri.Compare(installerUrl, websiteBase, UriComponents.SchemeAndServer, UriFormat.UriEscaped,
                StringComparison.OrdinalIgnoreCase) != 0)
            throw new InvalidDataException("The installer is not served by the website");
        using var response = await client.GetAsync(installerUrl, cancellationToken);
        response.EnsureSuccessStatusCode();
        var installer = await response.Content.ReadAsByteArrayAsync();
        using var sha256 = SHA256.Create();
        // BitConverter gives "AB-CD-…" in uppercase. Removing the dashes leaves 64 hex digits, and
        // the case-insensitive compare also accepts a lowercase manifest hash.
        if (!string.Equals(BitConverter.ToString(sha256.ComputeHash(installer)).Replace("-", ""), manifest.Sha256,
                StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The installer does not match the manifest's SHA-256");
        // The version in the name keeps installers for different versions apart.
        var path = Path.Combine(Path.GetTempPath(), $"GalreLixVpnSetup-{manifest.Version}.msi");
        File.WriteAllBytes(path, installer);
        Process.Start("explorer.exe", "\"" + path + "\"")?.Dispose();
        return true;
    }

    /// <summary>
    /// The JSON names map the manifest's camelCase fields onto these properties.
    /// </summary>
    private sealed record Manifest(
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("installerUrl")] string InstallerUrl,
        [property: JsonPropertyName("sha256")] string Sha256);
}
