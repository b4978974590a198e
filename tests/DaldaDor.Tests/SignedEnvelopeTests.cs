/*
 * Checks that SignedEnvelope.VerifyAndDecode accepts a payload signed with an Ed25519 key and
 * rejects a bad payload encoding, JSON that is null or malformed, and a key of the wrong size.
 * Sign builds each envelope as the base64url payload, a dot, and the base64url signature.
 */
using System.Buffers.Text;
using System.Text;
using DaldaDor.Signing;
using NSec.Cryptography;

namespace DaldaDor.Tests;

public class SignedEnvelopeTests
{
    private sealed record Payload(string Name);

    /// <summary>
    /// A new key is made once per test run, so no key material is stored.
    /// </summary>
    private static readonly Key SigningKey = Key.Create(SignatureAlgorithm.Ed25519);
    private static byte[] PublicKey => SigningKey.PublicKey.Export(KeyBlobFormat.RawPublicKey);

    private static string Sign(string json)
    {
        // The signature covers the raw UTF-8 bytes, not their base64url text.
        var payload = Encoding.UTF8.GetBytes(json);
        var signature = SignatureAlgorithm.Ed25519.Sign(SigningKey, payload);
        return Base64Url.EncodeToString(payload) + "." + Base64Url.EncodeToString(signature);
    }

    [Fact]
    public void AGoodEnvelopeDecodes()
    {
        var payload = SignedEnvelope.VerifyAndDecode<Payload>(Sign("""{"name":"quick"}"""), PublicKey);

        Assert.Equal("quick", payload.Name);
    }

    /// <summary>
    /// Each case pairs an envelope with a fragment its error message must contain: a payload
    /// segment that is not base64url, signed JSON null, and signed truncated JSON.
    /// </summary>
    public static TheoryData<string, string> Rejected()
    {
        // A wrong segment count and a signature that does not match are refused through the
        // Agent's planner (AgentTests).
        return new()
        {
            { "***." + Sign("""{"name":"quick"}""").Split('.')[1], "base64url" },
            { Sign("null"), "null" },
            { Sign("[1,2"), "not valid" },
        };
    }

    [Theory]
    [MemberData(nameof(Rejected))]
    public void BadEnvelopesAreRejected(string encoded, string reason)
    {
        var e = Assert.Throws<SignatureVerificationException>(
            () => SignedEnvelope.VerifyAndDecode<Payload>(encoded, PublicKey));

        Assert.Contains(reason, e.Message);
    }

    [Fact]
    public void AnInvalidKeyIsRejected()
    {
        var e = Assert.Throws<SignatureVerificationException>(
            () => SignedEnvelope.VerifyAndDecode<Payload>(Sign("""{"name":"quick"}"""), new byte[31]));

        Assert.Contains("invalid public key", e.Message);
    }
}
