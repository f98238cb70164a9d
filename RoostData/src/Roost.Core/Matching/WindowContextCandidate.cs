namespace Roost.Core.Matching;

/// <summary>
/// What the matcher knows of a foreground window: its program and its title.
/// </summary>
public sealed record WindowContextCandidate(
    string ProcessExecutableName,
    string VisibleWindowTitle,
    string NormalizedWindowTitle);
