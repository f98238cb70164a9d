/*
 * Stores one signed update manifest as JSON, by default under local application data. Loading
 * returns null when the file is missing or holds invalid JSON; other IO errors propagate. Saving
 * writes a ".tmp" sibling and then moves it over the file with overwrite. Clearing deletes the
 * file and ignores IO and access errors.
 */
using System.IO;
using System.Text.Json;

namespace NoteRoost.Services;

public sealed class LocalReadyUpdateManifestStore : IReadyUpdateManifestStore
{
    private readonly string _path;
    public LocalReadyUpdateManifestStore(string? path = null) => _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "NoteRoost", "update-ready-manifest.json");
    /// <summary>
    /// Null also comes back when the file holds the JSON literal null, so callers cannot tell a
    /// missing file from an empty one.
    /// </summary>
    public async Task<SignedUpdateManifest?> LoadAsync(CancellationToken cancellationToken = default)
    { try { if (!File.Exists(_path)) return null; await using var stream = File.OpenRead(_path); return await JsonSerializer.DeserializeAsync<SignedUpdateManifest>(stream, cancellationToken: cancellationToken).ConfigureAwait(false); } catch (JsonException) { return null; } }
    /// <summary>
    /// Creates the folder on demand, and the overwriting move replaces any previous manifest in a
    /// single step.
    /// </summary>
    public async Task SaveAsync(SignedUpdateManifest manifest, CancellationToken cancellationToken = default)
    { var directory = Path.GetDirectoryName(_path); if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory); var temp=_path+".tmp"; await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(manifest), cancellationToken).ConfigureAwait(false); File.Move(temp,_path,true); }
    public Task ClearAsync(CancellationToken cancellationToken = default) { try { if (File.Exists(_path)) File.Delete(_path); } catch (IOException) {} catch (UnauthorizedAccessException) {} return Task.CompletedTask; }
}
