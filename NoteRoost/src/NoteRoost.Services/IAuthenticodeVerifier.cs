namespace NoteRoost.Services;

/// <summary>Checks a file's Authenticode signature and reads its publisher.</summary>
public interface IAuthenticodeVerifier
{
    /// <summary>
    /// The result is judged by ClingNotePublisherPolicy.IsAccepted when an installer is
    /// revalidated.
    /// </summary>
    AuthenticodeVerificationResult Verify(string path);
}
