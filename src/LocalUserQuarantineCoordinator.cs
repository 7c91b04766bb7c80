namespace SylaNor.ResponseService;

/// <summary>The explicit local user consent path: preview, quarantine and restore one exact user file.</summary>
public sealed class LocalUserQuarantineCoordinator
{
    public Task<IReadOnlyDictionary<string, object?>> PreviewAsync(string path, string expectedSha256, string findingId, string callerSid, CancellationToken cancellationToken) =>
        throw new NotImplementedException("issue 8");

    public Task<BrokerReceipt> QuarantineAsync(string consentToken, string findingId, string gestureNonce, string callerSid, CancellationToken cancellationToken) =>
        throw new NotImplementedException("issue 8");

    public Task<BrokerReceipt> RestoreAsync(Guid actionId, string gestureNonce, string callerSid, CancellationToken cancellationToken) =>
        throw new NotImplementedException("issue 8");
}
