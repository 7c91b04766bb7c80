namespace SylaNor.ResponseService;

/// <summary>Runs verified signed actions through their adapters and records every receipt.</summary>
public sealed class ResponseBroker
{
    public ResponseBroker(DurableLedger ledger, StartupContainmentAdapter startupAdapter, IEnumerable<IActionAdapter> readOnlyAdapters, TimeProvider? timeProvider = null) =>
        throw new NotImplementedException("issue 4");

    public Task<BrokerReceipt> ExecuteAsync(SignedActionRequest request, CancellationToken cancellationToken) =>
        throw new NotImplementedException("issue 4");
}
