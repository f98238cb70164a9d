/*
 * Downloads, verifies and hands off a directly distributed installer, reporting progress through
 * State and Status. DownloadAsync runs one call at a time behind a one-slot semaphore. It streams
 * the installer a signed manifest names into a .partial file while DownloadMatchingAsync checks
 * its length and SHA-256. It then renames that file to the readiness path, revalidates it with
 * InstallerReadinessService and saves the manifest to the ready store. BeginApply proceeds only
 * from Ready with a manifest and passes that manifest to DirectUpdateApplyService; the hand-off
 * result decides whether the state stays Applying, goes back to Ready or becomes Failed.
 */
using System.Security.Cryptography;

namespace NoteRoost.Services;

public enum DirectUpdatePreparationState
{
    Idle,
    Downloading,
    Ready,
    Failed,
    Applying
}

/// <summary>
/// Downloads the installer a verified manifest names into the updates folder, checks its size and SHA-256 while it
/// arrives, revalidates it (version, Authenticode) and keeps it ready; then hands it to the updater on request.
/// A file that doesn't match is removed.
/// </summary>
public sealed class DirectUpdatePreparationController(InstallerReadinessService readiness, IReadyUpdateManifestStore readyManifest, DirectUpdateApplyService applyService)
{
    private readonly InstallerReadinessService _readiness = readiness;
    private readonly IReadyUpdateManifestStore _readyManifest = readyManifest;
    private readonly DirectUpdateApplyService _applyService = applyService;
    private readonly HttpClient _http = new();
    /// <summary>
    /// Admits one download at a time; a second caller waits instead of writing the same .partial
    /// file concurrently.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public DirectUpdatePreparationState State { get; private set; } = DirectUpdatePreparationState.Idle;
    public string? Status { get; private set; }
    public SignedUpdateManifest? Manifest { get; private set; }

    public async Task<DirectUpdatePreparationState> DownloadAsync(SignedUpdateManifest manifest, CancellationToken cancellationToken = default)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Once a hand-off has started, a new download must not replace the installer, so the
            // call returns Applying without touching anything.
            if (State == DirectUpdatePreparationState.Applying) return State;
            State = DirectUpdatePreparationState.Downloading;
            Status = $"Downloading ClingNote {manifest.Version}…";
            // Cleared before anything can fail, so BeginApply finds no manifest while a download
            // runs or after one failed.
            Manifest = null;
            if (manifest.Installer is null || !UpdateManifestVerifier.TryFourPartVersion(manifest.Version, out var version))
                return Fail("The update information is invalid.");
            var path = _readiness.InstallerPath(version!);
            // The bytes go to a .partial file beside the final path, so the readiness path only
            // receives a file that already matched the signed size and hash.
            var partial = path + ".partial";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                if (!await DownloadMatchingAsync(manifest.Installer, partial, cancellationToken).ConfigureAwait(false))
                {
                    TryDelete(partial);
                    return Fail("The downloaded update didn't match its signed description and was removed.");
                }
                File.Move(partial, path, true);
                if (_readiness.Revalidate(manifest).State != InstallerReadinessState.Ready)
                {
                    TryDelete(path);
                    return Fail("The downloaded update couldn't be verified and was removed.");
                }
                await _readyManifest.SaveAsync(manifest, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or IOException or UnauthorizedAccessException
                                       || (ex is TaskCanceledException && !cancellationToken.IsCancellationRequested))
            {
                TryDelete(partial);
                return Fail("Couldn't download the update. Try again later.");
            }
            Manifest = manifest;
            Status = $"ClingNote {manifest.Version} is ready to install.";
            return State = DirectUpdatePreparationState.Ready;
        }
        finally
        {
            // Still Downloading here only when an exception left the try early, such as the
            // caller's cancellation; marking it Failed keeps the state from sticking at
            // Downloading.
            if (State == DirectUpdatePreparationState.Downloading) Fail("The download was cancelled.");
            _gate.Release();
        }
    }

    public DirectUpdateApplyResult BeginApply(string restartExecutable)
    {
        if (State != DirectUpdatePreparationState.Ready || Manifest is null)
            return new(DirectUpdateApplyState.NotReady, "No update is ready to install.");
        State = DirectUpdatePreparationState.Applying;
        var result = _applyService.BeginHandoff(Manifest, restartExecutable, quietStartup: false);
        Status = result.Message;
        // NotReady means the installer can no longer be used: the manifest is dropped and the
        // stored ready manifest is cleared without awaiting. Any other result short of
        // HandoffStarted returns to Ready so the user can try again.
        if (result.State == DirectUpdateApplyState.NotReady)
        {
            Manifest = null;
            State = DirectUpdatePreparationState.Failed;
            _ = _readyManifest.ClearAsync();
        }
        else if (result.State != DirectUpdateApplyState.HandoffStarted)
        {
            State = DirectUpdatePreparationState.Ready;
        }
        return result;
    }

    private async Task<bool> DownloadMatchingAsync(UpdateInstaller installer, string partial, CancellationToken cancellationToken)
    {
        using var response = await _http.GetAsync(installer.Url, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The installer download returned {(int)response.StatusCode}.");
        // A Content-Length that disagrees with the signed size rejects the download before any
        // byte is written; without the header the check moves to the loop.
        if (response.Content.Headers.ContentLength is { } length && length != installer.SizeBytes) return false;
        await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        await using var target = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[81920];
        long total = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
        {
            total += read;
            // Ends the download as soon as the stream exceeds the signed size, e.g. a read that
            // takes a 1,000-byte installer's running total to 1,200 returns false right there.
            if (total > installer.SizeBytes) return false;
            hash.AppendData(buffer, 0, read);
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
        }
        // Convert.ToHexString gives uppercase hex, so the comparison ignores case. Returning
        // disposes both streams first, which lets the caller delete the .partial file.
        return total == installer.SizeBytes
            && string.Equals(Convert.ToHexString(hash.GetHashAndReset()), installer.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private DirectUpdatePreparationState Fail(string status)
    {
        Status = status;
        return State = DirectUpdatePreparationState.Failed;
    }

    private static void TryDelete(string path)
    {
        // Only IO and access errors are swallowed; a file that can't be removed is simply left on
        // disk.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
