/*
 * Captures a startup file's identity, content hash, ownership, security descriptor, attributes and
 * timestamps, and compares two such captures at several levels of strictness. The adapter class
 * opens files through locked-file objects. InspectAsync acquires a lock on a path, takes a
 * snapshot and disposes the lock before returning. A missing file yields null instead of an
 * exception.
 */
using System.Runtime.InteropServices;
using System.Security;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
 
namespace SylaNor.ResponseService;
 
public sealed record StartupFileSnapshot(
    string Path,
    string ResolvedPath,
    string VolumeSerial,
    string FileId,
    string Sha256,
    long Size,
    string OwnerSid,
    string SecurityDescriptorSddl,
    FileAttributes Attributes,
    DateTimeOffset CreationTimeUtc,
    DateTimeOffset LastWriteTimeUtc,
    bool HasAlternateDataStreams,
    bool IsReparsePoint,
    uint LinkCount = 1)
{
    /// <summary>
    /// Puts every field into an ordinal-keyed dictionary, with timestamps formatted by
    /// DurableLedger.FormatTimestamp, and serializes it to JSON. The hash of that JSON is the
    /// digest, so a change in any field, path and link count included, changes it.
    /// </summary>
    public string StateDigest()
    {
        Dictionary<string, object?> canonical = new(StringComparer.Ordinal)
        {
            ["attributes"] = (int)Attributes,
            ["creation_time_utc"] = DurableLedger.FormatTimestamp(CreationTimeUtc),
            ["file_id"] = FileId,
            ["has_alternate_data_streams"] = HasAlternateDataStreams,
            ["is_reparse_point"] = IsReparsePoint,
            ["link_count"] = LinkCount,
            ["last_write_time_utc"] = DurableLedger.FormatTimestamp(LastWriteTimeUtc),
            ["owner_sid"] = OwnerSid,
            ["path"] = Path,
            ["resolved_path"] = ResolvedPath,
            ["security_descriptor_sddl"] = SecurityDescriptorSddl,
            ["sha256"] = Sha256,
            ["size"] = Size,
            ["volume_serial"] = VolumeSerial
        };
        // The bytes are parsed back because CanonicalJson.Sha256 takes a JsonElement, not a
        // dictionary.
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(canonical);
        using JsonDocument document = JsonDocument.Parse(bytes);
        return CanonicalJson.Sha256(document.RootElement);
    }

    /// <summary>
    /// Identity comes only from volume serial plus file ID, compared case-insensitively, so a
    /// renamed file is still the same object and a replaced file is not.
    /// </summary>
    public bool SameObject(StartupFileSnapshot other) =>
        string.Equals(VolumeSerial, other.VolumeSerial, StringComparison.OrdinalIgnoreCase)
        && string.Equals(FileId, other.FileId, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Path, resolved path, file ID, volume serial and link count are not compared here.
    /// </summary>
    public bool SameRestorableState(StartupFileSnapshot other) =>
        SameContentAndNonSecurityState(other)
        && string.Equals(OwnerSid, other.OwnerSid, StringComparison.OrdinalIgnoreCase)
        && SameOwnerAndDaclSecurityState(SecurityDescriptorSddl, other.SecurityDescriptorSddl);

    /// <summary>
    /// Ignores owner and security descriptor. Timestamps must match exactly.
    /// </summary>
    public bool SameContentAndNonSecurityState(StartupFileSnapshot other) =>
        string.Equals(Sha256, other.Sha256, StringComparison.Ordinal)
        && Size == other.Size
        && Attributes == other.Attributes
        && CreationTimeUtc == other.CreationTimeUtc
        && LastWriteTimeUtc == other.LastWriteTimeUtc
        && HasAlternateDataStreams == other.HasAlternateDataStreams
        && IsReparsePoint == other.IsReparsePoint;

    public bool SameObjectAndRestorableState(StartupFileSnapshot other) =>
        SameObject(other) && SameRestorableState(other);

    /// <summary>
    /// Stricter than SameObjectAndRestorableState, because the digest also covers path, resolved
    /// path and link count.
    /// </summary>
    public bool SameApprovedState(StartupFileSnapshot other) =>
        SameObject(other) && StateDigest() == other.StateDigest();

    private static bool SameOwnerAndDaclSecurityState(string left, string right)
    {
        // Identical SDDL text matches without parsing.
        if (string.Equals(left, right, StringComparison.Ordinal))
        {
            return true;
        }

        try
        {
            RawSecurityDescriptor leftDescriptor = new(left);
            RawSecurityDescriptor rightDescriptor = new(right);
            // A descriptor that differs from the other only in the auto-inherited DACL flag still
            // counts as equal.
            const ControlFlags dynamicOnlyControlFlags = ControlFlags.DiscretionaryAclAutoInherited;

            // Only control flags, owner and DACL are checked; group and SACL differences are
            // ignored.
            if (((leftDescriptor.ControlFlags & ~dynamicOnlyControlFlags) !=
                    (rightDescriptor.ControlFlags & ~dynamicOnlyControlFlags))
                || !Equals(leftDescriptor.Owner, rightDescriptor.Owner))
            {
                return false;
            }

            RawAcl? leftDacl = leftDescriptor.DiscretionaryAcl;
            RawAcl? rightDacl = rightDescriptor.DiscretionaryAcl;

            // Two missing DACLs are equal, while a missing DACL never matches a present one.
            if (leftDacl is null || rightDacl is null)
            {
                return leftDacl is null && rightDacl is null;
            }

            // A length mismatch means the DACLs cannot be byte-identical, so the copy is skipped.
            if (leftDacl.BinaryLength != rightDacl.BinaryLength)
            {
                return false;
            }

            byte[] leftDaclBytes = new byte[leftDacl.BinaryLength];
            byte[] rightDaclBytes = new byte[rightDacl.BinaryLength];
            leftDacl.GetBinaryForm(leftDaclBytes, 0);
            rightDacl.GetBinaryForm(rightDaclBytes, 0);

            // The comparison is byte-wise, so the same ACEs in a different order do not match.
            return leftDaclBytes.AsSpan().SequenceEqual(rightDaclBytes);
        }
        catch (ArgumentException)
        {
            // SDDL that cannot be parsed is treated as a mismatch rather than thrown.
            return false;
        }
    }
}
 
/// <summary>Path-based Windows adapter.</summary>
public sealed class WindowsStartupFileSystem : IStartupFileSystem
{
    /// <summary>
    /// The FILE_READ_ATTRIBUTES access right, used by FileExists so that opening the file does not
    /// request content access.
    /// </summary>
    private const uint FileReadAttributes = 0x00000080;

    public Task<ILockedStartupFile> AcquireAsync(string path, CancellationToken cancellationToken)
    {
        // Cancellation is checked only before the synchronous open; once the file is opened the
        // token has no further effect.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<ILockedStartupFile>(new WindowsLockedStartupFile(path));
    }

    public Task<ILockedStartupFile> AcquireRestoreMaterializationAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<ILockedStartupFile>(
            WindowsLockedStartupFile.OpenRestoreMaterialization(path));
    }

    public Task<ILockedStartupFile> AcquireDirectChildAsync(
        AuthorizedStartupPath authorizedPath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult<ILockedStartupFile>(
            WindowsLockedStartupFile.OpenDirectChild(authorizedPath));
    }
 
    public async Task<StartupFileSnapshot?> InspectAsync(string path, long maximumBytes, CancellationToken cancellationToken)
    {
        try
        {
            // The lock is released when this scope exits, after the snapshot has finished.
            await using ILockedStartupFile file = await AcquireAsync(path, cancellationToken).ConfigureAwait(false);
            return await file.SnapshotAsync(maximumBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (FileNotFoundException)
        {
            // Only FileNotFoundException maps to null; other failures propagate to the caller.
            return null;
        }
    }

    public bool FileExists(string path)
    {
        using SafeFileHandle? handle = LocalHandleTraversal.TryOpenExisting(
            path,
            FileReadAttributes,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            LocalPathTargetKind.Any,
            sequential: false,
            out _);
        // A null handle covers both a missing path and one that could not be opened. The broad
        // share mode keeps other open handles from causing a false negative.
        return handle is not null;
    }

    /// <summary>
    /// Creates any missing parent directories and does nothing if the directory already exists.
    /// </summary>
    public void CreateDirectory(string path) => Directory.CreateDirectory(path);
}
