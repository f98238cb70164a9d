/*
 * Carries the kind, source, revision and save state of a session change.
 */
namespace NoteRoost.Services;

public sealed record NoteDocumentSessionChangedEventArgs(
    NoteDocumentSessionChangeKind Kind,
    object Source,
    long Revision,
    string? SaveState);
