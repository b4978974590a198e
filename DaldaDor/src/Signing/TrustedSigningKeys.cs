using System.Buffers.Text;

namespace DaldaDor.Signing;

/// <summary>
/// Resolves the Ed25519 public key that signs profile / diagnostics envelopes, by <c>key_id</c>.
///
/// <para>
/// All keys are public and public-key cryptography makes this safe: baking a published public key into
/// the client build is what lets a recipient verify an envelope with the machine offline.
/// </para>
/// </summary>
public static class TrustedSigningKeys
{
    /// <summary>
    /// The trusted raw 32-byte Ed25519 public keys, base64url-encoded, keyed by <c>key_id</c>.
    /// </summary>
    static readonly IReadOnlyDictionary<string, string> BakedInKeysBase64Url = new Dictionary<string, string>
    {
        ["0c06c8e0"] = "eK4aSJb8pZGKR0gODrRRQFcDVWXasKi_91G-VDK63UE",
        ["f4beadc9"] = "8xtGupSZ10JzyoFgpNNN3HS6mjjUOtDuLT8-1z0ErgI",
    };

    /// <summary>
    /// Used when the envelope names no key id; no entry exists under it, so a missing key id always
    /// fails with the message below.
    /// </summary>
    const string DefaultKeyId = "default";

    /// <summary>
    /// Resolves the trusted raw public key for <paramref name="keyId"/> (<c>null</c> means
    /// <c>&quot;default&quot;</c>).
    /// </summary>
    /// <exception cref="SignatureVerificationException">
    /// No trusted key is configured for the requested key id.
    /// </exception>
    public static byte[] Resolve(string? keyId)
    {
        // Lookup is an exact, case-sensitive match on the key id string.
        var id = keyId ?? DefaultKeyId;
        if (BakedInKeysBase64Url.TryGetValue(id, out var encoded))
        {
            // A fresh array is decoded on every call, so a caller changing the returned bytes
            // cannot alter a stored key.
            return Base64Url.DecodeFromChars(encoded.AsSpan());
        }

        // Fail CLOSED with a clear message naming the expected key_id, so the owner knows exactly which
        // value to set - rather than baking a throwaway/test key that would ship trust in someone other
        // than the real backend's signing key.
        throw new SignatureVerificationException(
            $"no trusted signing key configured for key_id \"{id}\" — set " +
            "DALDADOR_PROFILE_SIGNING_KEY_BASE64 to the backend's real Ed25519 public key " +
            "(base64, 32 raw bytes) before applying any profile");
    }
}
