/*
 * Checks a file's Authenticode signature through WinVerifyTrust, with no UI and no revocation
 * checking. It then reads the signing certificate's subject for its CN, O and C attributes. Verify
 * reports failure on non-Windows, for a missing file, for any nonzero WinVerifyTrust status (kept
 * in WindowsError) and when the certificate cannot be read. Both structures are marshaled into
 * unmanaged memory for the call and freed in a finally block. The policy class accepts a result
 * only when it passed verification and all three attributes match a fixed publisher exactly.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace NoteRoost.Services;

public sealed record AuthenticodePublisher(string CommonName, string Organization, string Country);

public sealed record AuthenticodeVerificationResult(
    bool IsTrusted,
    AuthenticodePublisher? Publisher = null,
    int? WindowsError = null);

public sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    /// <summary>
    /// A readonly field cannot be passed by ref, so VerifyWindowsTrust copies it into a local
    /// before the call.
    /// </summary>
    private static readonly Guid WinTrustActionGenericVerifyV2 =
        new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [In] ref Guid pgActionId, IntPtr trustData);

    /// <summary>
    /// The Unicode CharSet and LPWStr make StructureToPtr allocate a native wide-string copy of the
    /// path; DestroyStructure releases it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructureSize;
        [MarshalAs(UnmanagedType.LPWStr)] public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;

        public WinTrustFileInfo(string filePath)
        {
            // Set to the marshaled size, not the managed size, since the native side reads the
            // unmanaged copy.
            StructureSize = (uint)Marshal.SizeOf<WinTrustFileInfo>();
            FilePath = filePath;
            FileHandle = IntPtr.Zero;
            KnownSubject = IntPtr.Zero;
        }
    }

    /// <summary>
    /// Holds only integers and pointers; FileInfo must point at unmanaged memory that stays
    /// allocated until WinVerifyTrust returns.
    /// </summary>
    private struct WinTrustData
    {
        public uint StructureSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr FileInfo;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;

        public WinTrustData(IntPtr fileInfo)
        {
            StructureSize = (uint)Marshal.SizeOf<WinTrustData>();
            PolicyCallbackData = IntPtr.Zero;
            SipClientData = IntPtr.Zero;
            UiChoice = 2; // WTD_UI_NONE.
            // Zero requests no revocation checking, so revoked certificates are not detected here.
            RevocationChecks = 0;
            UnionChoice = 1; // WTD_CHOICE_FILE.
            FileInfo = fileInfo;
            // Zero keeps no verification state, so no second call is needed to release it.
            StateAction = 0;
            StateData = IntPtr.Zero;
            UrlReference = IntPtr.Zero;
            ProviderFlags = 0;
            UiContext = 0;
            SignatureSettings = IntPtr.Zero;
        }
    }

    public AuthenticodeVerificationResult Verify(string path)
    {
        if (!OperatingSystem.IsWindows() || !File.Exists(path))
            return new AuthenticodeVerificationResult(false);

        var trustResult = VerifyWindowsTrust(path);
        // Any nonzero status counts as failure; the raw code is kept for the caller.
        if (trustResult != 0)
            return new AuthenticodeVerificationResult(false, WindowsError: trustResult);

        try
        {
            // Reads the signer certificate separately from the trust check; an unreadable
            // signature throws CryptographicException, handled below.
            using var embeddedCertificate = X509Certificate.CreateFromSignedFile(path);
            using var certificate = new X509Certificate2(embeddedCertificate);
            // Publisher is null when an attribute is missing or repeated, even with IsTrusted
            // true; the policy then rejects the result.
            return new AuthenticodeVerificationResult(true, ReadPublisher(certificate));
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return new AuthenticodeVerificationResult(false);
        }
    }

    private static int VerifyWindowsTrust(string path)
    {
        var fileInfo = new WinTrustFileInfo(path);
        var fileInfoPointer = IntPtr.Zero;
        var trustDataPointer = IntPtr.Zero;
        try
        {
            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, fDeleteOld: false);
            var trustData = new WinTrustData(fileInfoPointer);
            trustDataPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataPointer, fDeleteOld: false);
            var action = WinTrustActionGenericVerifyV2;
            return WinVerifyTrust(IntPtr.Zero, ref action, trustDataPointer);
        }
        finally
        {
            // Frees in reverse order of allocation. A pointer still zero after an early throw is
            // skipped.
            if (trustDataPointer != IntPtr.Zero)
            {
                Marshal.DestroyStructure<WinTrustData>(trustDataPointer);
                Marshal.FreeHGlobal(trustDataPointer);
            }

            if (fileInfoPointer != IntPtr.Zero)
            {
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }
    }

    private static AuthenticodePublisher? ReadPublisher(X509Certificate2 certificate)
    {
        var commonName = ReadSubjectAttribute(certificate.Subject, "CN");
        var organization = ReadSubjectAttribute(certificate.Subject, "O");
        var country = ReadSubjectAttribute(certificate.Subject, "C");
        return commonName is null || organization is null || country is null
            ? null
            : new AuthenticodePublisher(commonName, organization, country);
    }

    private static string? ReadSubjectAttribute(string subject, string expectedName)
    {
        string? found = null;
        foreach (var part in SplitSubject(subject))
        {
            var separator = part.IndexOf('=');
            if (separator <= 0)
                continue;

            // Names are trimmed and compared ignoring case, so " cn " matches "CN".
            if (!part[..separator].Trim().Equals(expectedName, StringComparison.OrdinalIgnoreCase))
                continue;

            // Duplicate attributes are ambiguous; never choose one by position.
            if (found is not null)
                return null;

            // Values are trimmed but escapes and quotes are kept as they appear, so "A\, B" keeps
            // its backslash.
            found = part[(separator + 1)..].Trim();
        }

        return found;
    }

    /// <summary>
    /// Splits on commas not preceded by a backslash. Example: "CN=A\, B, O=C" yields "CN=A\, B" and
    /// " O=C".
    /// </summary>
    private static IEnumerable<string> SplitSubject(string subject)
    {
        var start = 0;
        var escaped = false;
        for (var index = 0; index < subject.Length; index++)
        {
            if (escaped)
            {
                escaped = false;
                continue;
            }

            if (subject[index] == '\\')
                escaped = true;
            else if (subject[index] == ',')
            {
                yield return subject[start..index];
                start = index + 1;
            }
        }

        // The final segment is always yielded. An empty subject yields one empty part, which has
        // no '=' and is skipped.
        yield return subject[start..];
    }
}

public static class ClingNotePublisherPolicy
{
    /// <summary>
    /// Compared ordinally, so the certificate's trimmed values must match case and spacing exactly.
    /// </summary>
    public static readonly AuthenticodePublisher Expected =
        new("Alex Sample", "Alex Sample", "US");

    /// <summary>
    /// A result is rejected unless verification passed and all three attributes were each found
    /// exactly once and match.
    /// </summary>
    public static bool IsAccepted(AuthenticodeVerificationResult result) =>
        result.IsTrusted
        && result.Publisher is not null
        && string.Equals(result.Publisher.CommonName, Expected.CommonName, StringComparison.Ordinal)
        && string.Equals(result.Publisher.Organization, Expected.Organization, StringComparison.Ordinal)
        && string.Equals(result.Publisher.Country, Expected.Country, StringComparison.Ordinal);
}
