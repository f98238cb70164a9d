namespace NoteRoost.Services;

/// <summary>Keeps the manifest of the downloaded, verified installer until it is applied at the next start.</summary>
public interface IReadyUpdateManifestStore
{
    Task<SignedUpdateManifest?> LoadAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Saved only after the installer has passed revalidation.
    /// </summary>
    Task SaveAsync(SignedUpdateManifest manifest, CancellationToken cancellationToken = default);
    /// <summary>
    /// Cleared when the hand-off finds the installer no longer ready.
    /// </summary>
    Task ClearAsync(CancellationToken cancellationToken = default);
}
