/*
 * Keeps an append-only, MAC-chained journal of action transitions and broker receipts on disk,
 * together with in-memory indexes that reject reused action ids, idempotency keys, nonces and
 * stale boot sequences. Each append runs under one lock. BuildRecord chains the new record to the
 * previous MAC and ComputeRecordMac signs it. CommitRecord then appends the record, rewrites a
 * separately protected head holding the latest sequence and MAC, and only after both advances the
 * in-memory sequence and MAC. A failure inside CommitRecord faults the instance, after which every
 * public method except Sequence and HeadMac throws; LoadRecord replays stored records one at a
 * time and rebuilds the same indexes.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;

namespace SylaNor.ResponseService;

public sealed partial class DurableLedger
{
    /// <summary>
    /// Written into every record and required literally by LoadRecord, so records carrying any
    /// other value fail to load.
    /// </summary>
    private const string SchemaVersion = "sylanor-response-ledger-v2";
    /// <summary>
    /// Checked by ReadSealedHead; a head with a different schema field is rejected as an invalid
    /// binding.
    /// </summary>
    private const string HeadSchemaVersion = "sylanor-response-ledger-head-v1";

    private readonly string _path;
    private readonly string _headPath;
    private readonly TimeProvider _timeProvider;
    private readonly IKeyProtector _headProtector;
    private readonly ServiceIdentity _identity;
    /// <summary>
    /// Invoked with a label at the two boundaries inside CommitRecord; if it throws, the commit
    /// faults exactly like a write failure.
    /// </summary>
    private readonly Action<string>? _faultHook;
    private readonly string _ledgerId;
    /// <summary>
    /// Single lock guarding every dictionary below plus _sequence, _lastMac and _faulted.
    /// </summary>
    private readonly object _gate = new();

    private readonly Dictionary<Guid, LedgerActionState> _states = [];
    /// <summary>
    /// A key stays bound to the first action id and digest recorded for it, so reusing it with
    /// either one changed fails in Resolve.
    /// </summary>
    private readonly Dictionary<string, (Guid ActionId, string Digest)> _idempotency = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Guid> _requestNonces = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Guid> _approvalNonces = new(StringComparer.Ordinal);
    /// <summary>
    /// Per boot id, the highest action sequence seen and the action that carried it. Example: with
    /// (5, A) stored, Resolve rejects any new action for that boot with sequence 5 or lower.
    /// </summary>
    private readonly Dictionary<string, (long Sequence, Guid ActionId)> _bootSequences = new(StringComparer.Ordinal);

    /// <summary>
    /// Sequence of the last committed record; 0 means nothing is recorded, so the first record gets
    /// 1.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// Chain seed, 64 characters long like a hex SHA-256 MAC; the first record's previous_mac
    /// carries this value.
    /// </summary>
    private string _lastMac = new('0', 64);
    /// <summary>
    /// Set only in CommitRecord's catch and never cleared here, so recovering requires a new
    /// instance.
    /// </summary>
    private bool _faulted;

    public DurableLedger(
        string path,
        IKeyProtector headProtector,
        ServiceIdentity identity,
        TimeProvider? timeProvider = null,
        Action<string>? faultHook = null)
    {
        // Normalized so the ledger id and head path below don't depend on how a relative path was
        // spelled.
        _path = Path.GetFullPath(path);
        _headPath = _path + ".head.sealed";
        _timeProvider = timeProvider ?? TimeProvider.System;
        _headProtector = headProtector;
        _identity = identity;
        _faultHook = faultHook;
        // The sealed head stores this id, so a head copied from a ledger at another path fails
        // ReadSealedHead's check.
        _ledgerId = identity.OpaqueId("ledger", _path);
        // A path with no parent directory, such as a root, throws here before any file is touched.
        Directory.CreateDirectory(Path.GetDirectoryName(_path) ?? throw new InvalidOperationException("Ledger parent is missing."));
        // Called last, once the identity, protector and indexes are all set.
        LoadAndVerify();
    }

    public long Sequence
    {
        // Reads skip the fault check, so the position stays readable after a failed commit.
        get { lock (_gate) return _sequence; }
    }

    public string HeadMac
    {
        get { lock (_gate) return _lastMac; }
    }

    /// <summary>
    /// Null means the action is new and may be appended; a non-null result is the earlier state of
    /// the same action with the same digest. Checks run in order: action id, idempotency key,
    /// request nonce, approval nonce, boot sequence, so the first conflict decides the exception.
    /// </summary>
    public LedgerActionState? Resolve(ActionEnvelope action)
    {
        lock (_gate)
        {
            ThrowIfFaulted();
            // A known action id returns before the nonce and boot checks, so a retried action is
            // accepted even though its sequence is no longer above the boot high-water mark.
            if (_states.TryGetValue(action.ActionId, out var existing))
            {
                if (!StringComparer.Ordinal.Equals(existing.ActionDigest, action.ActionDigest))
                    throw new IdempotencyException("action_id is already bound to different intent.");
                return existing;
            }
            if (_idempotency.TryGetValue(action.IdempotencyKey, out var keyBinding)
                && (keyBinding.ActionId != action.ActionId || keyBinding.Digest != action.ActionDigest))
                throw new IdempotencyException("idempotency_key is already bound to different intent.");
            if (_requestNonces.TryGetValue(action.RequestNonce, out var requestOwner) && requestOwner != action.ActionId)
                throw new ReplayException("request nonce is already bound to another action.");
            if (action.Approval is not null && _approvalNonces.TryGetValue(action.Approval.Nonce, out var approvalOwner)
                && approvalOwner != action.ActionId)
                throw new ReplayException("approval nonce is already bound to another action.");
            // Equal sequences are rejected too. Example: with 7 stored, sequence 7 throws and 8
            // passes.
            if (_bootSequences.TryGetValue(action.BootId, out var bootState) && action.Sequence <= bootState.Sequence)
                throw new ReplayException("action sequence is not newer than the durable boot sequence.");
            return null;
        }
    }

    /// <summary>
    /// Unlike Resolve, this runs no key, nonce or boot checks; null just means no record exists for
    /// this id.
    /// </summary>
    public LedgerActionState? ResolveKnownAction(ActionEnvelope action)
    {
        lock (_gate)
        {
            ThrowIfFaulted();
            if (!_states.TryGetValue(action.ActionId, out var existing))
                return null;
            if (!StringComparer.Ordinal.Equals(existing.ActionDigest, action.ActionDigest))
                throw new IdempotencyException("action_id is already bound to different intent.");
            return existing;
        }
    }

    public ActionStatusView GetActionStatus(Guid actionId, string actionDigest)
    {
        lock (_gate)
        {
            ThrowIfFaulted();
            // Unknown ids return found=false, state UNKNOWN and the current ledger sequence
            // instead of throwing.
            if (!_states.TryGetValue(actionId, out var state))
                return new ActionStatusView(
                    "sylanor-action-status-v1",
                    false,
                    actionId,
                    actionDigest,
                    "UNKNOWN",
                    _sequence,
                    new Dictionary<string, BrokerReceipt>(StringComparer.Ordinal));
            // A known id queried with a different digest throws, so a status cannot be read
            // without the bound digest.
            if (!StringComparer.Ordinal.Equals(state.ActionDigest, actionDigest))
                throw new AuthorizationException("The action status digest does not match the durable binding.");
            foreach (var receipt in state.Receipts.Values)
                PrivacyGuard.EnsureSafe(receipt);
            // The receipts are copied into a new dictionary, so callers cannot mutate the ledger's
            // own map.
            return new ActionStatusView(
                "sylanor-action-status-v1",
                true,
                actionId,
                actionDigest,
                state.State,
                _sequence,
                new Dictionary<string, BrokerReceipt>(state.Receipts, StringComparer.Ordinal));
        }
    }

    public bool IsVaultRetentionEligible(Guid actionId)
    {
        lock (_gate)
        {
            ThrowIfFaulted();
            if (!_states.TryGetValue(actionId, out var state))
                return false;
            // A restore_startup_file receipt takes precedence: when present, only its outcome
            // decides, even if an execute_action receipt also exists.
            if (state.Receipts.TryGetValue("restore_startup_file", out var restoreReceipt))
                return restoreReceipt.Status == "succeeded" && restoreReceipt.FinalState == "RESTORED";
            // Otherwise eligibility needs an execute_action receipt that ended NO_CHANGE or
            // BLOCKED and whose result records endpoint_mutated as false; a missing flag means not
            // eligible.
            if (!state.Receipts.TryGetValue("execute_action", out var executionReceipt)
                || executionReceipt.FinalState is not ("NO_CHANGE" or "BLOCKED"))
                return false;
            return executionReceipt.Result.TryGetValue("endpoint_mutated", out var mutated) && IsFalse(mutated);
        }
    }

    /// <summary>
    /// Accepts a CLR bool or a JsonElement false, because receipt results may hold JsonElement
    /// values; null, the string "false" and any other value count as not false.
    /// </summary>
    private static bool IsFalse(object? value) => value switch
    {
        bool b => !b,
        JsonElement { ValueKind: JsonValueKind.False } => true,
        _ => false
    };

    /// <summary>
    /// The new state and payload replace the action's previous ones, while its receipts carry over.
    /// Memory changes only after CommitRecord succeeds; if it throws, the instance is faulted.
    /// </summary>
    public void Append(ActionEnvelope action, string state, IReadOnlyDictionary<string, object?> payload)
    {
        lock (_gate)
        {
            ThrowIfFaulted();
            PrivacyGuard.EnsureSafe(payload);
            // checked makes an overflow past long.MaxValue throw rather than wrap; that throw
            // happens before CommitRecord, so it does not fault the ledger.
            var sequence = checked(_sequence + 1);
            var record = BuildRecord(action, sequence, "transition", state, payload);
            // The MAC is computed before record_mac is added; on reload,
            // ComputeRecordMac(JsonElement) excludes record_mac so both sides cover the same
            // fields.
            var mac = ComputeRecordMac(record);
            record["record_mac"] = mac;
            CommitRecord(record, sequence, mac);
            // Kept as a detached JsonElement, the same form LoadRecord rebuilds from the file.
            var payloadElement = SerializeToElement(payload);
            var existingReceipts = _states.TryGetValue(action.ActionId, out var existing)
                ? existing.Receipts
                : new Dictionary<string, BrokerReceipt>(StringComparer.Ordinal);
            _states[action.ActionId] = new LedgerActionState(action.ActionId, action.ActionDigest, action.IdempotencyKey,
                action.RequestNonce, state, payloadElement, existingReceipts);
            // Bindings are published only after the commit, so a failed append leaves no index
            // pointing at an unrecorded action.
            PublishBindings(action);
        }
    }

    public void AppendReceipt(ActionEnvelope action, BrokerReceipt receipt)
    {
        lock (_gate)
        {
            ThrowIfFaulted();
            PrivacyGuard.EnsureSafe(receipt);
            if (!_states.TryGetValue(action.ActionId, out var existing))
                throw new LedgerException("A receipt cannot precede its durable action intent.");
            // Replaying an identical receipt, detected by comparing serialized JSON, returns
            // without writing anything; a different receipt for the same operation throws.
            if (existing.Receipts.TryGetValue(receipt.Operation, out var old))
            {
                if (JsonSerializer.Serialize(old) == JsonSerializer.Serialize(receipt))
                    return;
                throw new LedgerException("The operation already has a different receipt.");
            }
            var sequence = checked(_sequence + 1);
            // The receipt's final state becomes the record's state, and the receipt itself is the
            // payload.
            var record = BuildRecord(action, sequence, "receipt", receipt.FinalState, receipt);
            var mac = ComputeRecordMac(record);
            record["record_mac"] = mac;
            CommitRecord(record, sequence, mac);
            var updated = new Dictionary<string, BrokerReceipt>(existing.Receipts, StringComparer.Ordinal)
            {
                [receipt.Operation] = receipt
            };
            // The with expression keeps the last transition payload and only replaces state and
            // receipts, matching how LoadRecord treats receipt records for known actions.
            _states[action.ActionId] = existing with { State = receipt.FinalState, Receipts = updated };
        }
    }

    /// <summary>
    /// These fields plus record_mac must stay identical to the name list that LoadRecord passes to
    /// ExactObject; record_mac is added by the caller after MACing.
    /// </summary>
    private Dictionary<string, object?> BuildRecord(ActionEnvelope action, long sequence, string kind, string state, object? payload) =>
        new(StringComparer.Ordinal)
        {
            ["schema_version"] = SchemaVersion,
            ["sequence"] = sequence,
            ["recorded_at"] = FormatTimestamp(_timeProvider.GetUtcNow()),
            ["kind"] = kind,
            ["action_id"] = action.ActionId.ToString("D"),
            ["action_digest"] = action.ActionDigest,
            ["idempotency_key"] = action.IdempotencyKey,
            ["request_nonce"] = action.RequestNonce,
            ["approval_nonce"] = action.Approval?.Nonce,
            ["boot_id"] = action.BootId,
            ["action_sequence"] = action.Sequence,
            ["state"] = state,
            ["payload"] = payload,
            ["previous_mac"] = _lastMac
        };

    /// <summary>
    /// The order is ledger record, then sealed head, then memory. A crash after the record but
    /// before the head leaves the file one record ahead of the head, and the hook labels name
    /// exactly those two boundaries.
    /// </summary>
    private void CommitRecord(Dictionary<string, object?> record, long sequence, string mac)
    {
        try
        {
            AppendLine(record);
            _faultHook?.Invoke("after_ledger_line_before_sealed_head");
            WriteSealedHead(new(HeadSchemaVersion, sequence, mac, _ledgerId));
            _faultHook?.Invoke("after_sealed_head_before_publish");
            _sequence = sequence;
            _lastMac = mac;
        }
        catch
        {
            // Any exception, including one thrown by the hook, faults the instance because file,
            // head and memory may now disagree; the exception is rethrown unchanged.
            _faulted = true;
            throw;
        }
    }

    /// <summary>
    /// Must be called for records in file order, with _sequence and _lastMac holding the values
    /// left by the previous record (0 and the zero seed before the first).
    /// </summary>
    private void LoadRecord(JsonElement root, int lineNumber)
    {
        CanonicalJson.Validate(root);
        ContractReader.ExactObject(root, "ledger record", new[] { "schema_version", "sequence", "recorded_at", "kind",
            "action_id", "action_digest", "idempotency_key", "request_nonce", "state", "payload", "previous_mac",
            "record_mac", "approval_nonce", "boot_id", "action_sequence" }, null);
        ContractReader.RequireLiteral(root, "schema_version", SchemaVersion);
        var sequence = ContractReader.Integer64(root, "sequence", 1, long.MaxValue);
        // Sequences must have no gaps: after a record numbered 4, only 5 is accepted.
        if (sequence != _sequence + 1) throw new LedgerException($"Ledger sequence break at line {lineNumber}.");
        var previous = ContractReader.Sha256(root, "previous_mac");
        if (!StringComparer.Ordinal.Equals(previous, _lastMac)) throw new LedgerException($"Ledger MAC-chain break at line {lineNumber}.");
        var recordedMac = ContractReader.Sha256(root, "record_mac");
        var expectedMac = ComputeRecordMac(root);
        // Both hex strings are decoded and compared in constant time.
        if (!CryptographicOperations.FixedTimeEquals(Convert.FromHexString(recordedMac), Convert.FromHexString(expectedMac)))
            throw new LedgerException($"Ledger record authentication failed at line {lineNumber}.");

        var actionId = ContractReader.Guid(root, "action_id");
        var digest = ContractReader.Sha256(root, "action_digest");
        var key = ContractReader.Identifier(root, "idempotency_key");
        var nonce = ContractReader.Nonce(root, "request_nonce");
        string? approvalNonce = null;
        if (root.GetProperty("approval_nonce").ValueKind != JsonValueKind.Null)
        {
            // The raw approval_nonce is wrapped as the single property of a new object so
            // ContractReader.Nonce, which reads a named property, can validate it.
            using var nonceDocument = JsonDocument.Parse($"{{\"value\":{root.GetProperty("approval_nonce").GetRawText()}}}");
            approvalNonce = ContractReader.Nonce(nonceDocument.RootElement, "value");
        }
        var bootId = ContractReader.Identifier(root, "boot_id");
        var bootSequence = ContractReader.Integer64(root, "action_sequence", 1, long.MaxValue);
        var state = ContractReader.Text(root, "state", 1, 64);
        var kind = ContractReader.OneOf(root, "kind", "transition", "receipt");
        var payload = root.GetProperty("payload").Clone();
        PrivacyGuard.EnsureSafe(payload);
        BrokerReceipt? receipt = null;
        if (kind == "receipt")
            receipt = JsonSerializer.Deserialize<BrokerReceipt>(payload) ?? throw new LedgerException($"Invalid receipt at line {lineNumber}.");
        // The same binding rules as Resolve, but raised as LedgerException, since a conflict here
        // means the stored history itself is inconsistent.
        if (_states.TryGetValue(actionId, out var existing) && existing.ActionDigest != digest)
            throw new LedgerException($"Action digest changed at line {lineNumber}.");
        if (_idempotency.TryGetValue(key, out var keyBinding) && (keyBinding.ActionId != actionId || keyBinding.Digest != digest))
            throw new LedgerException($"Idempotency binding changed at line {lineNumber}.");
        if (_requestNonces.TryGetValue(nonce, out var requestOwner) && requestOwner != actionId)
            throw new LedgerException($"Request nonce binding changed at line {lineNumber}.");
        if (approvalNonce is not null && _approvalNonces.TryGetValue(approvalNonce, out var approvalOwner) && approvalOwner != actionId)
            throw new LedgerException($"Approval nonce binding changed at line {lineNumber}.");
        // On reload a boot sequence may repeat, because several records can belong to the same
        // action, and a known action's later record may follow a newer action's. A new action's
        // sequence may not go backwards, and a repeated sequence must keep the same action.
        // Resolve is stricter and rejects any sequence that is not above the stored one.
        if (existing is null && _bootSequences.TryGetValue(bootId, out var bootBinding) && bootSequence < bootBinding.Sequence)
            throw new LedgerException($"Boot sequence moved backwards at line {lineNumber}.");
        if (_bootSequences.TryGetValue(bootId, out bootBinding) && bootSequence == bootBinding.Sequence && bootBinding.ActionId != actionId)
            throw new LedgerException($"Boot sequence was reused at line {lineNumber}.");

        // Receipts are copied rather than shared with the earlier state's dictionary.
        var receipts = existing is null
            ? new Dictionary<string, BrokerReceipt>(StringComparer.Ordinal)
            : new Dictionary<string, BrokerReceipt>(existing.Receipts, StringComparer.Ordinal);
        if (receipt is not null) receipts[receipt.Operation] = receipt;
        // A receipt record for a known action keeps the last transition payload, as AppendReceipt
        // does in memory; for an unseen action the receipt payload is stored instead.
        _states[actionId] = new LedgerActionState(actionId, digest, key, nonce, state,
            kind == "receipt" && existing is not null ? existing.Payload : payload,
            receipts);
        _idempotency[key] = (actionId, digest);
        _requestNonces[nonce] = actionId;
        if (approvalNonce is not null) _approvalNonces[approvalNonce] = actionId;
        // The boot high-water mark only moves upward; an equal or lower value leaves the stored
        // pair untouched.
        if (!_bootSequences.TryGetValue(bootId, out bootBinding) || bootSequence > bootBinding.Sequence)
            _bootSequences[bootId] = (bootSequence, actionId);
        _sequence = sequence;
        // The chain continues from the stored MAC string, and the next previous_mac is compared
        // with it ordinally.
        _lastMac = recordedMac;
    }

    /// <summary>
    /// Overwrites bindings without any conflict checks; rejecting conflicting keys and nonces is
    /// left to Resolve.
    /// </summary>
    private void PublishBindings(ActionEnvelope action)
    {
        _idempotency[action.IdempotencyKey] = (action.ActionId, action.ActionDigest);
        _requestNonces[action.RequestNonce] = action.ActionId;
        if (action.Approval is not null) _approvalNonces[action.Approval.Nonce] = action.ActionId;
        if (!_bootSequences.TryGetValue(action.BootId, out var bootBinding) || action.Sequence > bootBinding.Sequence)
            _bootSequences[action.BootId] = (action.Sequence, action.ActionId);
    }

    /// <summary>
    /// Round-trips through JSON so the canonical bytes match what the JsonElement overload produces
    /// on reload; both overloads must keep passing the same label.
    /// </summary>
    private string ComputeRecordMac(IReadOnlyDictionary<string, object?> record)
    {
        var element = SerializeToElement(record);
        return Hex.Lower(_identity.ComputeMac("response-ledger-record-v2", CanonicalJson.Serialize(element)));
    }

    private string ComputeRecordMac(JsonElement root) =>
        Hex.Lower(_identity.ComputeMac("response-ledger-record-v2", CanonicalJson.Serialize(root, excludedTopLevelProperty: "record_mac")));

    /// <summary>
    /// Each record is one canonical JSON object followed by a newline. The file is opened in append
    /// mode with write-through and flushed to disk before returning, so the record is durable
    /// before the head is rewritten; FileShare.Read still lets readers open it.
    /// </summary>
    private void AppendLine(IReadOnlyDictionary<string, object?> record)
    {
        var bytes = CanonicalJson.Serialize(SerializeToElement(record));
        using var stream = new FileStream(_path, FileMode.Append, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        stream.Write(bytes);
        stream.WriteByte((byte)'\n');
        stream.Flush(flushToDisk: true);
    }

    private SealedLedgerHead ReadSealedHead()
    {
        // A missing head is an error, not a sign of an empty ledger.
        if (!File.Exists(_headPath)) throw new LedgerException("The independently sealed ledger head is missing.");
        try
        {
            var plaintext = _headProtector.Unprotect(File.ReadAllBytes(_headPath));
            // The decrypted bytes are zeroed after parsing, whether parsing succeeded or not.
            try
            {
                var head = JsonSerializer.Deserialize<SealedLedgerHead>(plaintext)
                           ?? throw new LedgerException("The independently sealed ledger head is empty.");
                // Rejects a head whose schema differs, whose ledger id belongs to another path,
                // whose sequence is negative or whose MAC is not 64 characters.
                if (head.SchemaVersion != HeadSchemaVersion || head.LedgerId != _ledgerId
                    || head.Sequence < 0 || head.RecordMac.Length != 64)
                    throw new LedgerException("The independently sealed ledger head has an invalid binding.");
                return head;
            }
            finally { CryptographicOperations.ZeroMemory(plaintext); }
        }
        catch (LedgerException) { throw; }
        catch (Exception exception) when (exception is IOException or JsonException or CryptographicException)
        {
            throw new LedgerException("The independently sealed ledger head cannot be authenticated.", exception);
        }
    }

    /// <summary>
    /// Writes the protected bytes to a sibling .new file, flushes it to disk and then moves it over
    /// the head, so the head path itself is never written in place.
    /// </summary>
    private void WriteSealedHead(SealedLedgerHead head)
    {
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(head);
        var protectedBytes = _headProtector.Protect(plaintext);
        var temporary = _headPath + ".new";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
            {
                stream.Write(protectedBytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, _headPath, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plaintext);
            CryptographicOperations.ZeroMemory(protectedBytes);
            // After a successful move no temporary remains; after a failure the leftover temporary
            // is deleted.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    /// <summary>
    /// Cuts the ledger file to the given byte count and flushes that change to disk.
    /// </summary>
    private void TruncateTo(int length)
    {
        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Write, FileShare.Read, 4096, FileOptions.WriteThrough);
        stream.SetLength(length);
        stream.Flush(flushToDisk: true);
    }

    private void ThrowIfFaulted()
    {
        if (_faulted) throw new LedgerException("The ledger encountered an uncertain append boundary and must be reopened.");
    }

    /// <summary>
    /// Clone is required because the JsonDocument is disposed when the method returns.
    /// </summary>
    private static JsonElement SerializeToElement<T>(T value)
    {
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(value));
        return document.RootElement.Clone();
    }

    /// <summary>
    /// UTC, invariant culture and second precision: 12:30:45.9 is written as 12:30:45Z with the
    /// fraction dropped.
    /// </summary>
    public static string FormatTimestamp(DateTimeOffset value) =>
        value.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
}

/// <summary>
/// Raised for inconsistent or unauthenticated records, head failures, receipt conflicts and use of
/// a faulted instance.
/// </summary>
public sealed class LedgerException : Exception
{
    public LedgerException(string message) : base(message) { }
    public LedgerException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// Thrown by Resolve and ResolveKnownAction when an action id or idempotency key is already bound
/// to another intent.
/// </summary>
public sealed class IdempotencyException : Exception
{
    public IdempotencyException(string message) : base(message) { }
}

/// <summary>
/// Thrown by Resolve for reused nonces and for boot sequences that do not increase.
/// </summary>
public sealed class ReplayException : Exception
{
    public ReplayException(string message) : base(message) { }
}

internal static class Hex
{
    /// <summary>
    /// Lowercase matters because MAC strings are compared ordinally along the chain.
    /// </summary>
    public static string Lower(ReadOnlySpan<byte> value) => Convert.ToHexString(value).ToLowerInvariant();
}
