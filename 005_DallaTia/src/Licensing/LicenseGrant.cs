using System.Security.Cryptography;
using System.Text.Json;

namespace DallaTia.Licensing;

#pragma warning disable CA1515

/// <summary>
/// The signed document that says "this machine may use DallaTia until X".
///
/// The server builds the payload and signs it with its private key; only the signing
/// happens there. The app carries the matching public key so it can confirm the
/// signature without being able to forge one.
///
/// The wire format is <c>{base64url(payload)}.{base64url(signature)}</c>.
/// </summary>
public sealed record LicenseGrant(
    int LicenseId,
    string Email,
    string MachineId,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    int Seats = 0,
    string? Product = null)
{
    /// <summary>
    /// The ECC P-256 public half of the signing key. Built into the app deliberately:
    /// there is nothing here that can sign.
    /// </summary>
    private const string PublicKey =
        "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMb9Nb+VPg2fH9NI3/0TDyOTTNDXhDF2mHc3tqALWEhF1rdef0qICGRP7KqGCnNQpHQ0x60cW3YisPVo4nMECDQ==";

    /// <summary>
    /// Web defaults mean camelCase property names that are matched case-insensitively.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Reads a signed grant and checks both that the signature is ours and that it was
    /// issued for this machine.
    ///
    /// Returns <c>null</c> for anything wrong rather than throwing, so a damaged or
    /// forged cache is simply treated as no grant.
    /// </summary>
    public static LicenseGrant? Read(string signed, string machineId)
    {
        LicenseGrant? grant = ReadSigned<LicenseGrant>(signed);
        // The match is an exact ordinal comparison, so a grant signed for another machine is
        // discarded.
        return grant is not null && grant.MachineId == machineId ? grant : null;
    }

    internal static T? ReadSigned<T>(string signed) where T : class
    {
        // A null input leaves parts null, which the pattern below rejects.
        string[]? parts = signed?.Split('.');
        // Exactly two segments are required, so a token with extra dots is refused.
        if (parts is not { Length: 2 }) return null;

        try
        {
            byte[] payload = FromBase64Url(parts[0]);

            using var key = ECDsa.Create();
            key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);

            // ECDsa.VerifyData expects a raw r||s signature, so there is no DER step.
            if (!key.VerifyData(payload, FromBase64Url(parts[1]), HashAlgorithmName.SHA256))
            {
                return null;
            }

            // The payload is parsed only after its signature checks out, so unsigned bytes never
            // reach the deserializer.
            return JsonSerializer.Deserialize<T>(payload, Json);
        }
        catch (Exception e) when (e is FormatException
                                    or JsonException
                                    or CryptographicException)
        {
            // Only malformed-input failures become null; any other exception still propagates.
            return null;
        }
    }

    private static byte[] FromBase64Url(string text)
    {
        string padded = text.Replace('-', '+').Replace('_', '/');
        // Restores the padding that base64url drops. A 10-character segment gets (4 - 2) % 4 = 2
        // '=' characters, and a length already divisible by 4 gets none.
        return Convert.FromBase64String(padded.PadRight(padded.Length + ((4 - padded.Length % 4) % 4), '='));
    }
}

#pragma warning restore CA1515
