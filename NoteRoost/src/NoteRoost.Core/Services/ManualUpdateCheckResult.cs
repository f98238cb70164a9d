/*
 * Outcome of a manual update check; only UpdateAvailable results carry the manifest.
 */
namespace NoteRoost.Services;

public sealed record ManualUpdateCheckResult(ManualUpdateCheckState State, string Status, SignedUpdateManifest? Manifest = null);
