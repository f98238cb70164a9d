using Roost.Core.Matching;

namespace Roost.Core.FileIdentity;

/// <summary>
/// One window target that a session resolution is remembered for: a process instance plus
/// either the file it shows (identity-backed) or, when no file is observed, the exact window
/// handle and normalized title.
/// </summary>
public sealed record TemporaryTargetKey
{
    private TemporaryTargetKey(TargetProcessInstance process, string? fileLocator, nint nativeHandle, string? normalizedWindowTitle)
    {
        Process = process;
        FileLocator = fileLocator;
        NativeHandle = nativeHandle;
        NormalizedWindowTitle = normalizedWindowTitle;
    }

    public TargetProcessInstance Process { get; }

    /// <summary>The trustworthy file locator of an identity-backed key.</summary>
    public string? FileLocator { get; }

    /// <summary>The window handle of a key without file identity (0 for identity-backed keys).</summary>
    public nint NativeHandle { get; }

    public string? NormalizedWindowTitle { get; }

    public bool IsIdentityBacked => FileLocator is not null;

    /// <summary>
    /// A key for the target, or null when it cannot be identified strictly enough: a file was
    /// observed without a trustworthy locator, or a window without a handle or title.
    /// </summary>
    public static TemporaryTargetKey? Create(
        TargetProcessInstance? process,
        nint nativeHandle,
        WindowContextCandidate? candidate,
        FileIdentitySnapshot? fileObservation)
    {
        // Without a process, a candidate or an executable name there is no key, so the result
        // cannot be remembered.
        if (process is null || candidate is null || string.IsNullOrWhiteSpace(candidate.ProcessExecutableName))
            return null;
        // Once a file was observed, the key never falls back to the window handle. A file without
        // a trustworthy locator yields no key at all.
        if (fileObservation is not null)
            return TrustworthyLocator(fileObservation) is { } locator ? new(process, locator, 0, null) : null;
        return nativeHandle == 0 || string.IsNullOrWhiteSpace(candidate.NormalizedWindowTitle)
            ? null
            : new(process, null, nativeHandle, candidate.NormalizedWindowTitle);
    }

    /// <summary>
    /// The native file id; else, where the file system has no native ids, the normalized path
    /// of an existing file; else null.
    /// </summary>
    public static string? TrustworthyLocator(FileIdentitySnapshot? fileEvidence)
    {
        if (fileEvidence is null)
            return null;
        // The "id:" and "path:" prefixes keep native ids and paths from ever producing equal keys.
        if (fileEvidence.Identity.NativeFileId.TryGetValue(out var nativeId))
            return $"id:{nativeId}";
        // A path is used only when native ids are reported as Unsupported (not Unknown or Failed)
        // and the file exists. It is upper-cased, so "c:\a.txt" and "C:\A.TXT" give one key.
        return fileEvidence.Acquisition.Capabilities.NativeFileIds == FileCapabilityState.Unsupported
            && fileEvidence.Acquisition.Existence.TryGetValue(out var existence) && existence == FileExistenceState.Exists
            && fileEvidence.Identity.NormalizedPath.TryGetValue(out var path)
                ? $"path:{path.ToUpperInvariant()}"
                : null;
    }
}

/// <summary>A remembered session resolution of one target.</summary>
public sealed record TemporaryTargetResolution(
    TemporaryTargetKey Key,
    ContextSessionResolution Resolution,
    RuntimeContextResolutionKind Kind,
    nint NativeHandle,
    DateTimeOffset LastVerifiedUtc);

public enum TemporaryResolutionPruneReason
{
    /// <summary>Cleared on request for one target.</summary>
    Cleared = 0,
    /// <summary>The target's process ended.</summary>
    TargetEnded = 1,
    /// <summary>The window handle now shows another title, or another resolution took over.</summary>
    Superseded = 2,
    /// <summary>The target's file is no longer the one the choice was made for.</summary>
    IdentityChanged = 3,
    ApplicationShutdown = 4
}

public sealed record TemporaryResolutionPruneRecord(
    TemporaryResolutionPruneReason Reason,
    TemporaryTargetKey Key);

/// <summary>
/// Session memory of window targets to Contexts. Entries end with their target (its process,
/// its handle's title, its file identity) or on request; nothing expires by age or count.
/// </summary>
public sealed class TemporaryTargetResolutionRegistry
{
    /// <summary>Entry count above which the coordinator reports a diagnostic.</summary>
    public const int DiagnosticThreshold = 64;

    private readonly Dictionary<TemporaryTargetKey, TemporaryTargetResolution> _entries = new();
    private readonly object _gate = new();

    public int Count
    {
        get { lock (_gate) return _entries.Count; }
    }

    public bool ExceedsDiagnosticThreshold => Count > DiagnosticThreshold;

    public IReadOnlyList<TemporaryTargetResolution> Entries
    {
        get { lock (_gate) return _entries.Values.ToArray(); }
    }

    public void Set(TemporaryTargetKey key, ContextSessionResolution resolution, nint nativeHandle, DateTimeOffset utcNow)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(resolution);
        // Precedence: a missing file wins over a confirmed conditional replacement, and Resolved
        // is the default.
        var kind = resolution.FileObservation?.Acquisition.Existence.TryGetValue(out var existence) == true
            && existence == FileExistenceState.Missing
                ? RuntimeContextResolutionKind.MissingTemporary
                : resolution.ConditionalReplacementConfirmed
                    ? RuntimeContextResolutionKind.ConditionallyResolved
                    : RuntimeContextResolutionKind.Resolved;
        // Set replaces any entry already stored for the key.
        lock (_gate)
            _entries[key] = new TemporaryTargetResolution(key, resolution, kind, nativeHandle, utcNow);
    }

    public bool TryGet(
        TargetProcessInstance? liveness,
        nint nativeHandle,
        WindowContextCandidate candidate,
        FileIdentitySnapshot? observation,
        out TemporaryTargetResolution resolution)
    {
        // This stays null whenever the method returns false.
        resolution = null!;
        var key = TemporaryTargetKey.Create(liveness, nativeHandle, candidate, observation);
        if (key is null)
            return false;
        lock (_gate)
        {
            if (!_entries.TryGetValue(key, out var found))
                return false;
            resolution = found;
            return true;
        }
    }

    public void MarkVerified(TemporaryTargetKey key, nint nativeHandle, DateTimeOffset utcNow)
    {
        lock (_gate)
        {
            if (_entries.TryGetValue(key, out var entry))
                _entries[key] = entry with { NativeHandle = nativeHandle, LastVerifiedUtc = utcNow };
        }
    }

    /// <summary>Removes the entry of one target; null when it had none.</summary>
    public TemporaryResolutionPruneRecord? ClearTarget(TemporaryTargetKey key) =>
        RemoveWhere(entry => entry.Key == key, _ => TemporaryResolutionPruneReason.Cleared).FirstOrDefault();

    public IReadOnlyList<TemporaryResolutionPruneRecord> Clear(TemporaryResolutionPruneReason reason) =>
        RemoveWhere(_ => true, _ => reason);

    /// <summary>
    /// Ends the entry of a target whose session resolution no longer applied: IdentityChanged
    /// when its file is no longer the one it was chosen for, otherwise Superseded.
    /// </summary>
    public IReadOnlyList<TemporaryResolutionPruneRecord> InvalidateChangedIdentity(
        TemporaryTargetKey key,
        FileIdentitySnapshot? observation) =>
        RemoveWhere(entry => entry.Key == key, entry => SameFile(entry.Resolution.FileObservation, observation)
            ? TemporaryResolutionPruneReason.Superseded
            : TemporaryResolutionPruneReason.IdentityChanged);

    /// <summary>
    /// Ends handle-keyed entries of this process instance whose handle now shows another
    /// title: a reused window handle is never the same target.
    /// </summary>
    public IReadOnlyList<TemporaryResolutionPruneRecord> InvalidateSupersededLegacyTargets(
        TargetProcessInstance liveness,
        nint nativeHandle,
        string? normalizedWindowTitle) =>
        RemoveWhere(
            entry => !entry.Key.IsIdentityBacked
                && entry.Key.Process == liveness
                && entry.Key.NativeHandle == nativeHandle
                && !string.Equals(entry.Key.NormalizedWindowTitle, normalizedWindowTitle, StringComparison.Ordinal),
            _ => TemporaryResolutionPruneReason.Superseded);

    /// <summary>Ends the entries whose process instance is no longer running.</summary>
    public IReadOnlyList<TemporaryResolutionPruneRecord> PruneEndedTargets(ITargetLivenessProbe probe)
    {
        ArgumentNullException.ThrowIfNull(probe);
        // The liveness cache lets the probe run once per distinct process id in a prune. An
        // instance mismatch, or null from the probe, counts as ended, so a reused process id does
        // not keep old entries alive.
        var live = new Dictionary<int, TargetProcessInstance?>();
        return RemoveWhere(
            entry =>
            {
                var processId = entry.Key.Process.ProcessId;
                if (!live.TryGetValue(processId, out var current))
                    live[processId] = current = probe.ResolveProcessInstance(processId);
                return current != entry.Key.Process;
            },
            _ => TemporaryResolutionPruneReason.TargetEnded);
    }

    private IReadOnlyList<TemporaryResolutionPruneRecord> RemoveWhere(
        Func<TemporaryTargetResolution, bool> predicate,
        Func<TemporaryTargetResolution, TemporaryResolutionPruneReason> reason)
    {
        lock (_gate)
        {
            // Matches are copied before removal because changing the dictionary while enumerating
            // it throws. Reasons are computed under the same lock.
            var removed = _entries.Values.Where(predicate).ToArray();
            foreach (var entry in removed)
                _entries.Remove(entry.Key);
            return removed.Select(entry => new TemporaryResolutionPruneRecord(reason(entry), entry.Key)).ToArray();
        }
    }

    /// <summary>
    /// Two absent observations count as the same file. One absent and one present never do.
    /// </summary>
    private static bool SameFile(FileIdentitySnapshot? recorded, FileIdentitySnapshot? observation) =>
        recorded is null
            ? observation is null
            : observation is not null
                && FileIdentityPolicyEvaluator.Evaluate(recorded, observation).Guidance == FileIdentityPolicyGuidance.Accept;
}
