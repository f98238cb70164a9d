using System.Text.Json;

namespace NoteRoost.Services;

/// <summary>
/// Append-only trace journal (one JSON object per line) in the diagnostics folder, kept below
/// <see cref="MaxBytes"/> by rolling to one previous file. Recording never throws.
/// </summary>
public static class CrashDiagnosticJournal
{
    public const string FileName = "crash-journal.jsonl";
    internal const long MaxBytes = 2L * 1024 * 1024;

    private static readonly object Sync = new();
    /// <summary>
    /// Resolved once on first use. If the diagnostics folder can't be resolved, null is cached and
    /// every Record returns without writing.
    /// </summary>
    private static readonly Lazy<string?> DefaultPath = new(() =>
    {
        try
        {
            return Path.Combine(NoteRoostProductInfo.DiagnosticsDirectory, FileName);
        }
        catch
        {
            return null;
        }
    });

    /// <summary>Appends one event with its named fields (ids, counts, timings: never note text).</summary>
    public static void Record(string eventName, params (string Name, object? Value)[] fields)
    {
        try
        {
            var path = DefaultPath.Value;
            if (path is null)
                return;

            // Two extra slots are for "event" and "utc". A field with either name is added
            // afterwards, so it overwrites the fixed value.
            var entry = new Dictionary<string, object?>(fields.Length + 2)
            {
                ["event"] = eventName,
                ["utc"] = DateTimeOffset.UtcNow
            };
            foreach (var (name, value) in fields)
                entry[name] = value;
            var line = JsonSerializer.Serialize(entry) + Environment.NewLine;

            // Serializes the roll and the append within this process.
            lock (Sync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                var file = new FileInfo(path);
                // Rolling replaces any earlier ".1" file, so the journal never keeps more than two
                // files, each about MaxBytes (2,097,152).
                if (file.Exists && file.Length + line.Length > MaxBytes)
                    File.Move(path, path + ".1", overwrite: true);
                File.AppendAllText(path, line);
            }
        }
        catch
        {
            // The journal must never become a second failure path.
        }
    }
}
