/*
 * Checks that the signed request verifier refuses each way a request can be wrong. The cases are
 * the session challenge, the client SID, the tenant, the key, the key's purpose, the signature
 * bytes and the freshness window, plus the extra approval a per-action R1 request needs. Each case
 * changes a single field of an otherwise valid request.
 */
namespace SylaNor.ResponseService.Tests;

public sealed class SignedRequestVerifierTests
{
    private const string Code = "DEFENDER_ACTIVE_SET_PREVIEW";

    [Fact]
    public void RefusesWrongSessionScopeKeySignatureOrFreshness()
    {
        using var support = new TestSupport();
        var challenge = TestSupport.NewChallenge();
        var request = support.Request(Code, new { }, challenge);
        var payload = request.SignaturePayload();
        // The defaults are the original challenge and the client SID, so each call changes only
        // what it names.
        void Denied(SignedActionRequest value, string? expected = null, string sid = TestSupport.ClientSid) =>
            Assert.Throws<AuthorizationException>(() => support.Verifier.Verify(value, expected ?? challenge, sid));
        // Re-signs the unchanged payload with a different key and purpose, so only the signer
        // varies.
        SignedActionRequest SignedBy(string keyId, string purpose) => request with { Signatures = [support.Sign(payload, keyId, purpose)] };

        // A lower-cased client SID is still accepted.
        support.Verifier.Verify(request, challenge, TestSupport.ClientSid.ToLowerInvariant());
        Denied(request, TestSupport.NewChallenge());
        Denied(request, sid: "S-1-5-21-1000-2000-3000-1002");
        Denied(support.Request(Code, new { }, challenge, a => a["tenant_id"] = "tenant-2"));
        Denied(request with { Signatures = [support.Sign(payload, "proposal-1", "proposal") with { KeyId = "unknown-1" }] });
        // proposal-0 is refused for the proposal purpose, while proposal-1 is accepted.
        Denied(SignedBy("proposal-0", "proposal"));
        // Approval and rotation keys cannot sign for the proposal purpose, and an approval-only
        // signature is also refused.
        Denied(SignedBy("approval-1", "proposal"));
        Denied(SignedBy("rotation-1", "proposal"));
        Denied(SignedBy("approval-1", "approval"));
        var forged = support.Sign(payload, "proposal-1", "proposal");
        // Flipping one bit of a genuine signature makes it fail verification.
        forged.Signature[0] ^= 1;
        Denied(request with { Signatures = [forged] });
        // A valid signature set plus one forged extra signature is still refused.
        Denied(request with { Signatures = [.. request.Signatures, forged with { Purpose = "approval" }] });
        Denied(support.Request(Code, new { }, challenge, a => a["freshness"]!["boot_id"] = "boot-2"));
        // issued_at three minutes ahead of the clock is refused, and so is expires_at six minutes
        // ahead.
        Denied(support.Request(Code, new { }, challenge, a => a["freshness"]!["issued_at"] =
            DurableLedger.FormatTimestamp(support.Time.GetUtcNow().AddMinutes(3))));
        Denied(support.Request(Code, new { }, challenge, a => a["freshness"]!["expires_at"] =
            DurableLedger.FormatTimestamp(support.Time.GetUtcNow().AddMinutes(6))));
        // A restore re-sends the original action: neither its window nor its boot is checked.
        var restore = support.Request(Code, new { }, challenge, a => a["freshness"]!["boot_id"] = "boot-2", "restore_startup_file");
        // Ten minutes later the original request is refused as stale, while the restore request is
        // still accepted.
        support.Time.Advance(TimeSpan.FromMinutes(10));
        Denied(request);
        support.Verifier.Verify(restore, challenge, TestSupport.ClientSid);
    }

    [Fact]
    public void PerActionActionNeedsACurrentApprovalOfItsDigest()
    {
        using var support = new TestSupport();
        var challenge = TestSupport.NewChallenge();
        var request = support.Request(Code, new { }, challenge);
        var payload = request.SignaturePayload();
        var now = support.Time.GetUtcNow();
        // A five-minute approval bound to this action's digest.
        var approval = new ApprovalContract(Guid.NewGuid(), "analyst-1", "analyst", now, now.AddMinutes(5),
            "approval-nonce-0123456789abcdef", request.Action.ActionDigest);
        var proposal = support.Sign(payload, "proposal-1", "proposal");
        var approve = support.Sign(payload, "approval-1", "approval");
        // Catalog admits no portable R1 envelope, so the R1 request is built through the records.
        SignedActionRequest R1(ApprovalContract? value, params RequestSignature[] signatures) => request with
        {
            Action = request.Action with { RiskClass = RiskClass.R1, ApprovalRule = "per_action", Approval = value! },
            Signatures = signatures
        };
        void Denied(SignedActionRequest value) =>
            Assert.Throws<AuthorizationException>(() => support.Verifier.Verify(value, challenge, TestSupport.ClientSid));

        // An R1 per-action request passes only with both the proposal signature and the approval
        // signature.
        support.Verifier.Verify(R1(approval, proposal, approve), challenge, TestSupport.ClientSid);
        Denied(R1(approval, proposal));
        // A null approval is refused even when both signatures are present.
        Denied(R1(null, proposal, approve));
        Denied(R1(approval with { ActionDigest = new string('0', 64) }, proposal, approve));
        // An approval expiring exactly now already counts as expired.
        Denied(R1(approval with { ExpiresAt = now }, proposal, approve));
    }
}
