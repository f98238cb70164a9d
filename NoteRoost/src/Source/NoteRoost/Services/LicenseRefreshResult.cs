// Result of a Refresh attempt. Lease is populated only on success; ErrorCode
// follows the Worker's refresh error vocabulary.

namespace NoteRoost.Services;

/// <summary>
/// Failures without a server-supplied code carry 'service_unavailable'.
/// </summary>
public sealed record LicenseRefreshResult(
    bool Succeeded,
    string? Lease,
    string? ErrorCode);
