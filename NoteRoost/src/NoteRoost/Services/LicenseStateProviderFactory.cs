namespace NoteRoost.Services;

public static class LicenseStateProviderFactory
{
    /// <summary>
    /// Persisted license state for the current build.
    /// </summary>
    public static (ILicenseStateProvider Provider, ILicenseStateMutator Mutator) CreateForCurrentBuild(
        string dataDirectory,
        LocalDiagnosticLog? log = null)
    {
        // One object is both provider and mutator, so reads and writes share one record and lock.
        var provider = new PersistedLicenseStateProvider(new DpapiLicenseStore(dataDirectory, log));
        return (provider, provider);
    }
}
