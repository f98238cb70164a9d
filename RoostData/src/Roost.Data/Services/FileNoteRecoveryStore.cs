using System.Text.Json;
using Roost.Core.Models;

namespace Roost.Data.Services;

/// <summary>
/// Keeps one crash-recovery snapshot per note as a JSON file under <c>&lt;data&gt;/recovery</c>,
/// independent of the database so a damaged database cannot take the snapshots with it.
/// </summary>
internal sealed class FileNoteRecoveryStore
{
    /// <summary>Name of the recovery folder inside the data directory (restored with backups).</summary>
    public const string DirectoryName = "recovery";

    private const string FileExtension = ".json";
    /// <summary>
    /// Lazy, so a null data directory is resolved once, on first use rather than at construction.
    /// </summary>
    private readonly Lazy<string> _directory;

    /// <param name="dataDirectory">The data directory; null resolves the profile's directory on first use.</param>
    public FileNoteRecoveryStore(string? dataDirectory)
    {
        _directory = new Lazy<string>(() => Path.Combine(
            string.IsNullOrWhiteSpace(dataDirectory)
                ? NoteRoostDataPaths.ResolveDataDirectory()
                : Path.GetFullPath(dataDirectory),
            DirectoryName));
    }

    /// <summary>Writes the note's current content, replacing its earlier snapshot atomically.</summary>
    public async Task WriteAsync(RoostNote note, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(note);
        Directory.CreateDirectory(_directory.Value);
        var recovery = new NoteRecovery
        {
            NoteId = note.Id,
            UpdatedUtc = DateTimeOffset.UtcNow,
            ContentFormat = note.ContentFormat,
            TextProjection = note.Text,
            FormattedContent = note.FormattedContent,
        };

        var path = PathFor(note.Id);
        // The unique name keeps concurrent writes of the same note apart. Placing it beside the
        // target keeps the move within one folder.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // CreateNew fails rather than reuse an existing file of that name.
            await using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                await JsonSerializer.SerializeAsync(stream, recovery, cancellationToken: cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
            }

            // The earlier snapshot stays in place until a fully written and flushed file replaces
            // it.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // A temporary file remains only when serializing or moving failed. After a successful
            // move it is gone.
            if (File.Exists(temporaryPath))
                File.Delete(temporaryPath);
        }
    }

    /// <summary>Removes the note's snapshot, if any.</summary>
    public Task DeleteAsync(Guid noteId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var path = PathFor(noteId);
        if (File.Exists(path))
            File.Delete(path);

        return Task.CompletedTask;
    }

    /// <summary>Lists the readable snapshots, newest first; damaged files are skipped.</summary>
    public async Task<IReadOnlyList<NoteRecovery>> ListAsync(CancellationToken cancellationToken)
    {
        if (!Directory.Exists(_directory.Value))
            return [];

        var recoveries = new List<NoteRecovery>();
        // Temporary files end in .tmp, for example <id>.json.<guid>.tmp, so this filter skips
        // them.
        foreach (var path in Directory.EnumerateFiles(_directory.Value, "*" + FileExtension))
        {
            try
            {
                await using var stream = File.OpenRead(path);
                var recovery = await JsonSerializer.DeserializeAsync<NoteRecovery>(stream, cancellationToken: cancellationToken)
                    .ConfigureAwait(false);
                // A file that parses but has no note id is skipped like a damaged one.
                if (recovery is not null && recovery.NoteId != Guid.Empty)
                    recoveries.Add(recovery);
            }
            catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
            {
                // A torn or locked snapshot must not hide the others.
            }
        }

        return recoveries.OrderByDescending(static recovery => recovery.UpdatedUtc).ToArray();
    }

    private string PathFor(Guid noteId) => Path.Combine(_directory.Value, noteId.ToString("D") + FileExtension);
}
