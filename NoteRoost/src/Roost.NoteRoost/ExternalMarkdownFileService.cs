/*
 * Reads and saves Markdown files kept outside the app. Saves refuse to overwrite changes made by
 * someone else. A read decodes the bytes by their byte-order mark, or as strict UTF-8 when there
 * is none, and rejects text that contains NUL. It returns the text with a SHA-256 hex fingerprint
 * of it. A save re-reads the current file and compares its fingerprint with the one the caller
 * holds, returning Conflict on a mismatch. It then writes a temp file in the same folder and swaps
 * it in. Exceptions of the types listed in IsFileFailure become Failed results carrying their
 * message.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NoteRoost.Services;

public sealed record ExternalFileReadResult(
    ExternalFileReadOutcome Outcome,
    string? Content,
    string? Fingerprint,
    string? ErrorMessage);

public sealed record ExternalFileSaveResult(
    ExternalFileSaveOutcome Outcome,
    string? Fingerprint,
    string? ErrorMessage);

public static class ExternalMarkdownFileService
{
    private static readonly HashSet<string> SupportedExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md",
        ".markdown"
    };

    /// <summary>
    /// The extension check ignores case, so "notes.MD" is accepted, while "notes.txt" and an empty
    /// path are rejected.
    /// </summary>
    public static bool IsSupportedMarkdownPath(string path) =>
        !string.IsNullOrEmpty(path) && SupportedExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Trailing separators are trimmed, so "C:\notes\" and "C:\notes" normalize alike; GetFullPath
    /// throws on malformed paths.
    /// </summary>
    public static string NormalizePath(string path) =>
        Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    /// <summary>
    /// The comparison ignores case on every file system.
    /// </summary>
    public static bool PathsEqual(string left, string right) =>
        string.Equals(NormalizePath(left), NormalizePath(right), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Hashes the decoded text re-encoded as UTF-8, not the file bytes, so the same text stored as
    /// UTF-16 with a BOM or as plain UTF-8 gets one 64-character uppercase hex value.
    /// </summary>
    public static string ComputeFingerprint(string content) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(content)));

    public static async Task<ExternalFileReadResult> TryReadAsync(
        string path,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A file deleted between this check and the read raises FileNotFoundException, an
            // IOException, which becomes Failed rather than Missing.
            if (!File.Exists(path))
                return new ExternalFileReadResult(ExternalFileReadOutcome.Missing, null, null, null);

            var bytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
            var content = DecodeSupportedText(bytes);
            return new ExternalFileReadResult(
                ExternalFileReadOutcome.Loaded,
                content,
                ComputeFingerprint(content),
                null);
        }
        catch (Exception exception) when (IsFileFailure(exception))
        {
            return new ExternalFileReadResult(ExternalFileReadOutcome.Failed, null, null, exception.Message);
        }
    }

    public static async Task<ExternalFileSaveResult> TrySaveAsync(
        string path,
        string content,
        string? expectedFingerprint,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var directory = Path.GetDirectoryName(path);
            // GetDirectoryName returns null for a root path, which also lands here.
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
                return new ExternalFileSaveResult(ExternalFileSaveOutcome.Missing, null, "The folder for this file could not be found.");

            if (File.Exists(path))
            {
                // A null fingerprint skips the content check, so an existing file is overwritten
                // whatever it now holds.
                if (expectedFingerprint is not null)
                {
                    string currentContent;
                    try
                    {
                        var currentBytes = await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false);
                        currentContent = DecodeSupportedText(currentBytes);
                    }
                    catch (Exception exception) when (IsFileFailure(exception))
                    {
                        return new ExternalFileSaveResult(ExternalFileSaveOutcome.Failed, null, exception.Message);
                    }

                    var currentFingerprint = ComputeFingerprint(currentContent);
                    // This is an ordinal comparison against ComputeFingerprint's uppercase hex, so
                    // a lowercase copy of the same hash reads as Conflict.
                    if (!string.Equals(currentFingerprint, expectedFingerprint, StringComparison.Ordinal))
                        return new ExternalFileSaveResult(ExternalFileSaveOutcome.Conflict, currentFingerprint, null);
                }
            }
            else if (expectedFingerprint is not null)
            {
                // The caller loaded the file earlier but it is now gone, so the save reports
                // Missing instead of recreating it.
                return new ExternalFileSaveResult(ExternalFileSaveOutcome.Missing, null, null);
            }

            var fileName = Path.GetFileName(path);
            // Keeping the temp file in the target folder keeps File.Replace and File.Move on one
            // volume; the GUID keeps concurrent saves from sharing a name.
            var tempPath = Path.Combine(directory, $".{fileName}.noteroost-tmp-{Guid.NewGuid():N}");
            // No BOM is written, so a file first read as UTF-16 or BOM-prefixed UTF-8 is saved as
            // plain UTF-8. Its fingerprint is unchanged because it hashes text.
            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false);
            await File.WriteAllTextAsync(tempPath, content, encoding, cancellationToken).ConfigureAwait(false);

            try
            {
                if (File.Exists(path))
                    File.Replace(tempPath, path, destinationBackupFileName: null);
                else
                    File.Move(tempPath, path);
            }
            catch
            {
                // Removes the orphaned temp file before rethrowing; the outer filter then turns a
                // file failure into Failed.
                try
                {
                    if (File.Exists(tempPath))
                        File.Delete(tempPath);
                }
                catch (IOException)
                {
                    // The original save failure is the actionable error.
                }

                throw;
            }

            // The caller should keep this fingerprint for its next save.
            return new ExternalFileSaveResult(
                ExternalFileSaveOutcome.Saved,
                ComputeFingerprint(content),
                null);
        }
        catch (Exception exception) when (IsFileFailure(exception))
        {
            return new ExternalFileSaveResult(ExternalFileSaveOutcome.Failed, null, exception.Message);
        }
    }

    /// <summary>
    /// Example: bytes FF FE 41 00 take the UTF-16LE branch and decode to "A". A UTF-32LE mark, FF
    /// FE 00 00, also takes that branch, decodes with NULs and is rejected.
    /// </summary>
    internal static string DecodeSupportedText(ReadOnlySpan<byte> bytes)
    {
        Encoding encoding;
        int preambleLength;
        if (bytes.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }))
        {
            encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            preambleLength = 3;
        }
        else if (bytes.StartsWith(new byte[] { 0xFF, 0xFE }))
        {
            encoding = new UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true);
            preambleLength = 2;
        }
        else if (bytes.StartsWith(new byte[] { 0xFE, 0xFF }))
        {
            encoding = new UnicodeEncoding(bigEndian: true, byteOrderMark: true, throwOnInvalidBytes: true);
            preambleLength = 2;
        }
        else
        {
            // Only UTF-8 is trusted without an explicit byte-order mark.
            encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            preambleLength = 0;
        }

        // The mark is sliced off because GetString does not strip it; otherwise the text would
        // begin with U+FEFF and hash differently.
        var content = encoding.GetString(bytes[preambleLength..]);
        // UTF-16 text without a mark usually decodes as UTF-8 full of NULs, so it ends here.
        if (content.IndexOf('\0') >= 0)
            throw new InvalidDataException("The selected file is not supported text.");

        return content;
    }

    /// <summary>
    /// ArgumentException also covers DecoderFallbackException from the strict decoders.
    /// OperationCanceledException is not listed, so cancellation propagates to the caller.
    /// </summary>
    private static bool IsFileFailure(Exception exception) =>
        exception is IOException or UnauthorizedAccessException or System.Security.SecurityException
            or NotSupportedException or ArgumentException or InvalidDataException;
}
