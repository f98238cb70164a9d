using System.Security.Cryptography;
using System.Text.Json;

namespace NoteRoost.Licensing;

/// <summary>Why a Pro lease was accepted or refused.</summary>
public enum ProLeaseValidationResult
{
    Valid,
    /// <summary>The verifier holds no lease-signing public key, so it can accept no lease.</summary>
    NoVerificationKey,
    Malformed,
    InvalidSignature,
    WrongDevice,
    Expired
}

/// <summary>The signed content of a Pro lease.</summary>
public sealed record ProLeasePayload(Guid DeviceId, DateTimeOffset ExpiresAtUtc);

/// <summary>Checks a Pro lease's signature, device and expiry.</summary>
public interface IProLeaseVerifier
{
    /// <summary>The verdict, and the payload when the lease is <see cref="ProLeaseValidationResult.Valid"/>.</summary>
    (ProLeaseValidationResult Result, ProLeasePayload? Payload) Verify(string proLease, Guid deviceId, DateTimeOffset now);
}

/// <summary>
/// Verifies a Pro lease: <c>base64url(payload JSON)</c> "." <c>base64url(ECDSA P-256 / SHA-256 signature)</c>,
/// signed by the license server over the payload bytes. The lease is accepted only when the signature checks
/// against the product's lease-signing public key, the lease names this device, and it hasn't expired.
/// The first commit holds no lease-signing public key and none is made here: the verifier the program builds
/// (<see cref="ProLeaseVerifier()"/>) has no key and refuses every lease, so Pro can't be reached in this build.
/// </summary>
public sealed class ProLeaseVerifier : IProLeaseVerifier
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly byte[]? _publicKey;

    /// <summary>The program's verifier: no lease-signing key is available, so no lease is valid.</summary>
    public ProLeaseVerifier()
        : this(null)
    {
    }

    /// <summary>A verifier for the given SubjectPublicKeyInfo (tests hand in a key of their own).</summary>
    internal ProLeaseVerifier(byte[]? subjectPublicKeyInfo)
    {
        _publicKey = subjectPublicKeyInfo;
    }

    public (ProLeaseValidationResult Result, ProLeasePayload? Payload) Verify(string proLease, Guid deviceId, DateTimeOffset now)
    {
        if (_publicKey is null)
        {
            return (ProLeaseValidationResult.NoVerificationKey, null);
        }

        // A null lease is treated as empty and reported Malformed. Exactly one dot is required, so
        // "a.b.c" is refused.
        var parts = (proLease ?? string.Empty).Split('.');
        if (parts.Length != 2 || !TryDecode(parts[0], out var payloadBytes) || !TryDecode(parts[1], out var signature))
        {
            return (ProLeaseValidationResult.Malformed, null);
        }

        try
        {
            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(_publicKey, out _);
            // The signature is checked before the payload is parsed, so unsigned JSON never
            // reaches the deserializer.
            if (!key.VerifyData(payloadBytes, signature, HashAlgorithmName.SHA256))
            {
                return (ProLeaseValidationResult.InvalidSignature, null);
            }
        }
        catch (CryptographicException)
        {
            return (ProLeaseValidationResult.InvalidSignature, null);
        }

        ProLeasePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<ProLeasePayload>(payloadBytes, JsonOptions);
        }
        catch (JsonException)
        {
            return (ProLeaseValidationResult.Malformed, null);
        }

        // An empty device id is refused even when the lease is correctly signed.
        if (payload is null || payload.DeviceId == Guid.Empty)
        {
            return (ProLeaseValidationResult.Malformed, null);
        }

        if (payload.DeviceId != deviceId)
        {
            return (ProLeaseValidationResult.WrongDevice, null);
        }

        // Expiry is exclusive: a lease whose ExpiresAtUtc equals now has already expired.
        return now >= payload.ExpiresAtUtc
            ? (ProLeaseValidationResult.Expired, null)
            : (ProLeaseValidationResult.Valid, payload);
    }

    private static bool TryDecode(string text, out byte[] bytes)
    {
        bytes = [];
        if (text.Length == 0)
        {
            return false;
        }

        // Base64url is mapped to standard base64 and padded to a multiple of four. A length of 6
        // gets 2 '=' and a length of 8 gets none. A length of 5 stays invalid and throws below.
        var base64 = text.Replace('-', '+').Replace('_', '/');
        base64 = base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '=');
        try
        {
            bytes = Convert.FromBase64String(base64);
            // A part that decodes to no bytes counts as undecodable.
            return bytes.Length > 0;
        }
        catch (FormatException)
        {
            return false;
        }
    }
}
