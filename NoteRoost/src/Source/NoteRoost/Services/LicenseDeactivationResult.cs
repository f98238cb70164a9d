// Result of a Deactivate attempt. ErrorCode follows the Worker's
// deactivate error vocabulary.

namespace NoteRoost.Services;

/// <summary>
/// ErrorCode is null on success and never null on failure.
/// </summary>
public sealed record LicenseDeactivationResult(
    bool Succeeded,
    string? ErrorCode);
