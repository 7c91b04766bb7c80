/*
 * Immutable records carry broker receipts, ledger action state, a status view of an action and a
 * sealed ledger head; they hold data only, and the receipt's replay copy is their only behaviour.
 */
using System.Text.Json;

namespace SylaNor.ResponseService;

/// <summary>
/// Result for a semantic intent.
/// </summary>
public sealed record BrokerReceipt(
    string SchemaVersion,
    string Operation,
    Guid ActionId,
    string ActionDigest,
    string IdempotencyKey,
    string Status,
    string FinalState,
    DateTimeOffset StartedAt,
    DateTimeOffset CompletedAt,
    IReadOnlyDictionary<string, object?> Result,
    string? ErrorCode,
    string? ErrorMessage,
    bool Replayed = false
)
{
    /// <summary>
    /// The with-expression returns a copy with every other field unchanged, so the stored receipt
    /// keeps Replayed false.
    /// </summary>
    public BrokerReceipt AsReplay() => this with { Replayed = true };
}

/// <summary>
/// Immutable ledger projection. RequestNonce is never exposed by status reads.
/// </summary>
public sealed record LedgerActionState(
    Guid ActionId,
    string ActionDigest,
    string IdempotencyKey,
    string RequestNonce,
    string State,
    JsonElement Payload,
    IReadOnlyDictionary<string, BrokerReceipt> Receipts
);

/// <summary>
/// Unlike LedgerActionState, this view has no RequestNonce or Payload field and adds Known and
/// LedgerSequence.
/// </summary>
public sealed record ActionStatusView(
    string SchemaVersion,
    bool Known,
    Guid ActionId,
    string ActionDigest,
    string State,
    long LedgerSequence,
    IReadOnlyDictionary<string, BrokerReceipt> Receipts
);

/// <summary>
/// Being internal, this head cannot be seen outside its assembly.
/// </summary>
internal sealed record SealedLedgerHead(
    string SchemaVersion,
    long Sequence,
    string RecordMac,
    string LedgerId
);
