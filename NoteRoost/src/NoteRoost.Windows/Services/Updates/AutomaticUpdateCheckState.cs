/*
 * Persisted last automatic update check time; null means none has been recorded.
 */
namespace NoteRoost.Services;

public sealed record AutomaticUpdateCheckState(DateTimeOffset? LastCheckUtc = null);
