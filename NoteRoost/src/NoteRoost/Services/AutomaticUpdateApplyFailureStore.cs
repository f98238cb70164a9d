/*
 * Keeps one optional failed version as JSON in a single file, by default under local application
 * data. Loading returns an empty state when the file is missing or holds invalid JSON; other IO
 * errors still propagate. Saving writes a ".tmp" sibling and then moves it over the file with
 * overwrite. Clearing deletes the file and ignores IO and access errors.
 */
using System.IO;
using System.Text.Json;

namespace NoteRoost.Services;

/// <summary>
/// A null FailedVersion means no failure is recorded; this is the state returned whenever nothing
/// usable is stored.
/// </summary>
public sealed record AutomaticApplyFailureState(string? FailedVersion = null);

/// <summary>Remembers the verified version that failed automatic preparation.</summary>
public interface IAutomaticApplyFailureStore
{
    Task<AutomaticApplyFailureState> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AutomaticApplyFailureState state, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

public sealed class LocalAutomaticApplyFailureStore : IAutomaticApplyFailureStore
{
    private readonly string _path;
    public LocalAutomaticApplyFailureStore(string? path = null)
        => _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NoteRoost", "update-apply-failure.json");

    public async Task<AutomaticApplyFailureState> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(_path)) return new();
            await using var stream = File.OpenRead(_path);
            // A file containing the JSON literal null deserializes to null and is also mapped to
            // an empty state.
            return await JsonSerializer.DeserializeAsync<AutomaticApplyFailureState>(stream, cancellationToken: cancellationToken).ConfigureAwait(false) ?? new();
        }
        catch (JsonException) { return new(); }
    }

    public async Task SaveAsync(AutomaticApplyFailureState state, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_path);
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var temp = _path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(state), cancellationToken).ConfigureAwait(false);
        // Overwriting in one move means a reader never sees a half-written JSON file at _path.
        File.Move(temp, _path, true);
    }

    /// <summary>
    /// Best effort: a locked or protected file stays in place without an error, and the returned
    /// task is already complete.
    /// </summary>
    public Task ClearAsync(CancellationToken cancellationToken = default)
    { try { if (File.Exists(_path)) File.Delete(_path); } catch (IOException) { } catch (UnauthorizedAccessException) { } return Task.CompletedTask; }
}
