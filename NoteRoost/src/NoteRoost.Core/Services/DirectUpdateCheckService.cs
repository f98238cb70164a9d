/*
 * Fetches a signed update manifest over HTTP, verifies it and compares its four-part version with
 * the running version, turning each outcome into a ManualUpdateCheckResult with a user-facing
 * status. Concurrent callers share one in-flight task guarded by _checkGate, and the running task
 * clears that slot when it finishes. Store-managed installs and a missing feed URL return before
 * any request is made. Network, timeout, JSON and verification failures all become CheckFailed,
 * while cancellation by the caller propagates as a cancelled task.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NoteRoost.Services;

public sealed class DirectUpdateCheckService(InstallationChannelService channel, UpdateManifestVerifier verifier, Uri? feedUri, Version currentVersion, HttpClient? httpClient = null) : IManualUpdateCheckService
{
    private readonly InstallationChannelService _channel = channel;
    private readonly UpdateManifestVerifier _verifier = verifier;
    private readonly Uri? _feedUri = feedUri;
    private readonly Version _currentVersion = currentVersion;
    private readonly HttpClient _http = httpClient ?? new HttpClient();
    private readonly object _checkGate = new();
    private Task<ManualUpdateCheckResult>? _inFlight;

    public Task<ManualUpdateCheckResult> CheckAsync(CancellationToken cancellationToken = default)
    {
        lock (_checkGate)
        {
            // A second caller gets the running task, so its own cancellation token has no effect
            // on the shared check.
            if (_inFlight is not null) return _inFlight;
            var task = CheckAndClearAsync(cancellationToken);
            // A task that finished synchronously, such as the store-managed or missing-feed early
            // return, is not stored; storing it would cache that result for every later call
            // because no finally would clear it again.
            if (!task.IsCompleted) _inFlight = task;
            return task;
        }
    }

    private async Task<ManualUpdateCheckResult> CheckAndClearAsync(CancellationToken cancellationToken)
    {
        if (_channel.IsStoreManaged) return new(ManualUpdateCheckState.StoreManaged, "Updates are managed by Microsoft Store.");
        if (_feedUri is null) return new(ManualUpdateCheckState.CheckFailed, "Couldn't check for updates. Try again later.");
        // A TaskCanceledException raised while the caller's token is not cancelled is treated as a
        // timeout and reported as CheckFailed; a genuine caller cancellation is not caught.
        try
        {
            using var response = await _http.GetAsync(_feedUri, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode) return new(ManualUpdateCheckState.CheckFailed, "Couldn't check for updates. Try again later.");
            var json = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Case-insensitive matching lets lower-case JSON keys bind to the record's PascalCase
            // constructor parameters.
            var manifest = JsonSerializer.Deserialize<SignedUpdateManifest>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            // The verifier's specific error is discarded, so every rejected manifest shows the
            // same generic message.
            if (manifest is null || !_verifier.TryVerify(manifest, out _)) return new(ManualUpdateCheckState.CheckFailed, "Couldn't check for updates. Try again later.");
            UpdateManifestVerifier.TryFourPartVersion(manifest.Version, out var available);
            return available > _currentVersion
                ? new(ManualUpdateCheckState.UpdateAvailable, $"ClingNote {manifest.Version} is available.", manifest)
                : new(ManualUpdateCheckState.UpToDate, "You're up to date.");
        }
        catch (HttpRequestException) { return new(ManualUpdateCheckState.CheckFailed, "Couldn't check for updates. Try again later."); }
        catch (TaskCanceledException) when (!cancellationToken.IsCancellationRequested) { return new(ManualUpdateCheckState.CheckFailed, "Couldn't check for updates. Try again later."); }
        catch (JsonException) { return new(ManualUpdateCheckState.CheckFailed, "Couldn't check for updates. Try again later."); }
        finally { lock (_checkGate) _inFlight = null; }
    }
}
