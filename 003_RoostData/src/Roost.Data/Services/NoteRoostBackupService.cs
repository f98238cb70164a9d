using System;

namespace Roost.Data.Services;

public sealed record NoteRoostBackupManifest(
    int FormatVersion,
    DateTimeOffset CreatedUtc,
    string DatabaseEntry,
    int AssetCount,
    int RecoveryCount = 0);

public sealed record NoteRoostRestoreVerification(
    string RestoredDirectory,
    string DatabasePath,
    int AssetCount,
    int RecoveryCount,
    string IntegrityResult);
