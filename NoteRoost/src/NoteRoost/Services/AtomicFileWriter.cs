/*
 * Writes a string to a file as UTF-8 without a byte order mark. It first writes a uniquely named
 * hidden temporary file in the destination's folder and forces it to disk. Only then does it
 * replace the existing destination or move the temporary file onto a new one. Test hooks fire at
 * named stages, and a commit override can take the place of the replace or move. If anything fails
 * before the commit, the temporary file is deleted and the original exception still propagates.
 */
using System.Text;

namespace NoteRoost.Services;

/// <summary>Writes complete UTF-8 files through a sibling temporary file and atomic commit.</summary>
public static class AtomicFileWriter
{
    /// <summary>
    /// Called with a stage name such as "before-write" or "before-commit"; an exception thrown here
    /// aborts the write and triggers cleanup, except at "after-commit", where it is swallowed.
    /// </summary>
    internal static Action<string>? TestHook;
    /// <summary>
    /// When set, receives the temporary path, the destination and whether the destination existed,
    /// and does the whole commit in place of File.Replace or File.Move.
    /// </summary>
    internal static Action<string, string, bool>? TestCommitOverride;

    /// <summary>
    /// Publishes content only after every byte has reached durable storage. Existing destinations are replaced as one filesystem operation.
    /// </summary>
    public static async Task WriteUtf8Async(string destinationPath, string content, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        var destination = Path.GetFullPath(destinationPath);
        var parent = Path.GetDirectoryName(destination);
        // The parent folder is never created here, so a missing folder fails before any file is
        // written.
        if (string.IsNullOrEmpty(parent) || !Directory.Exists(parent))
            throw new DirectoryNotFoundException("The export destination folder could not be found.");

        // Keeping the temporary file beside the destination keeps the final move or replace on one
        // volume; for "notes.md" the name is ".notes.md.clingnote-<32 hex digits>.tmp", and
        // together with FileMode.CreateNew the GUID stops two writers from sharing a file.
        var temporary = Path.Combine(
            parent,
            $".{Path.GetFileName(destination)}.clingnote-{Guid.NewGuid():N}.tmp");
        var committed = false;
        try
        {
            TestHook?.Invoke("before-write");
            // A null content writes an empty file.
            var bytes = new UTF8Encoding(false).GetBytes(content ?? string.Empty);
            var stream = new FileStream(
                temporary,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                bufferSize: 128 * 1024,
                FileOptions.Asynchronous | FileOptions.WriteThrough);
            await using (stream.ConfigureAwait(false))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                TestHook?.Invoke("after-write");
                TestHook?.Invoke("before-flush");
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                // FlushAsync only empties the stream's buffer; Flush(flushToDisk: true) also asks
                // the OS to push its cache to the device before the commit.
                stream.Flush(flushToDisk: true);
            }

            TestHook?.Invoke("before-commit");
            TestHook?.Invoke("before-replace");
            // The choice matters because File.Replace needs an existing destination, while
            // File.Move without overwrite fails if one exists.
            var destinationExists = File.Exists(destination);
            if (TestCommitOverride is not null)
            {
                TestCommitOverride(temporary, destination, destinationExists);
            }
            else if (destinationExists)
            {
                File.Replace(temporary, destination, destinationBackupFileName: null);
            }
            else
            {
                File.Move(temporary, destination);
            }
            // Once set, the finally block skips cleanup, because the temporary file has already
            // become the destination.
            committed = true;
            try
            {
                TestHook?.Invoke("after-commit");
            }
            catch
            {
                // The destination is already committed.
            }
        }
        finally
        {
            // Cleanup runs on any failure or cancellation before the commit; IO and access errors
            // during deletion are ignored so that the caller sees the first exception.
            if (!committed)
            {
                try
                {
                    TestHook?.Invoke("before-cleanup");
                    if (File.Exists(temporary))
                        File.Delete(temporary);
                }
                catch (IOException)
                {
                    // Preserve the original write or commit exception.
                }
                catch (UnauthorizedAccessException)
                {
                    // Preserve the original write or commit exception.
                }
            }
        }
    }
}
