/*
 * Keeps an encrypted copy of a Startup file's bytes before a containment action and can later
 * rebuild the file from that copy. PrepareAsync checks the source bytes against the approved
 * snapshot, prunes old records and reserves space. It then seals a JSON package holding the
 * snapshot, a random staging name and the bytes with AES-GCM, under a fresh key wrapped by the key
 * protector, writes it durably and test-decrypts it. ResolveAsync rebuilds the same
 * PreparedPreimage from an opaque reference, and RestoreFallbackAsync decrypts the record and
 * renames a verified temporary file back into the original path. Per-action directories named by
 * the action id in "N" form, under the vault and staging roots, are the state these methods and
 * retention pruning share.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SylaNor.ResponseService;

public sealed class ResponseVault
{
    /// <summary>
    /// Written into each record and required to match exactly on decrypt, so a record carrying any
    /// other schema string fails with preimage_binding_failed.
    /// </summary>
    private const string SchemaVersion = "sylanor-response-preimage-v1";
    private readonly string _vaultRoot;
    private readonly string _stagingRoot;
    private readonly IKeyProtector _keyProtector;
    private readonly IVaultDirectoryProtector _directoryProtector;
    private readonly long _minimumFreeBytes;
    private readonly long _maximumVaultBytes;
    private readonly long _maximumSourceBytes;
    private readonly int _maximumRetainedActions;
    private readonly TimeSpan _maximumRetentionAge;
    private readonly ServiceIdentity _identity;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Decides whether a retained action id may be deleted. The default returns false for every id,
    /// so without a callback nothing is pruned and a full vault throws vault_retention_locked.
    /// </summary>
    private readonly Func<Guid, bool> _retentionEligibility;

    public ResponseVault(string vaultRoot, string stagingRoot, IKeyProtector keyProtector,
        IVaultDirectoryProtector directoryProtector, long minimumFreeBytes,
        long maximumVaultBytes, long maximumSourceBytes, ServiceIdentity identity,
        int maximumRetainedActions = 1000, TimeSpan? maximumRetentionAge = null,
        TimeProvider? timeProvider = null, Func<Guid, bool>? retentionEligibility = null)
    {
        // Both roots are made absolute so the path-root comparisons and combined paths below don't
        // depend on the current directory.
        _vaultRoot = Path.GetFullPath(vaultRoot);
        _stagingRoot = Path.GetFullPath(stagingRoot);
        _keyProtector = keyProtector;
        _directoryProtector = directoryProtector;
        _minimumFreeBytes = minimumFreeBytes;
        _maximumVaultBytes = maximumVaultBytes;
        _maximumSourceBytes = maximumSourceBytes;
        // Accepts 1 through 100000 retained actions.
        if (maximumRetainedActions is <= 0 or > 100_000)
            throw new ArgumentOutOfRangeException(nameof(maximumRetainedActions));
        _maximumRetainedActions = maximumRetainedActions;
        // Defaults to 30 days. Any value above zero and at most 365 days is accepted.
        TimeSpan retentionAge = maximumRetentionAge ?? TimeSpan.FromDays(30);
        if (retentionAge <= TimeSpan.Zero || retentionAge > TimeSpan.FromDays(365))
            throw new ArgumentOutOfRangeException(nameof(maximumRetentionAge));
        _maximumRetentionAge = retentionAge;
        _identity = identity;
        _timeProvider = timeProvider ?? TimeProvider.System;
        _retentionEligibility = retentionEligibility ?? (_ => false);
        // Both roots go to the directory protector once, before any per-action directory is
        // created beneath them.
        _directoryProtector.Protect(_vaultRoot);
        _directoryProtector.Protect(_stagingRoot);
    }

    public async Task<PreparedPreimage> PrepareAsync(ActionEnvelope action,
        StartupFileSnapshot snapshot, byte[] sourceBytes, CancellationToken cancellationToken)
    {
        // Size is checked before hashing, so oversized input is rejected without being read.
        if (sourceBytes.Length > _maximumSourceBytes)
            throw new ContainmentException("source_size_denied", "The Startup file exceeds the beta size limit.");
        byte[] claimed = Convert.FromHexString(snapshot.Sha256);
        byte[] actual = SHA256.HashData(sourceBytes);
        try
        {
            // Both size and digest must match. FixedTimeEquals returns false for buffers of
            // different lengths, so a wrong-length claimed digest also counts as a mismatch.
            if (sourceBytes.Length != snapshot.Size ||
                !CryptographicOperations.FixedTimeEquals(actual, claimed))
            {
                throw new ContainmentException("preimage_source_mismatch", "The locked Startup bytes do not match the approved snapshot.");
            }
        }
        finally
        {
            // Both digest buffers are cleared whether the comparison passes or throws.
            CryptographicOperations.ZeroMemory(claimed);
            CryptographicOperations.ZeroMemory(actual);
        }
        // Compares only path roots case-insensitively, so "C:\" and "c:\" match. The stricter
        // volume serial check follows once the action directories are protected.
        if (!string.Equals(Path.GetPathRoot(snapshot.Path), Path.GetPathRoot(_stagingRoot), StringComparison.OrdinalIgnoreCase))
            throw new ContainmentException("cross_volume_staging", "No same-volume protected staging root is configured.");
        // Pruning runs before the capacity check so that freed space counts. The current action is
        // excluded, so a retry never deletes its own record.
        PruneRetention(action.ActionId);
        ReserveCapacity(sourceBytes.Length);
        string actionRoot = Path.Combine(_vaultRoot, action.ActionId.ToString("N"));
        string stagingActionRoot = Path.Combine(_stagingRoot, action.ActionId.ToString("N"));
        _directoryProtector.Protect(actionRoot);
        _directoryProtector.Protect(stagingActionRoot);
        // In sandbox mode the serial check is skipped. Otherwise the staging directory's volume
        // serial must equal the one in the snapshot.
        if (!_directoryProtector.IsSandbox &&
            !string.Equals(NativeMethods.GetVolumeSerialForPath(stagingActionRoot),
                snapshot.VolumeSerial, StringComparison.OrdinalIgnoreCase))
            throw new ContainmentException("cross_volume_staging", "The protected staging directory is not on the locked file's volume.");
        string encryptedPath = Path.Combine(actionRoot, "preimage.v1.json");
        // An existing record comes from an earlier attempt for the same action. It is reused if it
        // decrypts and matches. If it is unusable it is quarantined and replaced, and if it is
        // bound to different state a vault_conflict is thrown.
        if (File.Exists(encryptedPath))
        {
            PreparedPreimage? reused = await TryReuseExistingPreimageAsync(
                action, snapshot, sourceBytes, encryptedPath, stagingActionRoot,
                cancellationToken).ConfigureAwait(false);
            if (reused is not null)
                return reused;
        }
        // 24 random hex characters. The name is stored only inside the encrypted package; no file
        // is written at this staging path here, only the path is returned.
        string stagingFileName = RandomNumberGenerator.GetHexString(24, lowercase: true) + ".held";
        string stagingPath = Path.Combine(stagingActionRoot, stagingFileName);
        if (File.Exists(stagingPath))
            throw new ContainmentException("vault_conflict", "The action vault path is already occupied.");
        var package = new PreimagePackage(snapshot, stagingFileName, sourceBytes);
        byte[] plaintext = JsonSerializer.SerializeToUtf8Bytes(package);
        // Hash of the serialized package, kept in the record and checked again after every
        // decrypt.
        string plaintextSha = Hex.Lower(SHA256.HashData(plaintext));
        // Each call draws a new 32-byte key (AES-256), a 12-byte nonce (the maximum nonce size)
        // and a 16-byte tag buffer.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        byte[] nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
        byte[] tag = new byte[AesGcm.TagByteSizes.MaxSize];
        byte[] ciphertext = new byte[plaintext.Length];
        try
        {
            using (var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
                aesGcm.Encrypt(nonce, plaintext, ciphertext, tag, action.ActionDigestBytes());
            // The record holds only the protector-wrapped key. The raw key is cleared in the outer
            // finally.
            var record = new EncryptedPreimageRecord(SchemaVersion, action.ActionId,
                _keyProtector.ProtectorId, _keyProtector.Protect(key), nonce, tag,
                ciphertext, plaintextSha);
            // The write creates a pending file and moves it without overwrite, so a record that
            // appears at encryptedPath in the meantime makes the move throw instead of being
            // replaced.
            await WriteDurablyAsync(encryptedPath, JsonSerializer.SerializeToUtf8Bytes(record),
                cancellationToken).ConfigureAwait(false);
            // Hash of the record bytes as stored on disk, returned inside the PreparedPreimage.
            string encryptedHash = await HashFileAsync(encryptedPath, cancellationToken).ConfigureAwait(false);
            // Round-trip decrypt from disk, so the wrapped key, tag and plaintext hash are all
            // proven before the result is returned. Snapshot state and byte hash must both match
            // the input.
            PreimagePackage decrypted = await DecryptAsync(action, encryptedPath, cancellationToken).ConfigureAwait(false);
            try
            {
                if (decrypted.Snapshot.StateDigest() != snapshot.StateDigest() ||
                    !CryptographicOperations.FixedTimeEquals(SHA256.HashData(decrypted.Bytes), SHA256.HashData(sourceBytes)))
                {
                    throw new ContainmentException("preimage_verify_failed", "The encrypted preimage failed its decrypt test.");
                }
            }
            finally
            {
                // The decrypted copy is cleared even when verification throws.
                CryptographicOperations.ZeroMemory(decrypted.Bytes);
            }
            // Derived only from action id and digest, so ResolveAsync can recompute it instead of
            // storing it.
            string preimageRef = _identity.OpaqueId("response-preimage", action.ActionId.ToString("D"), action.ActionDigest);
            // Binds path, volume serial, file id and content hash into one opaque target id.
            string expectedTargetId = _identity.OpaqueId("response-target", snapshot.Path,
                snapshot.VolumeSerial, snapshot.FileId, snapshot.Sha256);
            return new PreparedPreimage(action.ActionId, preimageRef, expectedTargetId,
                encryptedHash, encryptedPath, stagingPath, snapshot);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(plaintext);
        }
    }

    internal async Task<PreparedPreimage> ResolveAsync(ActionEnvelope action,
        string preimageRef, CancellationToken cancellationToken)
    {
        // The reference is recomputed and compared in fixed time. A reference of any other length
        // simply fails the comparison.
        string expected = _identity.OpaqueId("response-preimage", action.ActionId.ToString("D"), action.ActionDigest);
        if (!CryptographicOperations.FixedTimeEquals(
                Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(preimageRef)))
        {
            throw new ContainmentException("preimage_reference_invalid", "The preimage reference is not bound to this action.");
        }
        // Same layout as PrepareAsync: vault root, action id in "N" form, fixed record name.
        string encryptedPath = Path.Combine(_vaultRoot, action.ActionId.ToString("N"), "preimage.v1.json");
        if (!File.Exists(encryptedPath))
            throw new ContainmentException("preimage_reference_missing", "The encrypted preimage is missing.");
        PreimagePackage package = await DecryptAsync(action, encryptedPath, cancellationToken).ConfigureAwait(false);
        // The path is built before validation but is only returned after the name checks below
        // pass.
        string stagingPath = Path.Combine(_stagingRoot, action.ActionId.ToString("N"), package.StagingFileName);
        // The stored name must be a bare file name with no directory part or invalid character, so
        // the combined path stays inside this action's staging directory.
        if (Path.GetFileName(package.StagingFileName) != package.StagingFileName ||
            package.StagingFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
        {
            CryptographicOperations.ZeroMemory(package.Bytes);
            throw new ContainmentException("preimage_invalid", "The preimage staging reference is invalid.");
        }
        string encryptedHash = await HashFileAsync(encryptedPath, cancellationToken).ConfigureAwait(false);
        // Target id comes from the decrypted snapshot, not from a caller-supplied one.
        string targetId = _identity.OpaqueId("response-target", package.Snapshot.Path,
            package.Snapshot.VolumeSerial, package.Snapshot.FileId, package.Snapshot.Sha256);
        // Only metadata is returned, so the file bytes are cleared before returning.
        CryptographicOperations.ZeroMemory(package.Bytes);
        return new PreparedPreimage(action.ActionId, preimageRef, targetId, encryptedHash, encryptedPath,
            stagingPath, package.Snapshot);
    }

    /// <summary>
    /// Computes the same two paths as PrepareAsync without touching the disk.
    /// </summary>
    internal (string EncryptedPath, string StagingDirectory) GetDiagnosticPaths(Guid actionId) =>
        (Path.Combine(_vaultRoot, actionId.ToString("N"), "preimage.v1.json"),
            Path.Combine(_stagingRoot, actionId.ToString("N")));

    internal string TargetId(StartupFileSnapshot snapshot) =>
        _identity.OpaqueId("response-target", snapshot.Path, snapshot.VolumeSerial, snapshot.FileId, snapshot.Sha256);


    /// <summary>
    /// ContainmentException passes through unchanged. I/O, JSON and cryptographic failures become
    /// preimage_unusable, which TryReuseExistingPreimageAsync uses as its signal to quarantine.
    /// Other exception types propagate as they are.
    /// </summary>
    internal async Task<PreimagePackage> DecryptAsync(ActionEnvelope action,
        string encryptedPath, CancellationToken cancellationToken)
    {
        try
        {
            return await DecryptCoreAsync(action, encryptedPath, cancellationToken).ConfigureAwait(false);
        }
        catch (ContainmentException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or JsonException or CryptographicException)
        {
            throw new ContainmentException("preimage_unusable", "The encrypted preimage cannot be authenticated and decrypted.");
        }
    }

    private async Task<PreimagePackage> DecryptCoreAsync(ActionEnvelope action,
        string encryptedPath, CancellationToken cancellationToken)
    {
        byte[] record = await File.ReadAllBytesAsync(encryptedPath, cancellationToken).ConfigureAwait(false);
        var envelope = JsonSerializer.Deserialize<EncryptedPreimageRecord>(record)
            ?? throw new ContainmentException("preimage_invalid", "The encrypted preimage record is invalid.");
        // Binding fields are checked before the key is unwrapped: schema, action id and the
        // current protector's id.
        if (envelope.SchemaVersion != SchemaVersion || envelope.ActionId != action.ActionId ||
            envelope.ProtectorId != _keyProtector.ProtectorId)
        {
            throw new ContainmentException("preimage_binding_failed", "The encrypted preimage is not bound to this action.");
        }
        byte[] key = _keyProtector.Unprotect(envelope.ProtectedKey);
        byte[] decrypted = new byte[envelope.Ciphertext.Length];
        try
        {
            using (var aesGcm = new AesGcm(key, AesGcm.TagByteSizes.MaxSize))
                aesGcm.Decrypt(envelope.Nonce, envelope.Ciphertext, envelope.Tag, decrypted,
                    action.ActionDigestBytes());
            // A second check after authentication, against the plaintext hash stored at encrypt
            // time.
            string actualSha = Hex.Lower(SHA256.HashData(decrypted));
            if (actualSha != envelope.PlaintextSha256)
                throw new ContainmentException("preimage_hash_failed", "The decrypted preimage hash does not match.");
            // Deserialization builds a new byte array for the package bytes, so clearing decrypted
            // in the finally leaves the returned bytes intact. Callers clear those themselves.
            return JsonSerializer.Deserialize<PreimagePackage>(decrypted)
                ?? throw new ContainmentException("preimage_invalid", "The decrypted preimage is invalid.");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            CryptographicOperations.ZeroMemory(decrypted);
        }
    }

    /// <summary>
    /// Decrypts, stages the bytes in a ".restore" file next to the staging path, verifies and
    /// applies non-security metadata, then renames it into place. Security metadata is applied
    /// afterwards and everything is verified again. materializationReady and faultHook run at fixed
    /// points around the rename.
    /// </summary>
    public async Task<StartupFileSnapshot> RestoreFallbackAsync(ActionEnvelope action,
        PreparedPreimage prepared, IStartupFileSystem fileSystem,
        Action<StartupFileSnapshot> materializationReady,
        Action<string>? faultHook, CancellationToken cancellationToken)
    {
        // The restore refuses to proceed if anything already exists at the original path, before
        // any write.
        if (fileSystem.FileExists(prepared.Snapshot.Path))
            throw new ContainmentException("restore_conflict", "The original Startup path is occupied.");
        PreimagePackage package = await DecryptAsync(action, prepared.EncryptedPath, cancellationToken).ConfigureAwait(false);
        try
        {
            // The decrypted snapshot must match the prepared one exactly.
            if (package.Snapshot.StateDigest() != prepared.Snapshot.StateDigest())
                throw new ContainmentException("preimage_binding_failed", "The restore preimage metadata changed.");
            string temporary = prepared.StagingPath + ".restore";
            bool reusableTemporary = false;
            // A leftover temporary file from an interrupted restore is reused only if its hash and
            // size match and it has no alternate streams and is no reparse point.
            if (fileSystem.FileExists(temporary))
            {
                await using ILockedStartupFile existing = await fileSystem.AcquireAsync(temporary,
                    cancellationToken).ConfigureAwait(false);
                try
                {
                    StartupFileSnapshot observed = await existing.SnapshotAsync(
                        _maximumSourceBytes, cancellationToken).ConfigureAwait(false);
                    reusableTemporary = observed.Sha256 == prepared.Snapshot.Sha256 &&
                        observed.Size == prepared.Snapshot.Size &&
                        !observed.HasAlternateDataStreams && !observed.IsReparsePoint;
                }
                catch (ContainmentException exception) when (exception.Code == "source_size_denied")
                {
                    reusableTemporary = false;
                }
                if (!reusableTemporary)
                {
                    // The unusable leftover is renamed aside with a random suffix. This frees the
                    // temporary path for the non-overwriting write that follows.
                    string discarded = temporary + ".discarded-" +
                        RandomNumberGenerator.GetHexString(12, lowercase: true);
                    await existing.RenameAsync(discarded, cancellationToken).ConfigureAwait(false);
                }
            }
            if (!reusableTemporary)
                await WriteDurablyAsync(temporary, package.Bytes, cancellationToken).ConfigureAwait(false);
            await using ILockedStartupFile materialized = await fileSystem.AcquireRestoreMaterializationAsync(
                temporary, cancellationToken).ConfigureAwait(false);
            StartupFileSnapshot temporarySnapshot = await materialized.SnapshotAsync(
                _maximumSourceBytes, cancellationToken).ConfigureAwait(false);
            // Checked again whether the file was reused or freshly written, now through the
            // materialization lock.
            if (temporarySnapshot.Sha256 != prepared.Snapshot.Sha256 ||
                temporarySnapshot.Size != prepared.Snapshot.Size ||
                temporarySnapshot.HasAlternateDataStreams || temporarySnapshot.IsReparsePoint)
            {
                throw new ContainmentException("restore_hash_failed", "The private restore temp does not match the authenticated preimage bytes.");
            }
            // Non-security metadata is applied before the rename, security metadata only after it.
            await materialized.ApplyNonSecurityMetadataAsync(prepared.Snapshot, cancellationToken).ConfigureAwait(false);

            StartupFileSnapshot preRenameSnapshot = await materialized.SnapshotAsync(
                _maximumSourceBytes, cancellationToken).ConfigureAwait(false);
            if (!prepared.Snapshot.SameContentAndNonSecurityState(preRenameSnapshot))
                throw new ContainmentException("restore_metadata_failed", "The private restore temp metadata did not verify.");
            // The callback receives the verified snapshot before the rename, so whatever it
            // records precedes the file reappearing at the original path.
            materializationReady(preRenameSnapshot);
            faultHook?.Invoke("after_restore_materialized_transition_before_rename");

            await materialized.RenameAsync(prepared.Snapshot.Path, cancellationToken).ConfigureAwait(false);
            faultHook?.Invoke("after_restore_rename_before_security_metadata");
            await materialized.ApplySecurityMetadataAsync(prepared.Snapshot, cancellationToken).ConfigureAwait(false);
            faultHook?.Invoke("after_restore_rename_before_verify");
            StartupFileSnapshot snapshot = await materialized.SnapshotAsync(
                _maximumSourceBytes, cancellationToken).ConfigureAwait(false);
            // The final check covers bytes and all restorable metadata at the original path.
            if (!prepared.Snapshot.SameRestorableState(snapshot))
                throw new ContainmentException("restore_verify_failed", "The reconstructed Startup bytes and metadata did not verify.");
            return snapshot;
        }
        finally
        {
            // Cleared on every exit, including verification failures.
            CryptographicOperations.ZeroMemory(package.Bytes);
        }
    }

    private void ReserveCapacity(long sourceBytes)
    {
        string root = Path.GetPathRoot(_vaultRoot) ?? throw new ContainmentException("vault_volume_missing", "Vault volume is unavailable.");
        var drive = new DriveInfo(root);
        // Twice the source size plus 1 MiB. For example, a 10 MiB source gives 22020096 bytes.
        // checked throws OverflowException if the product overflows.
        long reserve = checked(sourceBytes * 2 + 1024L * 1024L);
        // Free space minus the reserve must stay at or above the minimum. For example, 100 MiB
        // free minus 21 MiB is 79 MiB, which passes a 64 MiB minimum.
        if (!drive.IsReady || drive.AvailableFreeSpace - reserve < _minimumFreeBytes)
            throw new ContainmentException("vault_free_space", "The Response Vault free-space reserve would be breached.");
        // If both roots are the same path, they are compared case-insensitively and collapsed to
        // one, so their files are not counted twice.
        string[] roots = new[] { _vaultRoot, _stagingRoot }.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        // Sums every file under both roots recursively on each call, so the cost grows with vault
        // size.
        long consumed = roots.Sum(static path => Directory.EnumerateFiles(path, "*", SearchOption.AllDirectories)
            .Sum(static file => new FileInfo(file).Length));
        // Existing usage plus the new reserve must fit within the vault limit.
        if (consumed + reserve > _maximumVaultBytes)
            throw new ContainmentException("vault_capacity", "The Response Vault capacity limit would be exceeded.");
    }

    private void PruneRetention(Guid excludedActionId)
    {
        try
        {
            DateTime now = _timeProvider.GetUtcNow().UtcDateTime;
            // Lists every other action directory, oldest last write first.
            var directories = Directory.EnumerateDirectories(_vaultRoot)
                .Select(static path => new DirectoryInfo(path))
                .Where(info => !string.Equals(info.Name, excludedActionId.ToString("N"),
                    StringComparison.OrdinalIgnoreCase))
                .OrderBy(static info => info.LastWriteTimeUtc)
                .ToList();
            // Iterates over a copy so entries can be removed from the list inside the loop.
            foreach (DirectoryInfo info in directories.ToArray())
            {
                // Age pass: deletes only entries older than the retention age that are also
                // eligible.
                if (now - info.LastWriteTimeUtc <= _maximumRetentionAge || !CanPrune(info)) continue;
                DeleteRetainedAction(info);
                directories.Remove(info);
            }
            // Count pass: deletes until fewer than the maximum remain. For example, with a maximum
            // of 1000 and 1000 other actions, one is deleted, leaving 999 besides the current
            // action.
            while (directories.Count >= _maximumRetainedActions)
            {
                // Because the list is sorted, this picks the oldest eligible entry.
                DirectoryInfo? eligible = directories.FirstOrDefault(CanPrune);
                if (eligible is null)
                    throw new ContainmentException("vault_retention_locked", "The Response Vault is full of active or unresolved restore records.");
                DeleteRetainedAction(eligible);
                directories.Remove(eligible);
            }
        }
        catch (ContainmentException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or LedgerException)
        {
            throw new ContainmentException("vault_retention_unavailable", "The Response Vault retention boundary could not be verified.");
        }
    }

    private bool CanPrune(DirectoryInfo info)
    {
        // Directories whose names are not a 32-hex "N" GUID are never pruned.
        if (!Guid.TryParseExact(info.Name, "N", out Guid actionId)) return false;
        return _retentionEligibility(actionId);
    }

    private void DeleteRetainedAction(DirectoryInfo info)
    {
        // The staging directory with the same name is removed after the vault directory.
        string staging = Path.Combine(_stagingRoot, info.Name);
        info.Delete(recursive: true);
        if (Directory.Exists(staging))
            Directory.Delete(staging, recursive: true);
    }

    private static async Task WriteDurablyAsync(string path, byte[] bytes, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix keeps concurrent or leftover pending files from colliding.
        string pendingPath = path + ".pending-" + RandomNumberGenerator.GetHexString(12, lowercase: true);
        try
        {
            // CreateNew fails if the pending file exists. WriteThrough together with
            // Flush(flushToDisk: true) pushes the bytes past OS buffers before the move.
            await using (var stream = new FileStream(pendingPath, FileMode.CreateNew, FileAccess.Write, FileShare.None,
                             bufferSize: 64 * 1024, options: FileOptions.Asynchronous | FileOptions.WriteThrough))
            {
                await stream.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
                await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                stream.Flush(flushToDisk: true);
            }
            // With overwrite false the move throws if the target already exists. The pending file
            // is then removed in the finally.
            File.Move(pendingPath, path, overwrite: false);
        }
        finally
        {
            // After a successful move the pending path no longer exists, so this only cleans up
            // after failures.
            if (File.Exists(pendingPath))
                File.Delete(pendingPath);
        }
    }

    private async Task<PreparedPreimage?> TryReuseExistingPreimageAsync(ActionEnvelope action,
        StartupFileSnapshot snapshot, byte[] sourceBytes, string encryptedPath, string stagingActionRoot,
        CancellationToken cancellationToken)
    {
        PreimagePackage package;
        try
        {
            package = await DecryptAsync(action, encryptedPath, cancellationToken).ConfigureAwait(false);
        }
        catch (ContainmentException exception) when (exception.Code == "preimage_unusable")
        {
            // Quarantine the unusable record rather than deleting it.
            string discarded = encryptedPath + ".discarded-" +
                RandomNumberGenerator.GetHexString(12, lowercase: true);
            // Moving the record aside frees encryptedPath. Returning null makes PrepareAsync write
            // a fresh record there.
            File.Move(encryptedPath, discarded, overwrite: false);
            return null;
        }
        try
        {
            byte[] existingHash = SHA256.HashData(package.Bytes);
            byte[] sourceHash = SHA256.HashData(sourceBytes);
            try
            {
                // The stored snapshot state and byte hash must both equal the current source.
                // Otherwise the same action id is refusing to cover different content.
                bool sameState = package.Snapshot.StateDigest() == snapshot.StateDigest() &&
                    CryptographicOperations.FixedTimeEquals(existingHash, sourceHash);
                if (!sameState)
                    throw new ContainmentException("vault_conflict", "The existing durable preimage is bound to different source state.");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(existingHash);
                CryptographicOperations.ZeroMemory(sourceHash);
            }
            // Same bare-name check as ResolveAsync.
            if (Path.GetFileName(package.StagingFileName) != package.StagingFileName ||
                package.StagingFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                throw new ContainmentException("preimage_invalid", "The existing preimage staging reference is invalid.");
            string encryptedHash = await HashFileAsync(encryptedPath, cancellationToken).ConfigureAwait(false);
            string preimageRef = _identity.OpaqueId("response-preimage", action.ActionId.ToString("D"), action.ActionDigest);
            string expectedTargetId = _identity.OpaqueId("response-target", snapshot.Path,
                snapshot.VolumeSerial, snapshot.FileId, snapshot.Sha256);
            // The staging path uses the stored name, so retries keep the name chosen by the first
            // attempt.
            return new PreparedPreimage(action.ActionId, preimageRef, expectedTargetId, encryptedHash,
                encryptedPath, Path.Combine(stagingActionRoot, package.StagingFileName), snapshot);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(package.Bytes);
        }
    }

    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        // FileShare.Read lets other readers open the file while it is hashed but keeps writers
        // out.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, options: FileOptions.Asynchronous | FileOptions.SequentialScan);
        byte[] digest = await SHA256.HashDataAsync(stream, cancellationToken);
        return Hex.Lower(digest);
    }
}

internal static class ActionEnvelopeCryptoExtensions
{
    /// <summary>
    /// Hex-decodes the action digest for use as AES-GCM associated data. Encrypt and decrypt must
    /// see the same digest string, or decryption fails.
    /// </summary>
    public static byte[] ActionDigestBytes(this ActionEnvelope action) => Convert.FromHexString(action.ActionDigest);
}

/// <summary>
/// Returns the boot id fixed at construction. Null, empty or whitespace ids throw there.
/// </summary>
public sealed class FixedBootIdentityProvider(string bootId) : IBootIdentityProvider
{
    public string CurrentBootId { get; } = string.IsNullOrWhiteSpace(bootId)
        ? throw new ArgumentException("A boot identity is required.", nameof(bootId))
        : bootId;
}
