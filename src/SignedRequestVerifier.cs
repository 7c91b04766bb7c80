namespace SylaNor.ResponseService;

/// <summary>Checks caller, challenge, scope, freshness and ES256 signatures of every request.</summary>
public sealed class SignedRequestVerifier
{
    public SignedRequestVerifier(ServiceOptions options, IBootIdentityProvider bootIdentity, TimeProvider? timeProvider = null) =>
        throw new NotImplementedException("issue 4");

    public void VerifyCallerAndChallenge(string requestChallenge, string expectedChallenge, string callerSid) =>
        throw new NotImplementedException("issue 4");

    public void Verify(SignedActionRequest request, string expectedChallenge, string callerSid) =>
        throw new NotImplementedException("issue 4");

    public void VerifyIdentityRotation(ServiceIdentityRotationRequest request, string expectedChallenge, string callerSid, string deviceId) =>
        throw new NotImplementedException("issue 4");

    public void VerifyIdentityRotationAcknowledgement(ServiceIdentityRotationAcknowledgementRequest request, string expectedChallenge, string callerSid, string deviceId) =>
        throw new NotImplementedException("issue 4");
}
