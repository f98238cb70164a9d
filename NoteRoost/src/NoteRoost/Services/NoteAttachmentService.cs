/*
 * Describes the destinations that can be offered when a note is first attached. Each option
 * carries its source, display labels and, optionally, a context id or a window snapshot. A request
 * groups options into open work, saved contexts and an optional general entry, and names its
 * purpose.
 */
using System.Runtime.CompilerServices;
using Roost.Windows.WindowTracking;

namespace NoteRoost.Services;

/// <summary>
/// Caller-selected destination for a first attachment.
/// </summary>
public sealed record AttachmentDestinationOption(
    AttachmentDestinationSource Source,
    string DisplayName,
    string Application,
    string Qualifier,
    Guid? ContextId = null,
    ExternalWindowSnapshot? Window = null);

public sealed record AttachmentDestinationRequest(
    IReadOnlyList<AttachmentDestinationOption> OpenWork,
    IReadOnlyList<AttachmentDestinationOption> SavedContexts,
    AttachmentDestinationOption? General = null,
    AttachmentDestinationPurpose Purpose = AttachmentDestinationPurpose.CreateNote)
{
    /// <summary>
    /// True only when there is nothing to offer; a request with empty lists but a General option is
    /// not empty.
    /// </summary>
    public bool IsEmpty => General is null && OpenWork.Count == 0 && SavedContexts.Count == 0;
}
