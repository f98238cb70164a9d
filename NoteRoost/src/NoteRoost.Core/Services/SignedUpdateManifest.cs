/*
 * Update manifest as read from the feed, plus the exact byte form that its signature covers.
 */
using System;
using System.Globalization;
using System.Text;

namespace NoteRoost.Services;

public sealed record SignedUpdateManifest(int Schema, string Channel, string Version, DateTimeOffset PublishedUtc, UpdateInstaller Installer, string? ReleaseNotesUrl, string KeyId, string Signature)
{
    public const int CurrentSchema = 1;
    /// <summary>
    /// Joins every field except Signature with newlines in a fixed order, using invariant culture,
    /// the UTC round-trip "O" timestamp, an upper-cased hash and an empty string for absent release
    /// notes. Any change to order or format invalidates existing signatures.
    /// </summary>
    public byte[] CanonicalBytes() =>
        Encoding.UTF8.GetBytes(string.Join("\n", Schema.ToString(CultureInfo.InvariantCulture), Channel, Version,
            PublishedUtc.UtcDateTime.ToString("O", CultureInfo.InvariantCulture), Installer.Url, Installer.Sha256.ToUpperInvariant(),
            Installer.SizeBytes.ToString(CultureInfo.InvariantCulture), ReleaseNotesUrl ?? string.Empty, KeyId));
}
