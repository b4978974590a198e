using System.Buffers.Text;
using System.Text.Json;
using NSec.Cryptography;
using DaldaDor.Api;

namespace DaldaDor.Signing;

/// <summary>
/// Verifies a signed <c>payload.signature</c> envelope and returns its decoded payload.
///
/// <para>
/// <b>The payload bytes are the input to the deserializer, not a re-serialization of an
/// already-decoded object.</b> The bytes this verifies against are the exact ones carried in the
/// envelope's payload segment (base64url-decoded). A re-serialization is not byte-identical (key
/// order, quoting and null handling may all differ), so a signature over a re-derived string could
/// never verify against the original.
/// </para>
///
/// <para>
/// A malformed envelope, an unusable public key, a mismatched signature, or a payload that is not
/// valid is rejected with <see cref="SignatureVerificationException"/> and the caller applies nothing.
/// </para>
/// </summary>
public static class SignedEnvelope
{
    /// <summary>
    /// Verifies an encoded envelope (<c>base64url(payload) + "." + base64url(signature)</c>, exactly two
    /// segments) against <paramref name="publicKeyBytes"/>, deserializes the payload field.
    /// </summary>
    /// <exception cref="SignatureVerificationException">
    /// The encoding is malformed, or the Ed25519 signature does not match (including when
    /// <paramref name="publicKeyBytes"/> is itself not a valid 32-byte public key - a key you cannot
    /// even verify against is not a key you trust), or the verified payload cannot be deserialized.
    /// </exception>
    public static T VerifyAndDecode<T>(string encoded, ReadOnlySpan<byte> publicKeyBytes)
    {
        // A dot inside either segment, or none at all, gives a count other than two and is
        // rejected before any decoding.
        var segments = encoded.Split('.');
        if (segments.Length != 2)
        {
            throw new SignatureVerificationException(
                $"expected \"payload.signature\", got {segments.Length} segment(s)");
        }

        byte[] payloadBytes;
        byte[] signatureBytes;
        try
        {
            // Both segments are decoded before the key is imported, so a malformed envelope is
            // reported as such even when the key is also bad.
            payloadBytes = Base64Url.DecodeFromChars(segments[0].AsSpan());
            signatureBytes = Base64Url.DecodeFromChars(segments[1].AsSpan());
        }
        catch (FormatException ex)
        {
            throw new SignatureVerificationException($"malformed base64url segment: {ex.Message}");
        }

        var algorithm = SignatureAlgorithm.Ed25519;
        PublicKey publicKey;
        try
        {
            // Only a raw 32-byte Ed25519 key is accepted; a wrong length surfaces here as a
            // rejection rather than as a failed verification.
            publicKey = PublicKey.Import(algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey);
        }
        catch (Exception ex) when (ex is ArgumentException or FormatException)
        {
            throw new SignatureVerificationException($"invalid public key: {ex.Message}");
        }

        // Verification runs over the decoded payload bytes exactly as carried, never over anything
        // re-serialized from them.
        if (!algorithm.Verify(publicKey, payloadBytes, signatureBytes))
        {
            throw new SignatureVerificationException(
                "signature does not match — refusing to trust this payload");
        }

        // Deserialization happens only after the signature matched, so unverified bytes never
        // reach the JSON reader.
        try
        {
            // A payload of literal JSON null verifies but yields no value; it is rejected rather
            // than returned as null.
            return JsonSerializer.Deserialize<T>(payloadBytes, ApiClient.JsonOptions)
                   ?? throw new SignatureVerificationException("signature verified but payload deserialized to null");
        }
        catch (JsonException ex)
        {
            throw new SignatureVerificationException($"signature verified but payload is not valid: {ex.Message}");
        }
    }
}
