using Roost.Core.Models;

namespace Roost.Data.Services;

/// <summary>
/// Identifies the atomic transition applied for the selected remembered-version scope.
/// AppliedLink is null when one-window preference clearing resulted in true name fallback.
/// </summary>
public sealed record RememberedResolutionChange(
    Guid ContextId,
    ExternalContextLink? AppliedLink,
    ExternalContextLink? PreviousLink);
