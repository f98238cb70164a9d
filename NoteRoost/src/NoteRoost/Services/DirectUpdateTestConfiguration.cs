/*
 * Builds a test-only update configuration from environment variables that points the updater at a
 * loopback feed, a single test public key and state files inside a disposable profile. Without
 * opt-in, or on a store-managed install, it returns null. Once opted in, every failed safeguard
 * throws InvalidOperationException instead of falling back. The safeguards run in order: data
 * directory, profile marker, feed URL, key path and key contents.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace NoteRoost.Services;

// Test-only activation for loopback update manifests.
internal sealed class DirectUpdateTestConfiguration
{
    public const string OptInEnvironmentVariable = "NOTEROOST_DIRECT_UPDATE_TEST_MODE";
    public const string FeedEnvironmentVariable = "NOTEROOST_DIRECT_UPDATE_TEST_FEED_URL";
    public const string PublicKeyEnvironmentVariable = "NOTEROOST_DIRECT_UPDATE_TEST_PUBLIC_KEY";
    public const string TestKeyId = "local-test-ephemeral";
    public const string MarkerFileName = ".clingnote-direct-update-test-profile";
    public const string MarkerValue = "Disposable ClingNote direct-update manual-test profile. Safe to delete.";

    private DirectUpdateTestConfiguration(Uri feedUri, byte[] publicKey, string profile)
    {
        FeedUri = feedUri;
        // This is the only accepted key, so test manifests must carry TestKeyId as their KeyId.
        PublicKeys = new Dictionary<string, byte[]> { [TestKeyId] = publicKey };
        UpdateStorageRoot = Path.Combine(profile, "updates");
        PreferencePath = Path.Combine(profile, "update-preferences.json");
        CheckStatePath = Path.Combine(profile, "update-check-state.json");
        ReadyManifestPath = Path.Combine(profile, "update-ready-manifest.json");
        ApplyFailurePath = Path.Combine(profile, "update-apply-failure.json");
    }

    public Uri FeedUri { get; }
    public IReadOnlyDictionary<string, byte[]> PublicKeys { get; }
    public string UpdateStorageRoot { get; }
    public string PreferencePath { get; }
    public string CheckStatePath { get; }
    public string ReadyManifestPath { get; }
    public string ApplyFailurePath { get; }
    public bool AllowLoopbackHttp => true;

    /// <summary>
    /// Reads the environment and the temporary path, then delegates to TryCreateCore; it writes to
    /// the log only when test mode was actually enabled.
    /// </summary>
    public static DirectUpdateTestConfiguration? TryCreate(InstallationChannelService channel, string dataDirectory, LocalDiagnosticLog? log = null)
    {
        var configuration = TryCreateCore(
            channel.IsStoreManaged,
            Environment.GetEnvironmentVariable(OptInEnvironmentVariable),
            Environment.GetEnvironmentVariable("NOTEROOST_DATA_DIRECTORY"),
            Environment.GetEnvironmentVariable(FeedEnvironmentVariable),
            Environment.GetEnvironmentVariable(PublicKeyEnvironmentVariable),
            dataDirectory,
            Path.GetTempPath());
        if (configuration is not null)
        {
            log?.Write("Enabled marker-protected loopback direct-update test configuration for the disposable profile.");
        }
        return configuration;
    }

    internal static DirectUpdateTestConfiguration? TryCreateCore(bool isStoreManaged, string? optIn,
        string? configuredDataDirectory, string? configuredFeed, string? configuredPublicKey,
        string resolvedDataDirectory, string temporaryRoot)
    {
        // Only the exact string "1" opts in; values such as "true" or " 1" return null.
        if (isStoreManaged || !string.Equals(optIn, "1", StringComparison.Ordinal))
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(configuredDataDirectory))
        {
            throw Invalid("NOTEROOST_DATA_DIRECTORY must select a disposable updater-test profile.");
        }
        // FullDirectory trims whitespace and any trailing separator, so a path ending in a
        // separator and the same path without one compare equal.
        var resolved = FullDirectory(resolvedDataDirectory);
        var configured = FullDirectory(configuredDataDirectory);
        var temp = FullDirectory(temporaryRoot);
        // Appending the separator prevents sibling matches: with a temporary root of C:\Temp,
        // C:\TempOther\p is rejected, and so is C:\Temp itself. The comparison ignores case.
        if (!string.Equals(resolved, configured, StringComparison.OrdinalIgnoreCase) ||
            !resolved.StartsWith(temp + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid("NOTEROOST_DATA_DIRECTORY must resolve beneath the temporary directory.");
        }
        var markerPath = Path.Combine(resolved, MarkerFileName);
        // The file content is trimmed, so a trailing newline is allowed, but the rest must match
        // exactly.
        if (!File.Exists(markerPath) || !string.Equals(File.ReadAllText(markerPath).Trim(), MarkerValue, StringComparison.Ordinal))
        {
            throw Invalid("The disposable updater-test profile marker is missing or invalid.");
        }
        // A null feed fails TryCreate. Embedded user info is rejected even on loopback.
        if (!Uri.TryCreate(configuredFeed?.Trim(), UriKind.Absolute, out var feedUri) || !feedUri.IsLoopback ||
            (feedUri.Scheme != Uri.UriSchemeHttp && feedUri.Scheme != Uri.UriSchemeHttps) || !string.IsNullOrEmpty(feedUri.UserInfo))
        {
            throw Invalid("The updater-test feed must be an HTTP or HTTPS loopback URL.");
        }
        if (string.IsNullOrWhiteSpace(configuredPublicKey))
        {
            throw Invalid("The updater-test public-key path is required.");
        }
        // A relative path resolves against the process's current directory.
        var keyPath = Path.GetFullPath(configuredPublicKey.Trim());
        if (!string.Equals(Path.GetExtension(keyPath), ".spki", StringComparison.OrdinalIgnoreCase) || !File.Exists(keyPath))
        {
            throw Invalid("The updater-test public key must be an existing DER .spki file.");
        }
        var publicKey = File.ReadAllBytes(keyPath);
        // The size bound is checked before any parsing is attempted.
        if (publicKey.Length is < 1 or > 1024 || !IsP256SubjectPublicKeyInfo(publicKey))
        {
            throw Invalid("The updater-test key must contain only an ECDSA P-256 public key in DER SPKI form.");
        }
        return new DirectUpdateTestConfiguration(feedUri, publicKey, resolved);
    }

    private static bool IsP256SubjectPublicKeyInfo(byte[] publicKey)
    {
        try
        {
            using var key = ECDsa.Create();
            // bytesRead must equal the file length so trailing bytes are rejected; D must be null
            // so the key holds no private part; and both coordinates must be 32 bytes, the size
            // for P-256. Parse failures return false instead of throwing.
            key.ImportSubjectPublicKeyInfo(publicKey, out var bytesRead);
            var parameters = key.ExportParameters(false);
            return bytesRead == publicKey.Length &&
                string.Equals(parameters.Curve.Oid.Value, ECCurve.NamedCurves.nistP256.Oid.Value, StringComparison.Ordinal) &&
                parameters.Q.X?.Length == 32 && parameters.Q.Y?.Length == 32 && parameters.D is null;
        }
        catch (CryptographicException) { return false; }
        catch (ArgumentException) { return false; }
    }

    private static string FullDirectory(string path) => Path.TrimEndingDirectorySeparator(Path.GetFullPath(path.Trim()));
    /// <summary>
    /// Prefixes each message so every refusal is identifiable as coming from test mode.
    /// </summary>
    private static InvalidOperationException Invalid(string message) => new($"Direct updater test mode was refused. {message}");
}
