/*
 * Runs a Defender status preview end to end through the verifier and a broker, then checks the
 * ledger, the status view, replay and idempotency. It also checks that a user-file quarantine
 * action is refused before anything reaches the ledger. Each test builds its own TestSupport, so
 * ledger sequences start from zero.
 */
using SylaNor.ResponseService.Stubs;

namespace SylaNor.ResponseService.Tests;

public sealed class ResponseBrokerTests
{
    private const string Code = "DEFENDER_ACTIVE_SET_PREVIEW";

    [Fact]
    public async Task ReadOnlyActionRunsThroughVerifierAndBrokerThenReplays()
    {
        using var support = new TestSupport();
        var status = new DefenderStatusSnapshot(new DefenderComputerStatusSnapshot(true, true, true, true, true, true, true, false, 0, "1.2.3.4", false), []);
        // The broker holds only this one adapter, backed by a stub snapshot with no threats.
        var broker = support.Broker(new ReadOnlyActionAdapter(Code, new DefenderStatusProvider(new StubDefenderStatusSource(status),
            new BoundedNativeReadExecutor(TimeSpan.FromSeconds(5), ApartmentState.Unknown), support.Identity)));
        var challenge = TestSupport.NewChallenge();
        var request = support.Request(Code, new { }, challenge);

        // Verification happens before execution, the same order the other test files use.
        support.Verifier.Verify(request, challenge, TestSupport.ClientSid);
        var receipt = await broker.ExecuteAsync(request, CancellationToken.None);
        Assert.Equal(("execute_action", "succeeded", "NO_CHANGE", false), (receipt.Operation, receipt.Status, receipt.FinalState, receipt.Replayed));
        Assert.Equal(false, receipt.Result["endpoint_mutated"]);
        // One executed action leaves the ledger at sequence 2.
        Assert.Equal(2, support.Ledger.Sequence);
        var view = support.Ledger.GetActionStatus(request.Action.ActionId, request.Action.ActionDigest);
        // The status view stores the receipt under the operation name "execute_action", and the
        // stored copy equals the returned one.
        Assert.Equal(("NO_CHANGE", receipt), (view.State, view.Receipts["execute_action"]));

        // Sending the same request again returns the stored receipt marked as a replay. The
        // sequence stays at 2, so a replay writes nothing new.
        Assert.Equal(receipt.AsReplay(), await broker.ExecuteAsync(request, CancellationToken.None));
        Assert.Equal(2, support.Ledger.Sequence);
        // A fresh request that reuses the first request's idempotency key is refused with
        // IdempotencyException instead of being replayed.
        var conflicting = support.Request(Code, new { }, challenge, a => a["freshness"]!["idempotency_key"] = request.Action.IdempotencyKey);
        await Assert.ThrowsAsync<IdempotencyException>(() => broker.ExecuteAsync(conflicting, CancellationToken.None));
    }

    [Fact]
    public async Task UserFileQuarantineIsRefused()
    {
        using var support = new TestSupport();
        var request = support.Request(Code, new { }, TestSupport.NewChallenge());
        // Catalog admits no portable user-file envelope, so the action is built through the records.
        request = request with { Action = request.Action with { ActionCode = "USER_FILE_QUARANTINE" } };
        // The broker is built with no adapters and refuses the action with AuthorizationException.
        await Assert.ThrowsAsync<AuthorizationException>(() => support.Broker().ExecuteAsync(request, CancellationToken.None));
        // Sequence 0 shows the refusal wrote nothing to the ledger.
        Assert.Equal(0, support.Ledger.Sequence);
    }
}
