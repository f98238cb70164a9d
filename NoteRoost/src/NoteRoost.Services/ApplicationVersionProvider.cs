using System.Reflection;

namespace NoteRoost.Services;

/// <summary>The running program's four-part version, which update manifests are compared with.</summary>
public sealed class ApplicationVersionProvider(Version? currentVersion = null)
{
    public Version CurrentVersion { get; } = currentVersion ?? Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0, 0, 0);
}
