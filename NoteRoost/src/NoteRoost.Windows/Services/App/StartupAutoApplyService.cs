/*
 * Decides at startup whether a downloaded, ready update should be installed, stepping through
 * gates in order: install channel, stored manifest, version, user preference, earlier failure and
 * installer revalidation. Each gate that fails returns a distinct outcome without going further.
 * Just before handing off to the installer it records the candidate version as failed, and that
 * record is cleared only when a later start finds the installed version has caught up. An update
 * whose handoff never completes is therefore not retried on every launch.
 */
namespace NoteRoost.Services;

public sealed class StartupAutoApplyService
{
    private readonly InstallationChannelService channel;
    private readonly IDirectUpdatePreferenceStore preferences;
    private readonly IReadyUpdateManifestStore readyManifest;
    private readonly IAutomaticApplyFailureStore failures;
    private readonly InstallerReadinessService readiness;
    private readonly DirectUpdateApplyService applyService;
    private readonly ApplicationVersionProvider versionProvider;

    public StartupAutoApplyService(
        InstallationChannelService channel,
        IDirectUpdatePreferenceStore preferences,
        IReadyUpdateManifestStore readyManifest,
        IAutomaticApplyFailureStore failures,
        InstallerReadinessService readiness,
        DirectUpdateApplyService applyService,
        ApplicationVersionProvider versionProvider)
    {
        this.channel = channel;
        this.preferences = preferences;
        this.readyManifest = readyManifest;
        this.failures = failures;
        this.readiness = readiness;
        this.applyService = applyService;
        this.versionProvider = versionProvider;
    }

    public async Task<StartupAutoApplyResult> TryRunAsync(
        string restartExecutable,
        bool quietStartup,
        CancellationToken cancellationToken = default)
    {
        // Store-managed installs are updated by the store, so nothing here touches their manifest
        // or failure record.
        if (channel.IsStoreManaged)
            return new StartupAutoApplyResult(StartupAutoApplyOutcome.StoreManaged);

        var manifest = await readyManifest.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (manifest is null)
            return new StartupAutoApplyResult(StartupAutoApplyOutcome.NoReadyUpdate);

        if (!UpdateManifestVerifier.TryFourPartVersion(manifest.Version, out var candidateVersion)
            || candidateVersion <= versionProvider.CurrentVersion)
        {
            // A manifest that is not newer is stale and is removed; this is also the path a
            // successful install takes on its next start, which is why a failure record naming
            // that version is cleared with it.
            await readyManifest.ClearAsync(cancellationToken).ConfigureAwait(false);
            var stale = await failures.LoadAsync(cancellationToken).ConfigureAwait(false);
            if (stale.FailedVersion == manifest.Version)
                await failures.ClearAsync(cancellationToken).ConfigureAwait(false);
            return new StartupAutoApplyResult(StartupAutoApplyOutcome.NotNewer, manifest.Version);
        }

        var preference = await preferences.LoadAsync(cancellationToken).ConfigureAwait(false);
        if (!preference.AutomaticUpdatesEnabled)
            return new StartupAutoApplyResult(StartupAutoApplyOutcome.Disabled, manifest.Version);

        var failureState = await failures.LoadAsync(cancellationToken).ConfigureAwait(false);
        // A match means an earlier start already wrote the marker for this exact version and did
        // not end up on it, so the user is told to restart instead of the handoff being tried
        // again.
        if (failureState.FailedVersion == manifest.Version)
            return new StartupAutoApplyResult(
                StartupAutoApplyOutcome.PreviouslyFailed,
                manifest.Version,
                "Automatic update couldn't be completed. Restart ClingNote to try again.");

        // The installer is checked again immediately before use; anything other than Ready stops
        // the apply.
        if (readiness.Revalidate(manifest).State != InstallerReadinessState.Ready)
            return new StartupAutoApplyResult(StartupAutoApplyOutcome.RevalidationFailed, manifest.Version);

        // The marker is written before the handoff so that if the process ends mid-install and the
        // next start still runs the old version, the check above reports PreviouslyFailed.
        await failures.SaveAsync(
            new AutomaticApplyFailureState(manifest.Version),
            cancellationToken).ConfigureAwait(false);
        var result = applyService.BeginHandoff(manifest, restartExecutable, quietStartup);
        // Every state other than HandoffStarted is reported as HandoffFailed with a fixed message,
        // and the marker written above stays in place.
        return result.State switch
        {
            DirectUpdateApplyState.HandoffStarted => new StartupAutoApplyResult(
                StartupAutoApplyOutcome.HandoffStarted,
                manifest.Version,
                result.Message),
            _ => new StartupAutoApplyResult(
                StartupAutoApplyOutcome.HandoffFailed,
                manifest.Version,
                "Automatic update couldn't be completed. Restart ClingNote to try again.")
        };
    }
}
