/*
 * Tests service identity rotation. A signed rotation request installs a new key and requires a
 * restart; after the identity is reloaded, a signed acknowledgement naming the new key and
 * generation is accepted. Each request is built, signed over its payload, serialized and parsed
 * again, so it goes through the same parser as real input. Refusals must leave no restart pending.
 */
using System.Security.Cryptography;

namespace SylaNor.ResponseService.Tests;

public sealed class IdentityRotationTests
{
    /// <summary>
    /// Each request is built first with this signature and then copied with the real one. The
    /// result verifies, so the signed payload does not include the signature.
    /// </summary>
    private static readonly RequestSignature Unsigned = new("rotation-1", "identity_rotation", "ES256", new byte[64]);

    [Fact]
    public void RotateThenAcknowledgeAfterTheRestart()
    {
        using var support = new TestSupport();
        var challenge = TestSupport.NewChallenge();
        var receipt = Manager(support, support.Identity).Rotate(Rotation(support, challenge), challenge, TestSupport.ClientSid, sandbox: true);
        Assert.True(receipt.RestartRequired && support.Identity.RestartRequired);
        Assert.Equal(2, receipt.Generation);

        // Reloading from the same options shows that the new key id was persisted.
        var restarted = ServiceIdentity.LoadOrCreate(support.Options, support.Protector, sandbox: true, support.Time);
        Assert.Equal(receipt.CurrentKeyId, restarted.KeyId);
        var now = support.Time.GetUtcNow();
        // The acknowledgement is bound to generation 2 and to a SHA-256 of the identity pin file
        // as it stands after the rotation.
        var request = new ServiceIdentityRotationAcknowledgementRequest(Guid.NewGuid(), challenge, "tenant-1", "device-1", restarted.KeyId, 2,
            Hex.Lower(SHA256.HashData(File.ReadAllBytes(support.Options.IdentityPinPath))), now, now.AddMinutes(5), "ack-nonce-0123456789abcdef", Unsigned);
        request = ServiceIdentityRotationAcknowledgementRequest.Parse(
            (request with { Signature = support.Sign(request.SignaturePayload(), "rotation-1", "identity_rotation") }).Serialize());
        var acknowledged = Manager(support, restarted).Acknowledge(request, challenge, TestSupport.ClientSid, sandbox: true);
        Assert.Equal((2L, restarted.KeyId, true), (acknowledged.Generation, acknowledged.CurrentKeyId, acknowledged.HighWaterAcknowledged));
    }

    [Fact]
    public void RefusesAnotherKeyOrAStaleRequest()
    {
        using var support = new TestSupport();
        var challenge = TestSupport.NewChallenge();
        var manager = Manager(support, support.Identity);
        // The request is signed with the proposal key rather than the rotation key, so it is
        // refused.
        Assert.Throws<AuthorizationException>(() => manager.Rotate(Rotation(support, challenge, "proposal-1"), challenge, TestSupport.ClientSid, true));
        var stale = Rotation(support, challenge);
        // The request expires five minutes after issue, so moving the clock six minutes on makes
        // it stale.
        support.Time.Advance(TimeSpan.FromMinutes(6));
        Assert.Throws<AuthorizationException>(() => manager.Rotate(stale, challenge, TestSupport.ClientSid, true));
        // Neither refusal left a restart pending.
        Assert.False(support.Identity.RestartRequired);
    }

    private static ServiceIdentityRotationManager Manager(TestSupport support, ServiceIdentity identity) =>
        new(support.Options, support.Verifier, identity, support.Time);

    private static ServiceIdentityRotationRequest Rotation(TestSupport support, string challenge, string keyId = "rotation-1")
    {
        var now = support.Time.GetUtcNow();
        var request = new ServiceIdentityRotationRequest(Guid.NewGuid(), challenge, "tenant-1", "device-1", support.Identity.KeyId,
            support.Identity.Generation, now, now.AddMinutes(5), now.AddDays(1), "rotation-nonce-0123456789abcdef", Unsigned);
        return ServiceIdentityRotationRequest.Parse(
            (request with { Signature = support.Sign(request.SignaturePayload(), keyId, "identity_rotation") }).Serialize());
    }
}
