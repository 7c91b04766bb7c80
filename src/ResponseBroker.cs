using System.Linq;

namespace SylaNor.ResponseService;

/// <summary>Runs verified signed actions through their adapters and records every receipt.</summary>
public sealed class ResponseBroker
{
    private const string SchemaVersion = "sylanor-response-receipt-v1";
    private const string ExecuteOperation = "execute_action";
    private const string RestoreOperation = "restore_startup_file";
    private const string StartupCode = "PERSISTENCE_STARTUP_FILE_DISABLE";
    /// <summary>Recorded before an adapter runs, so a crash leaves a durable intent that a retry finishes.</summary>
    private const string AcceptedState = "ACCEPTED";
    private readonly DurableLedger _ledger;
    private readonly StartupContainmentAdapter _startupAdapter;
    private readonly Dictionary<string, IActionAdapter> _readOnlyAdapters;
    private readonly TimeProvider _timeProvider;
    // One action at a time: two connections racing the same action would otherwise both find it new.
    private readonly SemaphoreSlim _gate = new(1, 1);

    public ResponseBroker(DurableLedger ledger, StartupContainmentAdapter startupAdapter, IEnumerable<IActionAdapter> readOnlyAdapters, TimeProvider? timeProvider = null)
    {
        _ledger = ledger;
        _startupAdapter = startupAdapter;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _readOnlyAdapters = readOnlyAdapters.ToDictionary(adapter => adapter.ActionCode, StringComparer.Ordinal);
    }

    public async Task<BrokerReceipt> ExecuteAsync(SignedActionRequest request, CancellationToken cancellationToken)
    {
        var action = request.Action;
        // The user-file action is authorized by the local user's consent, never by a signed envelope.
        if (action.ActionCode == "USER_FILE_QUARANTINE")
            throw new AuthorizationException("USER_FILE_QUARANTINE runs only through explicit local user consent.");
        if (request.Operation == RestoreOperation)
        {
            if (action.ActionCode != StartupCode)
                throw new ContractException("Only a startup file containment can be restored.");
            return await RestoreAsync(action, _startupAdapter, cancellationToken).ConfigureAwait(false);
        }
        if (request.Operation != ExecuteOperation)
            throw new ContractException("The operation is not a signed action operation.");
        if (action.ActionCode == StartupCode)
            return await ExecuteContainmentAsync(action, _startupAdapter, cancellationToken).ConfigureAwait(false);
        if (!_readOnlyAdapters.TryGetValue(action.ActionCode, out var adapter))
            throw new ContainmentException("adapter_unavailable", "No adapter serves this action code.");
        return await ExecuteCoreAsync(action, _ => adapter.ExecuteAsync(action, cancellationToken), cancellationToken).ConfigureAwait(false);
    }

    internal Task<BrokerReceipt> ExecuteContainmentAsync(ActionEnvelope action, StartupContainmentAdapter adapter, CancellationToken cancellationToken) =>
        ExecuteCoreAsync(action, state => state?.State is "PREIMAGE_READY" or "EXECUTING"
            ? adapter.ReconcileAsync(action, state, cancellationToken)
            : adapter.ContainAsync(action, cancellationToken), cancellationToken);

    internal async Task<BrokerReceipt> RestoreAsync(ActionEnvelope action, StartupContainmentAdapter adapter, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = _ledger.ResolveKnownAction(action)
                ?? throw new ContainmentException("action_unknown", "The ledger holds no such action to restore.");
            if (state.Receipts.TryGetValue(RestoreOperation, out var existing))
                return existing.AsReplay();
            Func<Task<AdapterResult>> run = state.State switch
            {
                "EFFECTIVE" => async () => await adapter.RestoreAsync(action,
                    await adapter.ResolvePreparedAsync(action, state.Payload, cancellationToken).ConfigureAwait(false),
                    cancellationToken).ConfigureAwait(false),
                "ROLLING_BACK" or "RESTORE_MATERIALIZED" => () => adapter.ReconcileRestoreAsync(action, state, cancellationToken),
                // A crash after the final restore state was recorded left only its receipt missing.
                "RESTORED" or "RESTORE_CONFLICT" => () => Task.FromResult(Recorded(state)),
                _ => throw new ContainmentException("restore_unavailable", "The action is not in a restorable state.")
            };
            return await RecordAsync(action, RestoreOperation, run, "EFFECTIVE", "RESTORE_CONFLICT").ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    private async Task<BrokerReceipt> ExecuteCoreAsync(ActionEnvelope action, Func<LedgerActionState?, Task<AdapterResult>> run, CancellationToken cancellationToken)
    {
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var state = _ledger.Resolve(action);
            if (state is not null && state.Receipts.TryGetValue(ExecuteOperation, out var existing))
                return existing.AsReplay();
            if (state is null)
                _ledger.Append(action, AcceptedState, new Dictionary<string, object?> { ["endpoint_mutated"] = false });
            else if (state.State is not (AcceptedState or "PREIMAGE_READY" or "EXECUTING" or "EFFECTIVE" or "NO_CHANGE"))
                throw new ContainmentException("recovery_required", "The recorded action state cannot be resumed.");
            // A crash after the adapter recorded its final state left only the receipt missing.
            return await RecordAsync(action, ExecuteOperation, state?.State is "EFFECTIVE" or "NO_CHANGE"
                ? () => Task.FromResult(Recorded(state)) : () => run(state),
                AcceptedState, "PREIMAGE_READY", "NO_CHANGE").ConfigureAwait(false);
        }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// Runs one adapter step and appends its receipt. A ContainmentException becomes a failed
    /// receipt: BLOCKED when the ledger's last state is one of untouchedStates, else RECOVERY_REQUIRED.
    /// </summary>
    private async Task<BrokerReceipt> RecordAsync(ActionEnvelope action, string operation, Func<Task<AdapterResult>> run, params string[] untouchedStates)
    {
        var startedAt = _timeProvider.GetUtcNow();
        BrokerReceipt receipt;
        try
        {
            var result = await run().ConfigureAwait(false);
            receipt = new(SchemaVersion, operation, action.ActionId, action.ActionDigest, action.IdempotencyKey,
                "succeeded", result.State, startedAt, _timeProvider.GetUtcNow(), result.Values, null, null);
            _ledger.AppendReceipt(action, receipt);
        }
        catch (ContainmentException exception)
        {
            var untouched = untouchedStates.Contains(_ledger.ResolveKnownAction(action)?.State);
            // The message is fixed so no adapter detail reaches the caller; the code says what failed.
            receipt = new(SchemaVersion, operation, action.ActionId, action.ActionDigest, action.IdempotencyKey,
                "failed", untouched ? "BLOCKED" : "RECOVERY_REQUIRED", startedAt, _timeProvider.GetUtcNow(),
                new Dictionary<string, object?> { ["endpoint_mutated"] = !untouched },
                exception.Code, "The action was refused or failed; see the error code.");
            _ledger.AppendReceipt(action, receipt);
        }
        return receipt;
    }

    private static AdapterResult Recorded(LedgerActionState state) => new(state.State,
        state.Payload.EnumerateObject().ToDictionary(item => item.Name, item => (object?)item.Value.Clone(), StringComparer.Ordinal));
}
