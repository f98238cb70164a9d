// Result of posting an install-id + license key to the Worker. Maps onto
// the Worker's activate response envelope. ErrorCode carries the Worker's
// error code so error rendering can be wired up directly by the caller.
//
// 'Reason' carries the server-supplied free-form text when present;
// keeps the result type small while letting callers echo the server message.

namespace NoteRoost.Services;

/// <summary>
/// The HTTP service sets Lease and InstanceId only on success, and ErrorCode and Reason only on
/// failure.
/// </summary>
public sealed record LicenseActivationResult(
    bool Succeeded,
    string? Lease,
    string? InstanceId,
    string? ErrorCode,
    string? Reason);
