/*
 * Stores a FileIdentitySnapshot inside an ExternalContextLink in two flavours: a Context's own
 * file evidence and a remembered recovery choice. Both public codecs delegate to the internal
 * FileIdentityLinkFormat and differ only in the ExternalKind string they pass. Create writes the
 * snapshot as JSON and stamps the shared provider and version. TryDecode accepts a link only when
 * the provider, kind and version match, the JSON parses, and all three snapshot parts are
 * non-null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Roost.Core.Models;

namespace Roost.Core.FileIdentity;

/// <summary>
/// Stores a Context's own file identity evidence as an <see cref="ExternalContextLink"/>
/// (one per Context): the snapshot as versioned JSON, the path as ExternalPath.
/// </summary>
public static class ExternalContextFileEvidenceCodec
{
    public const string ExternalKind = "file-identity-evidence";

    public static bool IsFileEvidenceLink(ExternalContextLink link) => FileIdentityLinkFormat.Is(link, ExternalKind);

    public static bool TryDecode(ExternalContextLink link, out FileIdentitySnapshot? evidence)
        => FileIdentityLinkFormat.TryDecode(link, ExternalKind, out evidence);

    public static ExternalContextLink CreateLink(Guid contextId, FileIdentitySnapshot evidence)
        => FileIdentityLinkFormat.Create(contextId, ExternalKind, evidence);
}

/// <summary>
/// Stores a remembered recovery choice ("this file belongs to this Context") as an
/// <see cref="ExternalContextLink"/>; told apart from file evidence by its ExternalKind.
/// </summary>
public static class ManualContextResolutionCodec
{
    public const string ExternalKind = "manual-context-resolution";

    public static bool IsManualResolution(ExternalContextLink link) => FileIdentityLinkFormat.Is(link, ExternalKind);

    public static bool TryDecode(ExternalContextLink link, out FileIdentitySnapshot? evidence)
        => FileIdentityLinkFormat.TryDecode(link, ExternalKind, out evidence);

    public static ExternalContextLink Create(Guid contextId, FileIdentitySnapshot evidence)
        => FileIdentityLinkFormat.Create(contextId, ExternalKind, evidence);
}

internal static class FileIdentityLinkFormat
{
    public const string Provider = "roost.file-identity";
    public const int Version = 1;

    /// <summary>
    /// Enums are written by name, so renaming an enum member makes older stored JSON fail to parse,
    /// and TryDecode then returns false.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonStringEnumConverter() },
    };

    public static bool Is(ExternalContextLink link, string externalKind)
    {
        ArgumentNullException.ThrowIfNull(link);
        // Ordinal string equality, so a provider or kind differing only in case is not recognised.
        return link.Provider == Provider && link.ExternalKind == externalKind;
    }

    public static bool TryDecode(ExternalContextLink link, string externalKind, out FileIdentitySnapshot? evidence)
    {
        evidence = null;
        // Rejects any version other than 1, and blank JSON, before any parsing is attempted.
        if (!Is(link, externalKind) || link.IdentityEvidenceVersion != Version
            || string.IsNullOrWhiteSpace(link.IdentityEvidenceJson))
            return false;
        try
        {
            evidence = JsonSerializer.Deserialize<FileIdentitySnapshot>(link.IdentityEvidenceJson, Options);
        }
        catch (JsonException)
        {
            return false;
        }
        // JSON that parses but lacks a part, or is the literal null, still yields no evidence.
        if (evidence?.Identity is null || evidence.Recognition is null || evidence.Acquisition is null)
            evidence = null;
        return evidence is not null;
    }

    /// <summary>
    /// Example: a snapshot with no native id and path c:\a\b.txt gets ExternalId "path:C:\A\B.TXT",
    /// and ExternalPath keeps the original casing.
    /// </summary>
    public static ExternalContextLink Create(Guid contextId, string externalKind, FileIdentitySnapshot evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        // Creation and update share one timestamp, so a new link shows identical CreatedUtc and
        // UpdatedUtc.
        var now = DateTimeOffset.UtcNow;
        // When the path evidence is absent, path stays null, leaving ExternalPath null and making
        // ExternalIdFor skip the path key.
        evidence.Identity.NormalizedPath.TryGetValue(out var path);
        return new ExternalContextLink
        {
            ContextId = contextId,
            Provider = Provider,
            ExternalKind = externalKind,
            ExternalId = ExternalIdFor(evidence, path),
            ExternalPath = path,
            IdentityEvidenceVersion = Version,
            IdentityEvidenceJson = JsonSerializer.Serialize(evidence, Options),
            CreatedUtc = now,
            UpdatedUtc = now,
        };
    }

    /// <summary>The native file id when known, else the normalized path, else a fixed key.</summary>
    private static string ExternalIdFor(FileIdentitySnapshot evidence, string? path)
        => evidence.Identity.NativeFileId.TryGetValue(out var nativeId) ? $"native:{nativeId}"
            : path is not null ? $"path:{path.ToUpperInvariant()}"
            : "unidentified";
}
