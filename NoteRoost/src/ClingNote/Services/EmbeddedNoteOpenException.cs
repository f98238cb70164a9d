namespace NoteRoost.Services;

/// <summary>
/// Open failure, distinct from <see
/// cref="InvalidOperationException"/> (validation rejection), for when
/// embedded content handling itself cannot complete.
/// </summary>
public sealed class EmbeddedNoteOpenException : Exception
{
    /// <summary>
    /// Carries only a message; no inner exception is kept.
    /// </summary>
    public EmbeddedNoteOpenException(string message) : base(message)
    {
    }
}
