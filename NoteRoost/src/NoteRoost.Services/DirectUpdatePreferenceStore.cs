/*
 * Persists the single direct-update preference as JSON in a per-user file.
 * LocalDirectUpdatePreferenceStore loads it and falls back to a fresh default, with automatic
 * updates on, when the file is absent, holds JSON null or isn't valid JSON. It saves by writing a
 * sibling temporary file and then moving that file over the target.
 */
using System.Text.Json;

namespace NoteRoost.Services;

/// <summary>The user's choice for direct updates; automatic updates are on until turned off.</summary>
public sealed record DirectUpdatePreference(bool AutomaticUpdatesEnabled = true);

public interface IDirectUpdatePreferenceStore
{
    Task<DirectUpdatePreference> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(DirectUpdatePreference preference, CancellationToken cancellationToken = default);
}

public sealed class LocalDirectUpdatePreferenceStore : IDirectUpdatePreferenceStore
{
    private readonly string _path;

    public LocalDirectUpdatePreferenceStore(string? path = null)
        => _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NoteRoost", "update-preferences.json");

    public async Task<DirectUpdatePreference> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            if (!File.Exists(_path)) return new();
            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<DirectUpdatePreference>(stream, cancellationToken: cancellationToken).ConfigureAwait(false) ?? new();
        }
        catch (JsonException) { return new(); }
    }

    public async Task SaveAsync(DirectUpdatePreference preference, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_path);
        // GetDirectoryName yields an empty result for a bare file name; no folder is created then,
        // and the file lands in the current directory.
        if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        var temp = _path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(preference), cancellationToken).ConfigureAwait(false);
        // The overwriting move replaces the old file in one step, so a write that fails part-way
        // leaves only the .tmp behind and the previous preference intact.
        File.Move(temp, _path, true);
    }
}
