namespace Roost.Data;

/// <summary>
/// Raised when a development build would resolve to the production profile, before development code can assume
/// ownership of the account's real notes, legacy imports, backups, or startup state.
/// </summary>
public sealed class DevelopmentProductionProfileException : InvalidOperationException
{
    /// <summary>
    /// The message names both environment variables, so the user sees the two ways past the
    /// refusal: an isolated directory or the explicit opt-in.
    /// </summary>
    public DevelopmentProductionProfileException(string productionDirectory)
        : base(
            $"This development build refused to use the production ClingNote profile '{productionDirectory}'. " +
            $"Set {NoteRoostDataPaths.DataDirectoryEnvironmentVariable} to an isolated directory, or explicitly " +
            $"set {NoteRoostDataPaths.AllowProductionProfileEnvironmentVariable}=1 to opt in.")
    {
    }
}
