/*
 * Holds at most one pending text-style request: each Queue replaces the previous one, and Take
 * hands it out once and empties the slot.
 */
namespace NoteRoost.Services;

public sealed record PendingTextStyleRequest(
    Guid NoteId,
    object EditorToken,
    string StyleId,
    int StartBlockIndex,
    int EndBlockIndex,
    int CaretCharacterOffset,
    int SupersededCount);

public sealed class LatestTextStyleRequest
{
    private PendingTextStyleRequest? _pending;

    public bool HasPending => _pending is not null;

    public void Queue(
        Guid noteId,
        object editorToken,
        string styleId,
        int startBlockIndex,
        int endBlockIndex,
        int caretCharacterOffset)
    {
        // Counts replacements: queuing three times before a Take leaves the third request with
        // SupersededCount 2 (0, then 1, then 2).
        var superseded = _pending is null ? 0 : _pending.SupersededCount + 1;
        _pending = new PendingTextStyleRequest(
            noteId,
            editorToken,
            styleId,
            startBlockIndex,
            endBlockIndex,
            caretCharacterOffset,
            superseded);
    }

    public PendingTextStyleRequest? Take()
    {
        var request = _pending;
        _pending = null;
        return request;
    }

    public void Clear() => _pending = null;
}
