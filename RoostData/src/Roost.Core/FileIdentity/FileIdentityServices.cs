namespace Roost.Core.FileIdentity;

/// <summary>Reads a file's identity evidence from the file system.</summary>
public interface IFileIdentityAcquisitionService
{
    /// <summary>The evidence for the path (missing or failed parts say why); null for an unusable path.</summary>
    FileIdentitySnapshot? Acquire(string path);
}

/// <summary>One running process instance: its id plus its start time, so a reused id is another instance.</summary>
public sealed record TargetProcessInstance(int ProcessId, DateTimeOffset StartedUtc);

/// <summary>Tells whether a target's process instance is still running.</summary>
public interface ITargetLivenessProbe
{
    /// <summary>The running instance with this id, or null when none runs or it cannot be read.</summary>
    TargetProcessInstance? ResolveProcessInstance(int processId);
}

/// <summary>Finds a moved or renamed file again by its stored evidence.</summary>
public interface IFileContinuityRecovery
{
    /// <summary>Fresh evidence of the same native file at its current path, or null when it is gone.</summary>
    FileIdentitySnapshot? TryRecover(FileIdentitySnapshot storedEvidence);
}

/// <summary>
/// A bounded search for a file by its native id near its last known path: the old folder and
/// its subfolders, then the parent folder and its other subfolders (one level each).
/// </summary>
public static class FileContinuitySearch
{
    /// <summary>
    /// Caps files examined across all searched folders combined, not per folder.
    /// </summary>
    private const int MaxFiles = 4000;

    public static FileIdentitySnapshot? Find(FileIdentitySnapshot stored, IFileIdentityAcquisitionService acquisition)
    {
        ArgumentNullException.ThrowIfNull(stored);
        ArgumentNullException.ThrowIfNull(acquisition);
        // Without a native id nothing could confirm a move, and without an old path there is
        // nowhere to search.
        if (!stored.Identity.NativeFileId.IsPresent || !stored.Identity.NormalizedPath.TryGetValue(out var oldPath))
            return null;

        var budget = MaxFiles;
        foreach (var folder in SearchFolders(oldPath))
        {
            foreach (var file in Enumerate(() => Directory.EnumerateFiles(folder)))
            {
                // Once the budget is spent the search returns null, even if unlisted folders
                // remain.
                if (budget-- <= 0)
                    return null;
                var candidate = acquisition.Acquire(file);
                // Only a native id match is accepted here, so a different file at the old path
                // never counts.
                if (candidate is not null && IsSameFile(stored, candidate))
                    return candidate;
            }
        }
        return null;
    }

    /// <summary>True when the candidate is the stored native file (at the same or another path).</summary>
    public static bool IsSameFile(FileIdentitySnapshot stored, FileIdentitySnapshot candidate) =>
        FileIdentityPolicyEvaluator.Evaluate(stored, candidate).Classification
            is FileIdentityPolicyClassification.SameFile or FileIdentityPolicyClassification.MoveOrRenameConfirmed;

    private static IEnumerable<string> SearchFolders(string oldPath)
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var folder = Path.GetDirectoryName(oldPath);
        if (string.IsNullOrEmpty(folder))
            yield break;
        var parent = Path.GetDirectoryName(folder);
        // Example: for C:\w\a\f.txt the order is C:\w\a, its subfolders, C:\w, then C:\w's
        // subfolders. C:\w\a reappears there and is dropped by the seen set.
        IEnumerable<string> ordered = [folder, .. Enumerate(() => Directory.EnumerateDirectories(folder))];
        if (!string.IsNullOrEmpty(parent))
            ordered = [.. ordered, parent, .. Enumerate(() => Directory.EnumerateDirectories(parent))];
        foreach (var candidate in ordered)
        {
            // Skips folders deleted since they were listed.
            if (seen.Add(candidate) && Directory.Exists(candidate))
                yield return candidate;
        }
    }

    /// <summary>The listing, or nothing for a folder that is gone or unreadable.</summary>
    private static IEnumerable<string> Enumerate(Func<IEnumerable<string>> list)
    {
        try
        {
            // ToArray forces the lazy listing inside the try, so its I/O errors are caught here.
            return list().ToArray();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
