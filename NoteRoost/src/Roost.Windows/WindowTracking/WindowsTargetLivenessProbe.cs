using System.ComponentModel;
using System.Diagnostics;
using Roost.Core.FileIdentity;

namespace Roost.Windows.WindowTracking;

/// <summary>
/// Reads a process instance (id plus start time) so a target's session memory ends with its
/// process and never carries over to a later process that reuses the id.
/// </summary>
public sealed class WindowsTargetLivenessProbe : ITargetLivenessProbe
{
    public TargetProcessInstance? ResolveProcessInstance(int processId)
    {
        // A non-positive id never names a target process.
        if (processId <= 0)
            return null;
        try
        {
            using var process = Process.GetProcessById(processId);
            // The id together with the UTC start time tells this process apart from a later one
            // that reuses the id.
            return process.HasExited ? null : new TargetProcessInstance(processId, process.StartTime.ToUniversalTime());
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidOperationException or Win32Exception
            or NotSupportedException)
        {
            // No such process, an exited process, or a refused start-time read all resolve to no
            // live instance.
            return null;
        }
    }
}
