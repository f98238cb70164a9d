namespace Roost.Data.Legacy;

/// <summary>
/// Outcome classification of the legacy notes.json import.
/// </summary>
public enum LegacyImportStatus
{
    /// <summary>No legacy notes file is present.</summary>
    NoLegacyData,

    /// <summary>The legacy file was imported by an earlier run.</summary>
    AlreadyImported,

    /// <summary>The legacy notes were imported by this run.</summary>
    Imported,

    /// <summary>The legacy file could not be read or imported; it was left in place.</summary>
    Failed
}
