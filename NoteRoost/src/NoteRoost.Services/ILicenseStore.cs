namespace NoteRoost.Services;

/// <summary>Durable storage of the local <see cref="LicenseRecord"/>.</summary>
public interface ILicenseStore
{
    /// <summary>The stored record, or null when there is none or it can't be read.</summary>
    LicenseRecord? Load();

    /// <summary>
    /// Load returns null for an unreadable record, so a failed Save looks like no license.
    /// </summary>
    void Save(LicenseRecord record);
}

/// <summary>The wall clock, as UTC.</summary>
public interface ILicenseClock
{
    /// <summary>
    /// Wall-clock time can be changed by the user; IMonotonicClock measures elapsed time unaffected
    /// by that.
    /// </summary>
    DateTimeOffset UtcNow { get; }
}

/// <summary>A clock that only moves forward: time elapsed since it was created.</summary>
public interface IMonotonicClock
{
    TimeSpan Elapsed { get; }
}
