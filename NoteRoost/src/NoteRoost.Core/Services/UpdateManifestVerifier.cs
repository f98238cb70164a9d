/*
 * Decides whether a deserialized manifest can be acted on by running checks in a fixed order:
 * schema, channel, version shape, field sanity, known signing key and finally the ECDSA signature
 * over the canonical bytes. The first failing check sets a message and returns false, and success
 * leaves the error empty. Public keys are DER SubjectPublicKeyInfo bytes looked up by KeyId. Plain
 * HTTP URLs are accepted only when the constructor flag allows loopback HTTP.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace NoteRoost.Services;

public sealed class UpdateManifestVerifier(IReadOnlyDictionary<string, byte[]> publicKeys, bool allowLocalhostHttp = false)
{
    private readonly IReadOnlyDictionary<string, byte[]> _publicKeys = publicKeys;
    private readonly bool _allowLocalhostHttp = allowLocalhostHttp;

    public bool TryVerify(SignedUpdateManifest manifest, out string error)
    {
        if (manifest.Schema != SignedUpdateManifest.CurrentSchema) { error = "Unsupported update manifest schema."; return false; }
        if (!string.Equals(manifest.Channel, ProductionUpdateConfiguration.StableChannel, StringComparison.Ordinal)) { error = "Unsupported update channel."; return false; }
        if (!TryFourPartVersion(manifest.Version, out _)) { error = "Invalid update version."; return false; }
        // A default timestamp indicates a missing field. The installer size must be positive, and
        // release notes are optional but must pass the URL rule when present.
        if (manifest.PublishedUtc == default || manifest.Installer is null || manifest.Installer.SizeBytes < 1 ||
            !IsSha256(manifest.Installer.Sha256) || !IsSafeUrl(manifest.Installer.Url) ||
            (!string.IsNullOrWhiteSpace(manifest.ReleaseNotesUrl) && !IsSafeUrl(manifest.ReleaseNotesUrl)))
        { error = "Invalid update manifest fields."; return false; }
        if (!_publicKeys.TryGetValue(manifest.KeyId, out var publicKey)) { error = "Unknown update signing key."; return false; }
        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(publicKey, out _);
            // This overload expects the signature as fixed-length r||s (IEEE P1363) with SHA-256.
            // Malformed Base64 or key bytes fall into the catches below and are reported as a bad
            // signature.
            if (!key.VerifyData(manifest.CanonicalBytes(), Convert.FromBase64String(manifest.Signature), HashAlgorithmName.SHA256))
            { error = "Invalid update manifest signature."; return false; }
        }
        catch (CryptographicException) { error = "Invalid update manifest signature."; return false; }
        catch (FormatException) { error = "Invalid update manifest signature."; return false; }
        error = string.Empty;
        return true;
    }
    private bool IsSafeUrl(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || (_allowLocalhostHttp && uri.Scheme == Uri.UriSchemeHttp && (uri.IsLoopback || uri.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase))));
    internal static bool TryFourPartVersion(string value, out Version? version)
    {
        version = null;
        return Version.TryParse(value, out var parsed) && parsed.Revision >= 0 && value.Split('.').Length == 4 && (version = parsed) is not null;
    }
    /// <summary>
    /// Exactly 64 hex digits in either case; CanonicalBytes upper-cases the hash, so both cases
    /// sign the same way.
    /// </summary>
    private static bool IsSha256(string value) => value.Length == 64 && value.All(Uri.IsHexDigit);
}
