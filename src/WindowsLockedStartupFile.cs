/*
 * Holds one Windows file open through a single handle that other processes may only share for
 * reading, so every snapshot, read, metadata write and rename acts on the same file object.
 * SnapshotAsync gathers the file's times, attributes, volume serial, file ID, SHA-256, owner,
 * SDDL, final path, stream, reparse and link facts from that handle. The two apply methods write
 * an approved snapshot's times, attributes, owner and DACL back. RenameAsync moves the file by
 * handle and updates CurrentPath. Native failures surface as IOException carrying the Win32 error.
 * Disposal closes the handle, and nothing else works after it.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace SylaNor.ResponseService;

/// <summary>An exclusive, handle-bound Windows file.</summary>
internal sealed class WindowsLockedStartupFile : ILockedStartupFile
{
    // Read for the bytes, attributes and descriptor; write-attributes for times and attributes;
    // DELETE for the rename; WRITE_DAC and WRITE_OWNER for the owner and DACL.
    private const uint Access = 0x0001 | 0x0080 | 0x0100 | 0x00010000 | 0x00020000 | 0x00040000 | 0x00080000;
    /// <summary>
    /// The object type that tells GetSecurityInfo the handle is a file.
    /// </summary>
    private const int SeFileObject = 1;
    /// <summary>
    /// Owner, group and DACL are read together; they are the same sections rendered into SDDL in
    /// ReadOwnerAndSddl.
    /// </summary>
    private const uint OwnerGroupDacl = 0x1 | 0x2 | 0x4;
    private const uint OwnerSecurityInformation = 0x1;
    private const uint DaclSecurityInformation = 0x4;
    /// <summary>
    /// One of these two flags accompanies the DACL section on every write;
    /// ApplySecurityMetadataAsync picks it from the approved descriptor.
    /// </summary>
    private const uint ProtectedDacl = 0x80000000;
    private const uint UnprotectedDacl = 0x20000000;
    private const uint FileAttributeReparsePoint = 0x0400;
    /// <summary>
    /// These three codes are the ones HasAlternateDataStreams tells apart when listing streams
    /// fails.
    /// </summary>
    private const int ErrorHandleEof = 38;
    private const int ErrorInsufficientBuffer = 122;
    private const int ErrorMoreData = 234;
    /// <summary>
    /// Owned by this instance and closed only by DisposeAsync.
    /// </summary>
    private readonly SafeFileHandle _handle;
    /// <summary>
    /// Changes only after a successful rename; the final path in a snapshot is read from the handle
    /// instead.
    /// </summary>
    private string _currentPath;

    /// <summary>
    /// The open's failure detail is discarded; a null handle reaches the private constructor, which
    /// turns it into FileNotFoundException.
    /// </summary>
    public WindowsLockedStartupFile(string path)
        : this(path, LocalHandleTraversal.TryOpenExisting(path, Access, FileShare.Read, LocalPathTargetKind.File, sequential: true, out _))
    {
    }

    private WindowsLockedStartupFile(string path, SafeFileHandle? handle)
    {
        _handle = handle ?? throw new FileNotFoundException("The file does not exist.", path);
        _currentPath = path;
    }

    // The restore temp and the restored file take the same exclusive open as any existing file.
    public static WindowsLockedStartupFile OpenRestoreMaterialization(string path) => new(path);

    /// <summary>
    /// Opens by directory and file name instead of by the full path string.
    /// </summary>
    public static WindowsLockedStartupFile OpenDirectChild(AuthorizedStartupPath authorizedPath) =>
        new(authorizedPath.FullPath, LocalHandleTraversal.TryOpenDirectChild(authorizedPath.DirectoryPath,
            authorizedPath.FileName, Access, FileShare.Read, LocalPathTargetKind.File, sequential: true, out _));

    public string CurrentPath => _currentPath;

    public Task<StartupFileSnapshot> SnapshotAsync(long maximumBytes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Metadata and identity are read before the bytes; the share mode keeps writers out
        // between these calls.
        var basic = NativeMethods.Query<NativeMethods.FileBasicInfo>(_handle, NativeMethods.FileBasicInfoClass);
        var standard = NativeMethods.Query<NativeMethods.FileStandardInfo>(_handle, NativeMethods.FileStandardInfoClass);
        var (volumeSerial, fileId) = NativeMethods.GetFileIdentity(_handle);
        byte[] bytes = ReadBounded(maximumBytes);
        string sha256;
        try
        {
            sha256 = Hex.Lower(SHA256.HashData(bytes));
        }
        finally
        {
            // Zeroing clears the contents but keeps the array's length, which the snapshot's size
            // field reads below.
            CryptographicOperations.ZeroMemory(bytes);
        }
        var (ownerSid, sddl) = ReadOwnerAndSddl();
        return Task.FromResult(new StartupFileSnapshot(
            _currentPath,
            FinalPath(),
            volumeSerial,
            fileId,
            sha256,
            bytes.Length,
            ownerSid,
            sddl,
            (FileAttributes)basic.FileAttributes,
            new DateTimeOffset(DateTime.FromFileTimeUtc(basic.CreationTime)),
            new DateTimeOffset(DateTime.FromFileTimeUtc(basic.LastWriteTime)),
            HasAlternateDataStreams(),
            (basic.FileAttributes & FileAttributeReparsePoint) != 0,
            standard.NumberOfLinks));
    }

    /// <summary>
    /// The returned buffer is not cleared here; the caller owns it.
    /// </summary>
    public Task<byte[]> ReadAllAsync(long maximumBytes, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(ReadBounded(maximumBytes));
    }

    public Task ApplyNonSecurityMetadataAsync(StartupFileSnapshot approved, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Zero last-access and change times leave them to the file system.
        var info = new NativeMethods.FileBasicInfo
        {
            CreationTime = approved.CreationTimeUtc.ToFileTime(),
            LastWriteTime = approved.LastWriteTimeUtc.ToFileTime(),
            FileAttributes = (uint)approved.Attributes,
        };
        // The struct's size is passed so the native call reads exactly the managed layout.
        if (!NativeMethods.SetFileInformationByHandle(_handle, NativeMethods.FileBasicInfoClass, ref info, (uint)Marshal.SizeOf<NativeMethods.FileBasicInfo>()))
            throw Failure("take its approved times and attributes");
        return Task.CompletedTask;
    }

    public Task ApplySecurityMetadataAsync(StartupFileSnapshot approved, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Security descriptors need Windows.");
        // An SDDL string that cannot be parsed throws from this constructor before anything is
        // written.
        var descriptor = new RawSecurityDescriptor(approved.SecurityDescriptorSddl);
        // A missing owner or a NULL DACL (full access for everyone) is never written.
        if (descriptor.Owner is null || descriptor.DiscretionaryAcl is null)
            throw new ContainmentException("restore_security_invalid", "The approved security descriptor has no owner or DACL.");
        // The owner SID and DACL are flattened to their binary forms for the native call.
        byte[] owner = new byte[descriptor.Owner.BinaryLength];
        descriptor.Owner.GetBinaryForm(owner, 0);
        byte[] dacl = new byte[descriptor.DiscretionaryAcl.BinaryLength];
        descriptor.DiscretionaryAcl.GetBinaryForm(dacl, 0);
        // The protection flag decides whether the parent's inheritable entries apply, as in the SDDL.
        bool isProtected = (descriptor.ControlFlags & ControlFlags.DiscretionaryAclProtected) != 0;
        // Owner and DACL go in one call; the group is read into snapshots but never written back.
        NativeMethods.SetOwnerAndDacl(_handle,
            OwnerSecurityInformation | DaclSecurityInformation | (isProtected ? ProtectedDacl : UnprotectedDacl), owner, dacl);
        return Task.CompletedTask;
    }

    public Task RenameAsync(string destination, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A relative name would resolve against the process's current directory.
        if (!LocalPathPolicy.TryNormalize(destination, out var normalized))
            throw new ContainmentException("local_path_denied", "The rename destination must be a fully qualified local path.");
        // If the native rename throws, _currentPath is left unchanged; on success it keeps the
        // caller's spelling, not the normalized form.
        NativeMethods.RenameByHandle(_handle, normalized);
        _currentPath = destination;
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _handle.Dispose();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// The size comes from the handle before anything is read; writers are shut out by the share
    /// mode, so the length cannot change while the bytes are read.
    /// </summary>
    private byte[] ReadBounded(long maximumBytes)
    {
        // Example: with a limit of 1024, a 1025-byte file is refused and a 1024-byte file is read.
        // An empty file gives an empty array, and the loop never runs.
        long length = NativeMethods.Query<NativeMethods.FileStandardInfo>(_handle, NativeMethods.FileStandardInfoClass).EndOfFile;
        if (length > maximumBytes)
            throw new ContainmentException("source_size_denied", "The file exceeds the size limit.");
        byte[] bytes = new byte[length];
        try
        {
            for (int read = 0; read < bytes.Length;)
            {
                // Each read starts at the count already read, so short reads continue where the
                // last one stopped.
                int count = RandomAccess.Read(_handle, bytes.AsSpan(read), read);
                if (count == 0)
                    throw new IOException("The locked file ended before its recorded length.");
                read += count;
            }
            return bytes;
        }
        catch
        {
            // A partly filled buffer is cleared before the exception leaves.
            CryptographicOperations.ZeroMemory(bytes);
            throw;
        }
    }

    private (string OwnerSid, string Sddl) ReadOwnerAndSddl()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("Security descriptors need Windows.");
        // GetSecurityInfo returns its error code directly instead of setting the last error.
        uint error = NativeMethods.GetSecurityInfo(_handle, SeFileObject, OwnerGroupDacl, out _, out _, out _, out _, out IntPtr descriptor);
        if (error != 0)
            throw new IOException("The security descriptor of the locked file could not be read.", new Win32Exception((int)error));
        try
        {
            byte[] binary = new byte[NativeMethods.GetSecurityDescriptorLength(descriptor)];
            Marshal.Copy(descriptor, binary, 0, binary.Length);
            var raw = new RawSecurityDescriptor(binary, 0);
            string owner = raw.Owner?.Value ?? throw new IOException("The locked file has no owner.");
            return (owner, raw.GetSddlForm(AccessControlSections.Owner | AccessControlSections.Group | AccessControlSections.Access));
        }
        finally
        {
            // The descriptor was allocated by GetSecurityInfo and is freed once here; the
            // discarded out pointers point into it.
            NativeMethods.LocalFree(descriptor);
        }
    }

    /// <summary>The normalized DOS path of the open object, without the "\\?\" prefix.</summary>
    private string FinalPath()
    {
        // Paths up to 511 characters fit on the first call.
        char[] buffer = new char[512];
        while (true)
        {
            // Flags of zero ask for the normalized name with a drive letter.
            uint length = NativeMethods.GetFinalPathNameByHandleW(_handle, buffer, (uint)buffer.Length, 0);
            if (length == 0)
                throw Failure("report its final path");
            // A result as long as the buffer is the size needed, terminator included.
            if (length >= buffer.Length)
            {
                // Example: for a 700-character path the first call returns 701, the buffer grows
                // to 701, and the second call returns 700.
                buffer = new char[length];
                continue;
            }
            string path = new(buffer, 0, (int)length);
            // "\\?\C:\x" becomes "C:\x", so the result compares with ordinary paths.
            return path.StartsWith(@"\\?\", StringComparison.Ordinal) ? path[4..] : path;
        }
    }

    /// <summary>
    /// FILE_STREAM_INFO entries: next-entry offset, name length in bytes, two 64-bit sizes, then the
    /// name at offset 24. Any stream besides the unnamed "::$DATA" is an alternate stream.
    /// </summary>
    private bool HasAlternateDataStreams()
    {
        // Sizes double from 4096; the cap check below stops growth at 1 MiB.
        for (int size = 4096; ; size *= 2)
        {
            IntPtr buffer = Marshal.AllocHGlobal(size);
            try
            {
                if (NativeMethods.GetFileInformationByHandleEx(_handle, NativeMethods.FileStreamInfoClass, buffer, (uint)size))
                {
                    for (int offset = 0; ; )
                    {
                        int next = Marshal.ReadInt32(buffer, offset);
                        int nameBytes = Marshal.ReadInt32(buffer, offset + 4);
                        // The length is in bytes, so it is halved for UTF-16 characters; a named
                        // stream such as ":Zone.Identifier:$DATA" returns true at once.
                        if (Marshal.PtrToStringUni(buffer + offset + 24, nameBytes / 2) != "::$DATA")
                            return true;
                        if (next == 0)
                            return false;
                        offset += next;
                    }
                }
                // The last error is read before FreeHGlobal runs in the finally block.
                int error = Marshal.GetLastWin32Error();
                // A file without any stream reports end of file.
                if (error == ErrorHandleEof)
                    return false;
                // Only a too-small buffer retries: sizes run 4096, 8192 and so on up to 1048576,
                // where the next such error throws.
                if (error is not (ErrorMoreData or ErrorInsufficientBuffer) || size >= 1 << 20)
                    throw new IOException("The streams of the locked file could not be listed.", new Win32Exception(error));
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

    /// <summary>
    /// Must be called straight after the failed native call, before anything else replaces the last
    /// error.
    /// </summary>
    private static IOException Failure(string what) =>
        new("The locked file could not " + what + ".", new Win32Exception(Marshal.GetLastWin32Error()));
}
