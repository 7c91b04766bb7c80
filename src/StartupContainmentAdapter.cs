/*
 * Takes a file that is a direct child of an authorized path and quarantines it, and later puts it
 * back, recording each step in a durable ledger so that an interrupted run can be finished or
 * refused. Containment runs in this order: authorize the path, take a locked handle, snapshot and
 * validate the file, read its bytes, have the vault prepare a preimage, then append
 * PREIMAGE_READY. After a re-check it appends EXECUTING, renames through the handle into the
 * vault's staging path, verifies the result and appends EFFECTIVE. Restore appends ROLLING_BACK,
 * lets the vault materialize the file from the preimage while it logs RESTORE_MATERIALIZED,
 * verifies, and appends RESTORED. The two reconcile methods read the ledger payload and finish,
 * reuse or refuse the action.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SylaNor.ResponseService;

/// <summary>
/// Every public operation here is stateless apart from the injected collaborators. Callers can run
/// operations concurrently only to the extent those collaborators allow.
/// </summary>
public class StartupContainmentAdapter
{
    private readonly IStartupFileSystem _fileSystem;
    private readonly IStartupNamespacePolicy _namespacePolicy;
    private readonly ResponseVault _vault;
    private readonly DurableLedger _ledger;
    /// <summary>
    /// This size cap is passed to every snapshot, read and inspect call, so one limit governs all
    /// views of the file.
    /// </summary>
    private readonly long _maximumSourceBytes;
    /// <summary>
    /// When set, this hook is called with a named checkpoint between each ledger write and the
    /// effect that follows it. When null, the hook is never called.
    /// </summary>
    private readonly Action<string>? _faultHook;

    public StartupContainmentAdapter(
        IStartupFileSystem fileSystem,
        IStartupNamespacePolicy namespacePolicy,
        ResponseVault vault,
        DurableLedger ledger,
        long maximumSourceBytes,
        Action<string>? faultHook = null)
    {
        _fileSystem = fileSystem;
        _namespacePolicy = namespacePolicy;
        _vault = vault;
        _ledger = ledger;
        _maximumSourceBytes = maximumSourceBytes;
        _faultHook = faultHook;
    }

    public async Task<AdapterResult> ContainAsync(
        ActionEnvelope action,
        CancellationToken cancellationToken)
    {
        // If "approver_sid" or "path" is missing, GetProperty throws before any lock is taken or
        // any ledger entry is written.
        var approverSid = action.Arguments.GetProperty("approver_sid").GetString()!;
        var authorized = _namespacePolicy.AuthorizeDirectChildPath(
            action.Arguments.GetProperty("path").GetString()!,
            approverSid);
        // Because of await using, the locked handle stays open until the method exits. Every later
        // snapshot and the rename go through this same object.
        await using var locked = await _fileSystem
            .AcquireDirectChildAsync(authorized, cancellationToken)
            .ConfigureAwait(false);
        // This first snapshot is the approved baseline. Both the pre-rename check and the
        // post-rename check compare against it.
        var snapshot = await locked.SnapshotAsync(_maximumSourceBytes, cancellationToken).ConfigureAwait(false);
        _namespacePolicy.Validate(action, snapshot);
        // The bytes are read only after policy validation. If this read throws, the finally below
        // is not reached, because the try starts on the next line.
        var sourceBytes = await locked.ReadAllAsync(_maximumSourceBytes, cancellationToken).ConfigureAwait(false);
        try
        {
            var prepared = await _vault.PrepareAsync(action, snapshot, sourceBytes, cancellationToken).ConfigureAwait(false);
            // The preimage reference is recorded with endpoint_mutated false before anything on
            // the endpoint changes. A crash after this point leaves the ledger able to locate the
            // preimage without the file having moved.
            _ledger.Append(action, "PREIMAGE_READY", MergeSafeReference(prepared,
                new Dictionary<string, object?> { ["endpoint_mutated"] = false }));
            _faultHook?.Invoke("after_preimage_before_intent");

            // A second snapshot catches any change to the file while the vault was preparing the
            // preimage. In that case the preimage would not match what is about to be renamed.
            var beforeRename = await locked.SnapshotAsync(_maximumSourceBytes, cancellationToken).ConfigureAwait(false);
            if (!snapshot.SameApprovedState(beforeRename))
            {
                throw new ContainmentException("target_state_changed", "The file changed while its preimage was being secured.");
            }

            // The rename intent is written before the rename itself. If the process dies between
            // the two, ReconcileAsync sees an intent and decides from the file system whether the
            // rename happened.
            _ledger.Append(action, "EXECUTING", MergeSafeReference(prepared,
                new Dictionary<string, object?>
                {
                    ["effect_intent"] = "handle_bound_same_volume_rename",
                    ["endpoint_mutated"] = false
                }));
            _faultHook?.Invoke("after_intent_before_rename");
            await locked.RenameAsync(prepared.StagingPath, cancellationToken).ConfigureAwait(false);
            _faultHook?.Invoke("after_rename_before_verify");
            // The first postcondition is that the original path no longer resolves to a file.
            if (_fileSystem.FileExists(snapshot.Path))
            {
                throw new ContainmentException("postcondition_failed", "The original Startup path still exists.");
            }

            // Snapshotting through the same handle now describes the file at its staging location.
            // Matching object identity and SHA-256 shows that the renamed file is the approved one
            // with unchanged bytes.
            var quarantined = await locked.SnapshotAsync(_maximumSourceBytes, cancellationToken).ConfigureAwait(false);
            if (!snapshot.SameObject(quarantined) || quarantined.Sha256 != snapshot.Sha256)
            {
                throw new ContainmentException("postcondition_failed", "Staging does not hold the approved file identity and bytes.");
            }

            // Unlike the earlier entries, these values are not merged with the safe reference.
            // Only the keys listed here reach the ledger and the caller.
            var values = new Dictionary<string, object?>
            {
                ["preimage_ref"] = prepared.PreimageRef,
                ["target_id"] = prepared.TargetId,
                ["endpoint_mutated"] = true,
                ["quarantine_identity_preserved"] = true,
                ["original_path_absent"] = true,
                ["encrypted_preimage_sha256"] = prepared.EncryptedSha256
            };
            _ledger.Append(action, "EFFECTIVE", values);
            return new AdapterResult("EFFECTIVE", values);
        }
        finally
        {
            // The plaintext copy is zeroed whether containment succeeds or throws at any point
            // after the read.
            CryptographicOperations.ZeroMemory(sourceBytes);
        }
    }

    /// <summary>
    /// Performs the same authorization, locking and snapshot as containment, but only reports
    /// eligibility and identity. It writes nothing to the ledger and does not ask the vault to
    /// prepare anything.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, object?>> PreviewAsync(
        string path,
        string approverSid,
        CancellationToken cancellationToken)
    {
        var authorized = _namespacePolicy.AuthorizeDirectChildPath(path, approverSid);
        // The caller's path is replaced by the authorized full path, so ValidatePreview checks the
        // canonical form rather than the raw input.
        path = authorized.FullPath;
        await using var locked = await _fileSystem
            .AcquireDirectChildAsync(authorized, cancellationToken)
            .ConfigureAwait(false);
        var snapshot = await locked.SnapshotAsync(_maximumSourceBytes, cancellationToken).ConfigureAwait(false);
        _namespacePolicy.ValidatePreview(path, snapshot, approverSid);
        return new Dictionary<string, object?>
        {
            ["eligible"] = true,
            ["endpoint_mutated"] = false,
            ["target_id"] = _vault.TargetId(snapshot),
            ["volume_serial"] = snapshot.VolumeSerial,
            ["file_id"] = snapshot.FileId,
            ["sha256"] = snapshot.Sha256,
            ["size"] = snapshot.Size,
            ["attributes"] = (int)snapshot.Attributes,
            ["state_sha256"] = snapshot.StateDigest()
        };
    }

    /// <summary>
    /// No lock is taken here. The vault's restore path, given the file system, is responsible for
    /// creating the file at the original location.
    /// </summary>
    public async Task<AdapterResult> RestoreAsync(
        ActionEnvelope action,
        PreparedPreimage prepared,
        CancellationToken cancellationToken)
    {
        _namespacePolicy.ValidateRestore(action, prepared.Snapshot);
        // An occupied original path is recorded as RESTORE_CONFLICT and returned as a result
        // rather than thrown. Nothing at that path is overwritten.
        if (_fileSystem.FileExists(prepared.Snapshot.Path))
        {
            var occupied = MergeSafeReference(prepared, new Dictionary<string, object?>
            {
                ["endpoint_mutated"] = false,
                ["reason"] = "original_path_occupied"
            });
            _ledger.Append(action, "RESTORE_CONFLICT", occupied);
            _faultHook?.Invoke("after_restore_conflict_transition_before_return");
            return new AdapterResult("RESTORE_CONFLICT", occupied);
        }
        // ROLLING_BACK is written before the vault starts. A crash after this point lets
        // ReconcileRestoreAsync know that a restore had begun.
        _ledger.Append(action, "ROLLING_BACK", new Dictionary<string, object?>
        {
            ["preimage_ref"] = prepared.PreimageRef,
            ["target_id"] = prepared.TargetId,
            ["inverse_intent"] = "restore_aead_preimage_to_absent_startup_path",
            ["endpoint_mutated"] = false
        });
        _faultHook?.Invoke("after_restore_intent_before_effect");
        // The callback logs the materialized file's volume serial and file id.
        // ReconcileRestoreAsync later reads exactly these keys to resume a restore that stopped
        // before metadata was applied.
        var restored = await _vault.RestoreFallbackAsync(action, prepared, _fileSystem, materialized =>
        {
            _ledger.Append(action, "RESTORE_MATERIALIZED", MergeSafeReference(prepared,
                new Dictionary<string, object?>
                {
                    ["effect_intent"] = "rename_private_restore_then_apply_handle_bound_metadata",
                    ["endpoint_mutated"] = false,
                    ["restore_materialized_volume_serial"] = materialized.VolumeSerial,
                    ["restore_materialized_file_id"] = materialized.FileId,
                    ["restore_materialized_sha256"] = materialized.Sha256
                }));
        }, _faultHook, cancellationToken).ConfigureAwait(false);
        _faultHook?.Invoke("after_restore_materialize_before_verify");
        // SameRestorableState compares bytes and metadata rather than object identity, because the
        // restored file is a new object. That is also why identity_preserved is false.
        if (!prepared.Snapshot.SameRestorableState(restored))
        {
            throw new ContainmentException(
                "restore_verify_failed", "The reconstructed restore did not match the approved bytes and metadata.");
        }
        var values = MergeSafeReference(prepared, new Dictionary<string, object?>
        {
            ["endpoint_mutated"] = true,
            ["identity_preserved"] = false,
            ["restore_source"] = "authenticated_encrypted_preimage",
            ["new_file_id"] = restored.FileId,
            ["restored_sha256"] = restored.Sha256
        });
        _ledger.Append(action, "RESTORED", values);
        _faultHook?.Invoke("after_restored_transition_before_return");
        return new AdapterResult("RESTORED", values);
    }

    /// <summary>
    /// Decides the outcome of an interrupted containment from the current state of the original
    /// path. If the path is absent, the action is recorded as EFFECTIVE, although the staged copy
    /// is not checked. If the file is still in its approved state, the action is recorded as
    /// NO_CHANGE. Anything else throws recovery_required.
    /// </summary>
    public async Task<AdapterResult> ReconcileAsync(
        ActionEnvelope action,
        LedgerActionState state,
        CancellationToken cancellationToken)
    {
        var prepared = await _vault.ResolveAsync(
            action, ReadPreimageReference(state.Payload), cancellationToken).ConfigureAwait(false);
        var current = await _fileSystem.InspectAsync(
            prepared.Snapshot.Path, _maximumSourceBytes, cancellationToken).ConfigureAwait(false);
        // An absent original is treated as a completed rename. The flag
        // quarantine_evidence_unverified marks that this was not confirmed against the staged
        // copy.
        if (current is null)
        {
            var effective = new Dictionary<string, object?>
            {
                ["preimage_ref"] = prepared.PreimageRef,
                ["target_id"] = prepared.TargetId,
                ["endpoint_mutated"] = true,
                ["quarantine_evidence_unverified"] = true,
                ["reconciled"] = true
            };
            _ledger.Append(action, "EFFECTIVE", effective);
            return new AdapterResult("EFFECTIVE", effective);
        }
        if (prepared.Snapshot.SameApprovedState(current))
        {
            var unchanged = new Dictionary<string, object?>
            {
                ["preimage_ref"] = prepared.PreimageRef,
                ["target_id"] = prepared.TargetId,
                ["endpoint_mutated"] = false,
                ["reconciled"] = true
            };
            _ledger.Append(action, "NO_CHANGE", unchanged);
            return new AdapterResult("NO_CHANGE", unchanged);
        }
        throw new ContainmentException("recovery_required", "The interrupted containment cannot be reconciled automatically.");
    }

    public async Task<PreparedPreimage> ResolvePreparedAsync(
        ActionEnvelope action,
        JsonElement payload,
        CancellationToken cancellationToken)
    {
        return await _vault.ResolveAsync(action, ReadPreimageReference(payload), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resumes an interrupted restore in up to four ways. If the original already matches, the
    /// action is recorded as RESTORED. If the logged materialization is present, metadata is
    /// applied and verified. If the path is absent, the full restore runs again. Otherwise the
    /// method throws.
    /// </summary>
    public async Task<AdapterResult> ReconcileRestoreAsync(
        ActionEnvelope action,
        LedgerActionState state,
        CancellationToken cancellationToken)
    {
        var prepared = await ResolvePreparedAsync(action, state.Payload, cancellationToken).ConfigureAwait(false);
        _namespacePolicy.ValidateRestore(action, prepared.Snapshot);
        var original = await _fileSystem.InspectAsync(
            prepared.Snapshot.Path, _maximumSourceBytes, cancellationToken).ConfigureAwait(false);
        // A file that already passes the restorable-state check means the earlier run finished
        // everything except the ledger entry. Only RESTORED is appended.
        if (original is not null && prepared.Snapshot.SameRestorableState(original))
        {
            var effective = new Dictionary<string, object?>
            {
                ["endpoint_mutated"] = true,
                ["identity_preserved"] = false,
                ["restore_source"] = "authenticated_encrypted_preimage",
                ["target_id"] = prepared.TargetId,
                ["preimage_ref"] = prepared.PreimageRef,
                ["reconciled"] = true
            };
            _ledger.Append(action, "RESTORED", effective);
            return new AdapterResult("RESTORED", effective);
        }
        // This branch applies only when a file exists and the payload holds a non-empty
        // materialized identity recorded by the RESTORE_MATERIALIZED callback.
        if (original is not null
            && TryReadMaterializationIdentity(state.Payload,
                out var materializedVolumeSerial, out var materializedFileId))
        {
            await using var materialized = await _fileSystem
                .AcquireRestoreMaterializationAsync(prepared.Snapshot.Path, cancellationToken)
                .ConfigureAwait(false);
            var materializedSnapshot = await materialized.SnapshotAsync(_maximumSourceBytes, cancellationToken).ConfigureAwait(false);
            // The volume serial and file id are compared case-insensitively with the logged
            // values. The file must also match the approved hash and size, have no alternate data
            // streams and not be a reparse point; otherwise some other file occupies the path.
            if (!string.Equals(materializedSnapshot.VolumeSerial, materializedVolumeSerial, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(materializedSnapshot.FileId, materializedFileId, StringComparison.OrdinalIgnoreCase)
                || materializedSnapshot.Sha256 != prepared.Snapshot.Sha256
                || materializedSnapshot.Size != prepared.Snapshot.Size
                || materializedSnapshot.HasAlternateDataStreams
                || materializedSnapshot.IsReparsePoint)
            {
                throw new ContainmentException(
                    "recovery_required", "The interrupted restore destination is not the exact durable materialization.");
            }
            // Metadata is applied through the materialization handle, and the file is then
            // snapshotted again. The check afterwards covers both bytes and metadata.
            await materialized.ApplySecurityMetadataAsync(prepared.Snapshot, cancellationToken).ConfigureAwait(false);
            var verified = await materialized.SnapshotAsync(_maximumSourceBytes, cancellationToken).ConfigureAwait(false);
            if (!prepared.Snapshot.SameRestorableState(verified))
            {
                throw new ContainmentException(
                    "restore_verify_failed", "The resumed restore did not match the approved bytes and metadata.");
            }
            var effective = new Dictionary<string, object?>
            {
                ["endpoint_mutated"] = true,
                ["identity_preserved"] = false,
                ["restore_source"] = "authenticated_encrypted_preimage",
                ["target_id"] = prepared.TargetId,
                ["preimage_ref"] = prepared.PreimageRef,
                ["new_file_id"] = verified.FileId,
                ["restored_sha256"] = verified.Sha256,
                ["reconciled"] = true
            };
            _ledger.Append(action, "RESTORED", effective);
            return new AdapterResult("RESTORED", effective);
        }
        if (original is null)
        {
            // With nothing at the path, the restore runs again from the start. This appends a
            // second ROLLING_BACK entry for the same action.
            return await RestoreAsync(action, prepared, cancellationToken).ConfigureAwait(false);
        }
        throw new ContainmentException("recovery_required", "The interrupted restore cannot be reconciled automatically.");
    }

    /// <summary>
    /// Returns true only when both keys are present as JSON strings and both strings are non-empty.
    /// On false, both outputs are empty.
    /// </summary>
    private static bool TryReadMaterializationIdentity(
        JsonElement payload,
        out string volumeSerial,
        out string fileId)
    {
        volumeSerial = string.Empty;
        fileId = string.Empty;
        if (!payload.TryGetProperty("restore_materialized_volume_serial", out var volume)
            || volume.ValueKind != JsonValueKind.String
            || !payload.TryGetProperty("restore_materialized_file_id", out var file)
            || file.ValueKind != JsonValueKind.String)
        {
            return false;
        }
        volumeSerial = volume.GetString() ?? string.Empty;
        fileId = file.GetString() ?? string.Empty;
        return volumeSerial.Length > 0 && fileId.Length > 0;
    }

    /// <summary>
    /// Throws when "preimage_ref" is missing or is not a string, so neither reconcile method
    /// proceeds without a reference the vault can resolve.
    /// </summary>
    public static string ReadPreimageReference(JsonElement payload)
    {
        if (!payload.TryGetProperty("preimage_ref", out var reference)
            || reference.ValueKind != JsonValueKind.String)
        {
            throw new ContainmentException("preimage_reference_missing", "The ledger has no durable preimage reference.");
        }
        return reference.GetString() ?? throw new ContainmentException("preimage_reference_invalid", "The ledger preimage reference is invalid.");
    }

    /// <summary>
    /// Copies the preimage's safe reference into a dictionary with an ordinal comparer, then
    /// overlays the given values. On a key clash, the caller's value wins.
    /// </summary>
    private static IReadOnlyDictionary<string, object?> MergeSafeReference(
        PreparedPreimage prepared,
        IReadOnlyDictionary<string, object?> values)
    {
        var value = new Dictionary<string, object?>(prepared.SafeReference(), StringComparer.Ordinal);
        foreach (var entry in values) value[entry.Key] = entry.Value;
        return value;
    }
}
