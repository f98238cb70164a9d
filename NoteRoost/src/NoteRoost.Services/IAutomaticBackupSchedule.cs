namespace NoteRoost.Services;

/// <summary>The recurring timer that drives automatic backup checks.</summary>
public interface IAutomaticBackupSchedule : IDisposable
{
}
