using Roost.Core.FileIdentity;
using Roost.Core.Models;

namespace Roost.Data.Services;

/// <summary>
/// One canonical attached payload. The connected file is evidence and can never replace Note.Markdown.
/// </summary>
public sealed record AttachedNoteRecord(
    RoostContext Context,
    IReadOnlyList<ContextMatcher> Matchers,
    RoostNote Note,
    NoteWindowPlacement Placement,
    NoteDisplaySettings DisplaySettings,
    FileIdentitySnapshot FileEvidence);
