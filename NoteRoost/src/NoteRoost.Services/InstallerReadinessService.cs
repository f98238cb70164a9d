using System.Diagnostics;
using System.Security.Cryptography;

namespace NoteRoost.Services;

/// <summary>The one readiness state of a downloaded installer, read by the app and by ClingNote.Updater.</summary>
public enum InstallerReadinessState
{
    Ready,
    StoreManaged,
    InvalidManifest,
    Missing,
    Corrupt,
    VersionMismatch,
    Untrusted
}

public sealed record InstallerReadinessResult(InstallerReadinessState State, string? Path = null);

/// <summary>Reads the product version an installer file declares.</summary>
public interface IInstallerVersionReader
{
    string? ReadProductVersion(string path);
}

public sealed class FileVersionInstallerReader : IInstallerVersionReader
{
    /// <summary>
    /// Trimmed because the ordinal version compare would fail on surrounding whitespace.
    /// </summary>
    public string? ReadProductVersion(string path) => FileVersionInfo.GetVersionInfo(path).ProductVersion?.Trim();
}

/// <summary>
/// Checks that the installer for a manifest lies at <c>&lt;root&gt;/&lt;version&gt;/ClingNote-&lt;version&gt;-setup.exe</c>, has the
/// manifest's size and SHA-256, declares the manifest's version and carries ClingNote's Authenticode signature.
/// Run after download, before the hand-off and again by the updater just before it installs.
/// </summary>
public sealed class InstallerReadinessService(InstallationChannelService channel, IInstallerVersionReader versionReader, IAuthenticodeVerifier verifier, string updateStorageRoot)
{
    private readonly InstallationChannelService _channel = channel;
    private readonly IInstallerVersionReader _versionReader = versionReader;
    private readonly IAuthenticodeVerifier _verifier = verifier;
    /// <summary>
    /// Resolved once, so a relative root is fixed against the current directory at construction.
    /// </summary>
    private readonly string _root = Path.GetFullPath(updateStorageRoot);

    public string InstallerPath(Version version) => Path.Combine(_root, version.ToString(), $"ClingNote-{version}-setup.exe");

    public InstallerReadinessResult Revalidate(SignedUpdateManifest manifest)
    {
        // Store installs stop here and never reach the file checks.
        if (_channel.IsStoreManaged) return new(InstallerReadinessState.StoreManaged);
        if (manifest.Installer is null || !UpdateManifestVerifier.TryFourPartVersion(manifest.Version, out var version))
            return new(InstallerReadinessState.InvalidManifest);
        var path = InstallerPath(version!);
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists) return new(InstallerReadinessState.Missing, path);
            // The size is compared first, so a wrong-sized file is rejected without hashing it.
            if (file.Length != manifest.Installer.SizeBytes || !MatchesSha256(path, manifest.Installer.Sha256))
                return new(InstallerReadinessState.Corrupt, path);
            // Ordinal: the declared product version must match the manifest string exactly.
            if (!string.Equals(_versionReader.ReadProductVersion(path), manifest.Version, StringComparison.Ordinal))
                return new(InstallerReadinessState.VersionMismatch, path);
            // Only a file that passed size, hash and version reaches the signature check.
            return ClingNotePublisherPolicy.IsAccepted(_verifier.Verify(path))
                ? new(InstallerReadinessState.Ready, path)
                : new(InstallerReadinessState.Untrusted, path);
        }
        catch (IOException) { return new(InstallerReadinessState.Missing, path); }
        catch (UnauthorizedAccessException) { return new(InstallerReadinessState.Missing, path); }
    }

    private static bool MatchesSha256(string path, string expected)
    {
        using var stream = File.OpenRead(path);
        return string.Equals(Convert.ToHexString(SHA256.HashData(stream)), expected, StringComparison.OrdinalIgnoreCase);
    }
}
