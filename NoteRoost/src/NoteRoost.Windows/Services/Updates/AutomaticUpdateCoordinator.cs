/*
 * Runs the periodic automatic update check and download. AutomaticUpdatePolicy lets only one run
 * proceed at a time, gives up early for store-managed installs, disabled updates or a check made
 * within the last 24 hours, then asks the settings controller to check. After a check that does
 * not fail it saves the check time through the state store, and when an update is available it
 * downloads it through the preparation controller unless that version is already prepared. The
 * clock and state store are interfaces, so time and persistence can be replaced; the local store
 * keeps the state as JSON in a file.
 */
using System.Text.Json;

namespace NoteRoost.Services;

/// <summary>
/// The source of the current time the policy uses for due checks.
/// </summary>
public interface IAutomaticUpdateClock
{
    DateTimeOffset UtcNow { get; }
}

public sealed class SystemAutomaticUpdateClock : IAutomaticUpdateClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}

public interface IAutomaticUpdateStateStore
{
    Task<AutomaticUpdateCheckState> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(AutomaticUpdateCheckState state, CancellationToken cancellationToken = default);
}

public sealed class LocalAutomaticUpdateStateStore : IAutomaticUpdateStateStore
{
    private readonly string _path;

    /// <summary>
    /// Without a path the state lives in update-check-state.json under a NoteRoost folder in the
    /// user's local application data.
    /// </summary>
    public LocalAutomaticUpdateStateStore(string? path = null)
    {
        _path = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NoteRoost", "update-check-state.json");
    }

    public async Task<AutomaticUpdateCheckState> LoadAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // A missing file or malformed JSON yields a default state with no last check, which
            // makes the next check due; other I/O errors are not caught and reach the caller.
            if (!File.Exists(_path))
                return new AutomaticUpdateCheckState();

            await using var stream = File.OpenRead(_path);
            return await JsonSerializer.DeserializeAsync<AutomaticUpdateCheckState>(
                       stream,
                       cancellationToken: cancellationToken).ConfigureAwait(false)
                   ?? new AutomaticUpdateCheckState();
        }
        catch (JsonException)
        {
            return new AutomaticUpdateCheckState();
        }
    }

    public async Task SaveAsync(AutomaticUpdateCheckState state, CancellationToken cancellationToken = default)
    {
        var directory = Path.GetDirectoryName(_path);
        // A bare file name has no directory part, so no folder is created for it.
        if (!string.IsNullOrWhiteSpace(directory))
            Directory.CreateDirectory(directory);

        // The JSON is written to a sibling .tmp file and then moved over the real file, so an
        // interrupted write leaves the previous state file untouched.
        var temp = _path + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(state), cancellationToken)
            .ConfigureAwait(false);
        File.Move(temp, _path, overwrite: true);
    }
}

public sealed record AutomaticUpdateResult(
    AutomaticUpdateOutcome Outcome,
    SignedUpdateManifest? Manifest = null,
    string? Message = null);

public sealed class AutomaticUpdatePolicy
{
    /// <summary>
    /// A check is due once 24 hours have passed since the last one recorded, measured from the
    /// injected clock.
    /// </summary>
    public static readonly TimeSpan DueInterval = TimeSpan.FromHours(24);
    private readonly InstallationChannelService _channel;
    private readonly IDirectUpdatePreferenceStore _preferences;
    private readonly IAutomaticUpdateStateStore _state;
    private readonly DirectUpdateSettingsController _settings;
    private readonly DirectUpdatePreparationController _preparation;
    private readonly IAutomaticUpdateClock _clock;
    /// <summary>
    /// Allows one run at a time; it is entered without waiting, so an overlapping call does not
    /// queue.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public AutomaticUpdatePolicy(
        InstallationChannelService channel,
        IDirectUpdatePreferenceStore preferences,
        IAutomaticUpdateStateStore state,
        DirectUpdateSettingsController settings,
        DirectUpdatePreparationController preparation,
        IAutomaticUpdateClock? clock = null)
    {
        _channel = channel;
        _preferences = preferences;
        _state = state;
        _settings = settings;
        _preparation = preparation;
        _clock = clock ?? new SystemAutomaticUpdateClock();
    }

    public async Task<AutomaticUpdateResult> TryRunIfDueAsync(
        CancellationToken cancellationToken = default)
    {
        if (_channel.IsStoreManaged)
            return new AutomaticUpdateResult(AutomaticUpdateOutcome.StoreManaged);

        // A zero timeout means a second caller gets NotDue immediately while a run is in progress;
        // because the early returns above this line never enter the gate, the finally block only
        // releases what was taken.
        if (!await _gate.WaitAsync(0, cancellationToken).ConfigureAwait(false))
            return new AutomaticUpdateResult(AutomaticUpdateOutcome.NotDue);

        try
        {
            var preferences = await _preferences.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (!preferences.AutomaticUpdatesEnabled)
                return new AutomaticUpdateResult(AutomaticUpdateOutcome.Disabled);

            var now = _clock.UtcNow;
            var checkState = await _state.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Example: last check at 08:00 yesterday and now 07:00 gives 23 hours, under 24, so
            // NotDue; at 08:00 the difference equals 24 hours and the check proceeds.
            if (checkState.LastCheckUtc is { } lastCheck && now - lastCheck < DueInterval)
                return new AutomaticUpdateResult(AutomaticUpdateOutcome.NotDue);

            var checkResult = await _settings.CheckAsync().ConfigureAwait(false);
            // A null check result returns NotDue without saving a timestamp.
            if (checkResult is null)
                return new AutomaticUpdateResult(AutomaticUpdateOutcome.NotDue);
            // A failed check returns before the timestamp is saved, so it stays due and the next
            // tick tries again.
            if (checkResult.State == ManualUpdateCheckState.CheckFailed)
            {
                return new AutomaticUpdateResult(
                    AutomaticUpdateOutcome.CheckFailed,
                    Message: checkResult.Status);
            }

            // The time is stored before the result is inspected, so an up-to-date answer also
            // starts a fresh 24-hour window.
            await _state.SaveAsync(
                checkState with { LastCheckUtc = now },
                cancellationToken).ConfigureAwait(false);

            if (checkResult.State != ManualUpdateCheckState.UpdateAvailable
                || checkResult.Manifest is null)
            {
                return new AutomaticUpdateResult(
                    AutomaticUpdateOutcome.UpToDate,
                    Message: checkResult.Status);
            }

            // Preferences are read again after the check, so disabling automatic updates while the
            // check was running stops the download and returns the found manifest with Disabled.
            preferences = await _preferences.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (!preferences.AutomaticUpdatesEnabled)
                return new AutomaticUpdateResult(
                    AutomaticUpdateOutcome.Disabled,
                    checkResult.Manifest);

            // If the preparation controller already holds a Ready download whose version matches
            // by ordinal comparison, no second download starts.
            if (_preparation.State == DirectUpdatePreparationState.Ready &&
                string.Equals(
                    _preparation.Manifest?.Version,
                    checkResult.Manifest.Version,
                    StringComparison.Ordinal))
            {
                return new AutomaticUpdateResult(
                    AutomaticUpdateOutcome.DownloadAlreadyReady,
                    checkResult.Manifest,
                    _preparation.Status);
            }

            var prepareResult = await _preparation.DownloadAsync(checkResult.Manifest)
                .ConfigureAwait(false);

            // Ready maps to DownloadReady and any other state to DownloadFailed, both carrying the
            // preparation controller's status text.
            return prepareResult == DirectUpdatePreparationState.Ready
                ? new AutomaticUpdateResult(
                      AutomaticUpdateOutcome.DownloadReady,
                      checkResult.Manifest,
                      _preparation.Status)
                : new AutomaticUpdateResult(
                      AutomaticUpdateOutcome.DownloadFailed,
                      checkResult.Manifest,
                      _preparation.Status);
        }
        finally
        {
            _gate.Release();
        }
    }
}
