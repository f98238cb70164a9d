/*
 * Backs the update settings view with bindable state: the install channel, the automatic-update
 * preference, the current version text and the status of the last manual check. Store-managed
 * installs turn loading, saving and checking into no-ops. Unless LoadAsync runs first,
 * AutomaticUpdatesEnabled keeps its default of true instead of the stored value.
 */
using System.Threading.Tasks;

namespace NoteRoost.Services;

public sealed class DirectUpdateSettingsController(InstallationChannelService channel, IDirectUpdatePreferenceStore preferences, IManualUpdateCheckService checker, ApplicationVersionProvider versionProvider)
{
    private readonly InstallationChannelService _channel = channel;
    private readonly IDirectUpdatePreferenceStore _preferences = preferences;
    private readonly IManualUpdateCheckService _checker = checker;
    private readonly ApplicationVersionProvider _versionProvider = versionProvider;
    public bool IsStoreManaged => _channel.IsStoreManaged;
    public bool AutomaticUpdatesEnabled { get; private set; } = true;
    public bool IsChecking { get; private set; }
    public string CurrentVersionText => $"Current version: {_versionProvider.CurrentVersion}";
    public string? StatusText { get; private set; }
    public SignedUpdateManifest? LastAvailableManifest { get; private set; }
    public async Task LoadAsync() { if (!IsStoreManaged) AutomaticUpdatesEnabled = (await _preferences.LoadAsync().ConfigureAwait(false)).AutomaticUpdatesEnabled; StatusText = null; }
    /// <summary>
    /// Saves before changing the property, so a failed save leaves the displayed setting unchanged.
    /// </summary>
    public async Task SetAutomaticUpdatesEnabledAsync(bool enabled) { if (IsStoreManaged) return; await _preferences.SaveAsync(new DirectUpdatePreference(enabled)).ConfigureAwait(false); AutomaticUpdatesEnabled = enabled; }
    /// <summary>
    /// An overlapping call returns null, just as a store-managed install does. The finally block
    /// resets IsChecking even if the checker throws, although StatusText then keeps the "Checking"
    /// text. LastAvailableManifest is cleared unless an update is available.
    /// </summary>
    public async Task<ManualUpdateCheckResult?> CheckAsync() { if (IsStoreManaged || IsChecking) return null; IsChecking = true; StatusText = "Checking for updates…"; try { var result = await _checker.CheckAsync().ConfigureAwait(false); LastAvailableManifest = result.State == ManualUpdateCheckState.UpdateAvailable ? result.Manifest : null; StatusText = result.Status; return result; } finally { IsChecking = false; } }
}
