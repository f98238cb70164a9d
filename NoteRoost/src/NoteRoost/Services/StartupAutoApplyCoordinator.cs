
namespace NoteRoost.Services;

/// <summary>Non-UI result of the limited startup attempt to finish a ready package.</summary>
public sealed record StartupAutoApplyResult(StartupAutoApplyOutcome Outcome, string? Version = null, string? Message = null)
{
    /// <summary>
    /// Only a started handoff asks the caller to terminate; every other outcome keeps the process
    /// running.
    /// </summary>
    public bool ShouldTerminateForHandoff => Outcome == StartupAutoApplyOutcome.HandoffStarted;
}
