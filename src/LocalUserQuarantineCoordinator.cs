using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fields = System.Collections.Generic.Dictionary<string, object?>;

namespace SylaNor.ResponseService;

/// <summary>
/// The explicit local user consent path: the user, not a signed envelope, authorizes one exact
/// file. A preview issues a short-lived single-use consent token bound to the caller, the finding
/// and the exact file state; the quarantine turns that consent into a catalog-checked
/// USER_FILE_QUARANTINE action and runs it through the broker like any other action.
/// </summary>
public sealed class LocalUserQuarantineCoordinator
{
    private static readonly TimeSpan ConsentLifetime = TimeSpan.FromMinutes(2);
    private readonly ServiceOptions _options;
    private readonly WindowsUserFileNamespacePolicy _policy;
    private readonly IStartupFileSystem _fileSystem;
    private readonly UserFileContainmentAdapter _adapter;
    private readonly LocalUserActionStore _store;
    private readonly ResponseBroker _broker;
    private readonly DurableLedger _ledger;
    private readonly ResponseVault _vault;
    private readonly IBootIdentityProvider _bootIdentity;
    private readonly TimeProvider _timeProvider;
    private readonly object _gate = new();
    // Keyed by the token's SHA-256, so looking a token up never compares the secret itself.
    private readonly Dictionary<string, Consent> _consents = new(StringComparer.Ordinal);
    private readonly HashSet<string> _usedGestureNonces = new(StringComparer.Ordinal);
    // One quarantine at a time, so each action's boot sequence is above the previous one's when
    // the broker records it.
    private readonly SemaphoreSlim _sequenceGate = new(1, 1);

    private sealed record Consent(string CallerSid, string FindingId, StartupFileSnapshot Snapshot, DateTimeOffset ExpiresAt);

    public LocalUserQuarantineCoordinator(
        ServiceOptions options, WindowsUserFileNamespacePolicy policy, IStartupFileSystem fileSystem,
        UserFileContainmentAdapter adapter, LocalUserActionStore store, ResponseBroker broker,
        DurableLedger ledger, ResponseVault vault, IBootIdentityProvider bootIdentity,
        TimeProvider? timeProvider = null)
    {
        _options = options;
        _policy = policy;
        _fileSystem = fileSystem;
        _adapter = adapter;
        _store = store;
        _broker = broker;
        _ledger = ledger;
        _vault = vault;
        _bootIdentity = bootIdentity;
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public async Task<IReadOnlyDictionary<string, object?>> PreviewAsync(string path, string expectedSha256, string findingId, string callerSid, CancellationToken cancellationToken)
    {
        var authorized = _policy.AuthorizeDirectChildPath(path, callerSid);
        StartupFileSnapshot snapshot;
        await using (var locked = await _fileSystem.AcquireDirectChildAsync(authorized, cancellationToken).ConfigureAwait(false))
        {
            snapshot = await locked.SnapshotAsync(_options.MaximumSourceBytes, cancellationToken).ConfigureAwait(false);
            _policy.ValidatePreview(authorized.FullPath, snapshot, callerSid);
        }
        if (!string.Equals(snapshot.Sha256, expectedSha256, StringComparison.Ordinal))
            throw new ContainmentException("target_hash_mismatch", "The file does not have the expected SHA-256.");
        var tokenBytes = RandomNumberGenerator.GetBytes(32);
        var token = Base64Url.Encode(tokenBytes);
        CryptographicOperations.ZeroMemory(tokenBytes);
        var now = _timeProvider.GetUtcNow();
        lock (_gate)
        {
            // Expired consents are dropped whenever a new one is issued, so the table holds only
            // live ones.
            foreach (var expired in _consents.Where(item => item.Value.ExpiresAt <= now).Select(item => item.Key).ToArray())
                _consents.Remove(expired);
            _consents[TokenKey(token)] = new Consent(callerSid, findingId, snapshot, now + ConsentLifetime);
        }
        return new Dictionary<string, object?>
        {
            ["eligible"] = true,
            ["endpoint_mutated"] = false,
            ["target_id"] = _vault.TargetId(snapshot),
            ["sha256"] = snapshot.Sha256,
            ["size"] = snapshot.Size,
            ["state_sha256"] = snapshot.StateDigest(),
            ["consent_token"] = token
        };
    }

    public async Task<BrokerReceipt> QuarantineAsync(string consentToken, string findingId, string gestureNonce, string callerSid, CancellationToken cancellationToken)
    {
        var now = _timeProvider.GetUtcNow();
        Consent? consent;
        lock (_gate)
        {
            // The token is removed on its first presentation whatever the outcome, so it can never
            // authorize a second attempt.
            if (!_consents.Remove(TokenKey(consentToken), out consent) || consent.ExpiresAt <= now
                || !string.Equals(consent.CallerSid, callerSid, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(consent.FindingId, findingId, StringComparison.Ordinal))
                throw new AuthorizationException("The consent token is unknown, expired, used, or bound to another caller or finding.");
            UseGestureNonce(gestureNonce);
        }
        await _sequenceGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var action = BuildAction(consent, gestureNonce, now);
            // Saved before the broker records it, so a restore can always find an action the
            // ledger knows.
            _store.Save(action);
            return await _broker.ExecuteContainmentAsync(action, _adapter, cancellationToken).ConfigureAwait(false);
        }
        finally { _sequenceGate.Release(); }
    }

    public async Task<BrokerReceipt> RestoreAsync(Guid actionId, string gestureNonce, string callerSid, CancellationToken cancellationToken)
    {
        ActionEnvelope action;
        try { action = _store.Load(actionId); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException or CryptographicException)
        {
            // A missing or unreadable record reaches the caller as a stable code, never as a file
            // error that would reveal the store's layout.
            throw new ContainmentException("local_action_unknown", "No quarantine action with this id can be restored.");
        }
        if (!string.Equals(action.TargetOwner, callerSid, StringComparison.OrdinalIgnoreCase))
            throw new AuthorizationException("Only the user who quarantined the file may restore it.");
        lock (_gate) UseGestureNonce(gestureNonce);
        return await _broker.RestoreAsync(action, _adapter, cancellationToken).ConfigureAwait(false);
    }

    private void UseGestureNonce(string gestureNonce)
    {
        if (!_usedGestureNonces.Add(gestureNonce))
            throw new ReplayException("The gesture nonce was already used.");
    }

    private static string TokenKey(string token) => Hex.Lower(SHA256.HashData(Encoding.UTF8.GetBytes(token)));

    /// <summary>
    /// Builds the action in the contract's own JSON form and reads it back through
    /// ActionEnvelope.Parse, so Catalog checks it exactly as it checks a signed action.
    /// </summary>
    private ActionEnvelope BuildAction(Consent consent, string gestureNonce, DateTimeOffset now)
    {
        var spec = Catalog.Actions["USER_FILE_QUARANTINE"];
        var snapshot = consent.Snapshot;
        var state = snapshot.StateDigest();
        var sid = consent.CallerSid;
        var actionId = Guid.NewGuid();
        var bootId = _bootIdentity.CurrentBootId;
        string issuedAt = DurableLedger.FormatTimestamp(now), expiresAt = DurableLedger.FormatTimestamp(now + ConsentLifetime);
        var action = new Fields
        {
            ["schema_version"] = "security-remediation-v1",
            ["action_id"] = actionId.ToString("D"),
            ["case_id"] = Guid.NewGuid().ToString("D"),
            ["tenant_id"] = _options.TenantId,
            ["device_id"] = _options.DeviceId,
            ["action_code"] = spec.Code,
            ["risk_class"] = spec.RiskClass.ToString(),
            ["evidence"] = new Fields
            {
                ["finding_id"] = consent.FindingId, ["snapshot_sha256"] = state,
                ["source_health"] = "local_preview", ["evidence_ids"] = new[] { consent.FindingId }
            },
            // The target and arguments name exactly the consented snapshot, which the policy
            // re-checks against the file when the adapter locks it again.
            ["target"] = new Fields
            {
                ["kind"] = spec.TargetKind, ["identity"] = snapshot.Path, ["state_sha256"] = state,
                ["owner"] = sid, ["adapter"] = spec.Adapter, ["adapter_version"] = "1.0"
            },
            ["authority"] = new Fields
            {
                ["proposer_class"] = "user", ["actor_id"] = sid, ["role"] = "local_user",
                ["policy_version"] = _options.PolicyVersion, ["device_group"] = "local_user_consent",
                ["approval_rule"] = "per_action"
            },
            ["boundaries"] = new Fields
            {
                ["arguments"] = new Fields
                {
                    ["path"] = snapshot.Path, ["volume_serial"] = snapshot.VolumeSerial,
                    ["file_id"] = snapshot.FileId, ["sha256"] = snapshot.Sha256, ["approver_sid"] = sid
                },
                ["allowed_effects"] = spec.AllowedEffects, ["forbidden_effects"] = spec.ForbiddenEffects,
                ["maximum_objects"] = 1
            },
            ["freshness"] = new Fields
            {
                ["issued_at"] = issuedAt, ["expires_at"] = expiresAt,
                ["nonce"] = Base64Url.Encode(RandomNumberGenerator.GetBytes(32)),
                ["idempotency_key"] = "local-user-" + actionId.ToString("N"),
                ["boot_id"] = bootId, ["sequence"] = _ledger.LastBootSequence(bootId) + 1
            },
            ["recovery"] = new Fields
            {
                ["reversibility"] = spec.Reversibility, ["inverse_action_code"] = "USER_FILE_RESTORE", ["recovery_owner"] = sid
            },
            ["approval"] = null
        };
        // The user's gesture is the approval: its nonce and the digest of the action it approves.
        action["approval"] = new Fields
        {
            ["approval_id"] = Guid.NewGuid().ToString("D"), ["actor_id"] = sid, ["role"] = "local_user",
            ["issued_at"] = issuedAt, ["expires_at"] = expiresAt, ["nonce"] = gestureNonce,
            ["action_digest"] = CanonicalJson.Sha256(JsonSerializer.SerializeToElement(action), "approval")
        };
        return ActionEnvelope.Parse(JsonSerializer.SerializeToElement(action));
    }
}
