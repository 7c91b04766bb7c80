using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SylaNor.ResponseService;

/// <summary>Checks caller, challenge, scope, freshness and ES256 signatures of every request.</summary>
public sealed class SignedRequestVerifier
{
    // The same bounds ServiceIdentityRotationManager and the task policy proof apply.
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan MaximumLifetime = TimeSpan.FromMinutes(5);
    private readonly ServiceOptions _options;
    private readonly IBootIdentityProvider _bootIdentity;
    private readonly TimeProvider _timeProvider;
    private readonly Dictionary<string, RequestKey> _keys = new(StringComparer.Ordinal);

    public SignedRequestVerifier(ServiceOptions options, IBootIdentityProvider bootIdentity, TimeProvider? timeProvider = null)
    {
        _options = options;
        _bootIdentity = bootIdentity;
        _timeProvider = timeProvider ?? TimeProvider.System;
        foreach (var key in options.SigningKeys)
        {
            if (!_keys.TryAdd(key.KeyId, new RequestKey(key.Purpose, key.Subject, key.Active, ImportPublicKey(key.PublicKeyPem))))
                throw new InvalidOperationException("Request signing key ids must be unique.");
        }
    }

    public void VerifyCallerAndChallenge(string requestChallenge, string expectedChallenge, string callerSid)
    {
        var challengeMatches = CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(requestChallenge), Encoding.UTF8.GetBytes(expectedChallenge));
        // With no or several enrolled SIDs there is no single desktop to match, so every caller is refused.
        if (!challengeMatches || _options.AllowedClientSids.Length != 1
            || !string.Equals(_options.AllowedClientSids[0], callerSid, StringComparison.OrdinalIgnoreCase))
            throw new AuthorizationException("The caller or challenge does not belong to this enrolled session.");
    }

    public void Verify(SignedActionRequest request, string expectedChallenge, string callerSid)
    {
        VerifyCallerAndChallenge(request.Challenge, expectedChallenge, callerSid);
        var action = request.Action;
        if (action.TenantId != _options.TenantId || action.DeviceId != _options.DeviceId
            || action.PolicyVersion != _options.PolicyVersion)
            throw new AuthorizationException("The action is not scoped to this enrollment.");
        var execute = request.Operation == "execute_action";
        if (!execute && request.Operation != "restore_startup_file")
            throw new AuthorizationException("The operation is not a signed action operation.");
        var payload = request.SignaturePayload();
        // Every signature must verify, so an unverifiable one cannot ride along beside a valid one.
        if (request.Signatures.Any(item => item.Purpose is not ("proposal" or "approval") || !VerifySignature(item, payload, item.Purpose, null))
            || !request.Signatures.Any(item => item.Purpose == "proposal"))
            throw new AuthorizationException("The request lacks a valid proposal signature or carries an invalid one.");
        var now = _timeProvider.GetUtcNow();
        // A restore re-sends the original action long after its windows and perhaps after a reboot;
        // the signatures over this connection's fresh challenge are its freshness.
        if (action.RiskClass == RiskClass.R1 || action.ApprovalRule == "per_action")
        {
            if (!request.Signatures.Any(item => item.Purpose == "approval") || action.Approval is null
                || action.Approval.ActionDigest != action.ActionDigest
                || execute && (action.Approval.IssuedAt > now + ClockSkew || action.Approval.ExpiresAt <= now))
                throw new AuthorizationException("A current per-action approval of this exact action is required.");
        }
        if (execute && (action.BootId != _bootIdentity.CurrentBootId || action.IssuedAt > now + ClockSkew
            || action.ExpiresAt <= now || action.ExpiresAt - action.IssuedAt > MaximumLifetime))
            throw new AuthorizationException("The action is not fresh for this boot.");
    }

    public void VerifyIdentityRotation(ServiceIdentityRotationRequest request, string expectedChallenge, string callerSid, string deviceId) =>
        VerifyRotationSignature(request.Challenge, request.Signature, request.SignaturePayload(), expectedChallenge, callerSid, deviceId);

    public void VerifyIdentityRotationAcknowledgement(ServiceIdentityRotationAcknowledgementRequest request, string expectedChallenge, string callerSid, string deviceId) =>
        VerifyRotationSignature(request.Challenge, request.Signature, request.SignaturePayload(), expectedChallenge, callerSid, deviceId);

    private void VerifyRotationSignature(string challenge, RequestSignature signature, byte[] payload,
        string expectedChallenge, string callerSid, string deviceId)
    {
        VerifyCallerAndChallenge(challenge, expectedChallenge, callerSid);
        if (!VerifySignature(signature, payload, "identity_rotation", deviceId))
            throw new AuthorizationException("The request is not signed by this device's identity rotation key.");
    }

    /// <summary>Only an active key of exactly the signature's purpose (and subject, when given) counts.</summary>
    private bool VerifySignature(RequestSignature signature, byte[] payload, string purpose, string? subject)
    {
        if (signature.Algorithm != "ES256" || signature.Purpose != purpose || signature.Signature.Length != 64
            || !_keys.TryGetValue(signature.KeyId, out var key) || !key.Active || key.Purpose != purpose
            || subject is not null && key.Subject != subject)
            return false;
        using var ecdsa = ECDsa.Create();
        ecdsa.ImportSubjectPublicKeyInfo(key.SubjectPublicKeyInfo, out _);
        return ecdsa.VerifyData(payload, signature.Signature, HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    private static byte[] ImportPublicKey(string pem)
    {
        // Signing power must never sit on the endpoint, so a private key in the options is refused.
        if (string.IsNullOrWhiteSpace(pem) || pem.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Request signing keys must be public P-256 keys.");
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            if (ecdsa.ExportParameters(false).Curve.Oid.Value != ECCurve.NamedCurves.nistP256.Oid.Value)
                throw new InvalidOperationException("Request signing keys must be P-256 keys.");
            return ecdsa.ExportSubjectPublicKeyInfo();
        }
        catch (Exception exception) when (exception is CryptographicException or ArgumentException)
        {
            throw new InvalidOperationException("A request signing key is invalid.", exception);
        }
    }

    private sealed record RequestKey(string Purpose, string Subject, bool Active, byte[] SubjectPublicKeyInfo);
}
