/*
 * Opens an existing file or directory on a local drive one path component at a time, each one
 * relative to its parent's handle, so that no reparse point on the way is followed.
 * TryOpenExisting checks the path and the drive type, opens the drive root, then walks the
 * components through OpenRelative (NtCreateFile), checking each new handle with EnsureSafeHandle
 * before it closes the parent. TryOpenDirectChild reuses that walk for the directory and then
 * opens a single name beneath it. A missing target gives null, while reparse points, type
 * mismatches and other failures throw.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SylaNor.ResponseService;

internal static class LocalHandleTraversal
{
    /// <summary>
    /// Access and option masks for CreateFileW and NtCreateFile; the CreateFileW reparse flag and
    /// the NtCreateFile reparse option share a value but go to different parameters.
    /// </summary>
    private const uint FileReadAttributes = 0x0080;
    private const uint FileTraverse = 0x0020;
    private const uint Synchronize = 0x00100000;
    private const uint OpenExistingDisposition = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint FileFlagOpenReparsePoint = 0x00200000;
    private const uint FileOpen = 0x00000001;
    private const uint FileDirectoryFile = 0x00000001;
    private const uint FileSequentialOnly = 0x00000004;
    private const uint FileSynchronousIoNonAlert = 0x00000020;
    private const uint FileNonDirectoryFile = 0x00000040;
    private const uint FileOpenForBackupIntent = 0x00004000;
    private const uint FileOpenReparsePoint = 0x00200000;
    private const uint ObjCaseInsensitive = 0x00000040;
    private const uint ObjDontReparse = 0x00001000;
    /// <summary>
    /// Drive types that IsAcceptedLocalDriveType rejects.
    /// </summary>
    private const uint DriveUnknown = 0;
    private const uint DriveNoRootDirectory = 1;
    private const uint DriveRemote = 4;
    /// <summary>
    /// Attribute bits that EnsureSafeHandle reads back from an opened handle.
    /// </summary>
    private const uint FileAttributeReparsePoint = 0x00000400;
    private const uint FileAttributeDirectory = 0x00000010;
    /// <summary>
    /// Win32 codes after conversion from NTSTATUS; the first two mean a missing target and produce
    /// null, and the other six are treated as reparse failures.
    /// </summary>
    private const int ErrorFileNotFound = 2;
    private const int ErrorPathNotFound = 3;
    private const int ErrorCantAccessFile = 1920;
    private const int ErrorNotAReparsePoint = 4390;
    private const int ErrorReparseAttributeConflict = 4391;
    private const int ErrorInvalidReparseData = 4392;
    private const int ErrorReparseTagInvalid = 4393;
    private const int ErrorReparseTagMismatch = 4394;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveTypeW(string rootPathName);

    [DllImport("ntdll.dll")]
    private static extern int NtCreateFile(
        out nint fileHandle,
        uint desiredAccess,
        ref ObjectAttributes objectAttributes,
        out IoStatusBlock ioStatusBlock,
        nint allocationSize,
        uint fileAttributes,
        uint shareAccess,
        uint createDisposition,
        uint createOptions,
        nint eaBuffer,
        uint eaLength);

    [DllImport("ntdll.dll")]
    private static extern uint RtlNtStatusToDosError(int status);

    /// <summary>
    /// Returns a handle the caller owns and must dispose, or null when the root, a directory or the
    /// target does not exist, and throws for any other failure; win32Error is 0 on success and
    /// otherwise holds the last converted code.
    /// </summary>
    internal static SafeFileHandle? TryOpenExisting(
        string path,
        uint desiredAccess,
        FileShare shareMode,
        LocalPathTargetKind targetKind,
        bool sequential,
        out int win32Error)
    {
        win32Error = 0;
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Handle-relative local path traversal requires Windows.");
        if (!LocalPathPolicy.TryNormalize(path, out var normalized))
            throw new ContainmentException("local_path_denied", "The path must be a fully qualified local filesystem path.");

        // For C:\data\x.txt the root is C:\ and the walk then opens data and x.txt beneath it.
        var root = Path.GetPathRoot(normalized) ?? string.Empty;
        uint driveType = GetDriveTypeW(root);
        if (!IsAcceptedLocalDriveType(driveType))
            throw new ContainmentException("local_drive_denied", "Mapped, unavailable, and network filesystem drives are not accepted.");

        // Backup semantics let CreateFileW open a directory, and the open-reparse-point flag means
        // a root that is itself a reparse point is opened and then caught by the attribute check
        // instead of being followed.
        SafeFileHandle? currentHandle = NativeMethods.CreateFileW(
            root,
            FileReadAttributes | FileTraverse,
            FileShare.Read,
            IntPtr.Zero,
            OpenExistingDisposition,
            FileFlagBackupSemantics | FileFlagOpenReparsePoint,
            IntPtr.Zero);
        if (currentHandle.IsInvalid)
        {
            win32Error = Marshal.GetLastWin32Error();
            currentHandle.Dispose();
            // The invalid handle is still disposed, and only not-found codes become null.
            return MissingOrThrow(normalized, win32Error);
        }

        try
        {
            // The root must be a real directory before anything is opened beneath it.
            EnsureSafeHandle(currentHandle, LocalPathTargetKind.Directory);
            string relative = normalized[root.Length..];
            // Both separators split the path and empty entries are dropped, so doubled separators
            // add no components.
            string[] parts = relative.Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries);
            // A path that is only the root returns the root handle itself, so asking for a File
            // kind here fails the type check.
            if (parts.Length == 0)
            {
                EnsureSafeHandle(currentHandle, targetKind);
                var result = currentHandle;
                // Clearing currentHandle passes ownership to the caller so the finally block does
                // not close the returned handle.
                currentHandle = null;
                return result;
            }

            for (int index = 0; index < parts.Length; index++)
            {
                bool final = index == parts.Length - 1;
                var componentKind = final ? targetKind : LocalPathTargetKind.Directory;
                // Only the last component gets the caller's access and sharing, and each directory
                // on the way gets only attribute and traverse rights with read sharing.
                // SYNCHRONIZE is added to every open because the synchronous-I/O option requires
                // it.
                uint access = final ? desiredAccess | Synchronize : FileReadAttributes | FileTraverse | Synchronize;
                FileShare share = final ? shareMode : FileShare.Read;
                // Every open refuses to follow a reparse point and adds a directory or
                // non-directory constraint for the expected kind; a kind other than File or
                // Directory adds neither.
                uint createOptions = FileOpenReparsePoint
                                     | FileOpenForBackupIntent
                                     | FileSynchronousIoNonAlert
                                     | (componentKind == LocalPathTargetKind.File ? FileNonDirectoryFile
                                        : componentKind == LocalPathTargetKind.Directory ? FileDirectoryFile
                                        : 0);
                if (sequential && final)
                    createOptions |= FileSequentialOnly;

                // Each name is resolved inside the directory handle that was already checked, not
                // by parsing the full path string again. For parts [data, x.txt], data opens under
                // the root handle and x.txt under the data handle.
                int status = OpenRelative(
                    currentHandle!,
                    parts[index],
                    access,
                    share,
                    createOptions,
                    out var nextHandle);
                if (status < 0)
                {
                    // OpenRelative wraps the returned value in a handle even when the open fails,
                    // so that handle is disposed here.
                    nextHandle.Dispose();
                    // checked makes a converted code above int.MaxValue throw OverflowException
                    // rather than turn negative.
                    win32Error = checked((int)RtlNtStatusToDosError(status));
                    if (IsReparseFailure(win32Error))
                        throw new ContainmentException("local_path_reparse_denied", "A path component is a reparse point and was not followed.");
                    if (win32Error is ErrorFileNotFound or ErrorPathNotFound)
                        return null;
                    throw new IOException("The local path component could not be opened safely: " + parts[index], new Win32Exception(win32Error));
                }

                try
                {
                    // The new handle is checked before its parent is closed; if the check throws,
                    // the new handle is closed and the parent is left for the finally block.
                    EnsureSafeHandle(nextHandle, componentKind);
                }
                catch
                {
                    nextHandle.Dispose();
                    throw;
                }
                currentHandle!.Dispose();
                currentHandle = nextHandle;
            }

            var opened = currentHandle;
            currentHandle = null;
            return opened;
        }
        finally
        {
            // Closes whatever handle is still held when an exception or a null return ends the
            // walk early; after a successful return it is null.
            currentHandle?.Dispose();
        }
    }

    /// <summary>
    /// Opens one named entry directly inside directoryPath, using the same ownership, null and
    /// exception rules as TryOpenExisting.
    /// </summary>
    internal static SafeFileHandle? TryOpenDirectChild(
        string directoryPath,
        string fileName,
        uint desiredAccess,
        FileShare shareMode,
        LocalPathTargetKind targetKind,
        bool sequential,
        out int win32Error)
    {
        win32Error = 0;
        // The name must be a single non-blank component: a\b differs from its GetFileName result
        // and fails, and a:b fails on the colon.
        if (string.IsNullOrWhiteSpace(fileName)
            || !string.Equals(fileName, Path.GetFileName(fileName), StringComparison.Ordinal)
            || fileName.IndexOfAny(['\\', '/', ':']) >= 0)
        {
            throw new ContainmentException("local_path_denied", "A direct-child open requires one exact filename component.");
        }

        // using closes the directory handle on return, while the child handle opened relative to
        // it stays open and belongs to the caller.
        using var directory = TryOpenExisting(
            directoryPath,
            FileReadAttributes | FileTraverse,
            FileShare.Read,
            LocalPathTargetKind.Directory,
            sequential: false,
            out win32Error);
        // win32Error keeps the code from the directory walk.
        if (directory is null)
            return null;

        // The same access and option rules as the final component in TryOpenExisting.
        uint access = desiredAccess | Synchronize;
        uint createOptions = FileOpenReparsePoint
                             | FileOpenForBackupIntent
                             | FileSynchronousIoNonAlert
                             | (targetKind == LocalPathTargetKind.File ? FileNonDirectoryFile
                                : targetKind == LocalPathTargetKind.Directory ? FileDirectoryFile
                                : 0);
        if (sequential)
            createOptions |= FileSequentialOnly;

        int status = OpenRelative(directory, fileName, access, shareMode, createOptions, out var handle);
        if (status < 0)
        {
            handle.Dispose();
            win32Error = checked((int)RtlNtStatusToDosError(status));
            if (IsReparseFailure(win32Error))
                throw new ContainmentException("local_path_reparse_denied", "The direct-child path is a reparse point and was not followed.");
            if (win32Error is ErrorFileNotFound or ErrorPathNotFound)
                return null;
            throw new IOException("The direct-child path could not be opened safely: " + fileName, new Win32Exception(win32Error));
        }

        try
        {
            EnsureSafeHandle(handle, targetKind);
            return handle;
        }
        catch
        {
            handle.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Used only when the drive root cannot be opened.
    /// </summary>
    private static SafeFileHandle? MissingOrThrow(string path, int win32Error)
    {
        if (win32Error is ErrorFileNotFound or ErrorPathNotFound)
            return null;
        throw new IOException(
            "The local filesystem root could not be opened safely for " + path + ".",
            new Win32Exception(win32Error));
    }

    /// <summary>
    /// The attributes come from the opened handle itself; because reparse points are opened rather
    /// than followed, their own reparse bit shows up here.
    /// </summary>
    private static void EnsureSafeHandle(SafeFileHandle handle, LocalPathTargetKind kind)
    {
        var info = ReadAttributeTag(handle);
        if ((info.FileAttributes & FileAttributeReparsePoint) != 0)
            throw new ContainmentException("local_path_reparse_denied", "A path component is a reparse point and was not followed.");

        bool isDirectory = (info.FileAttributes & FileAttributeDirectory) != 0;
        // Kinds other than File and Directory skip the type check.
        if ((kind == LocalPathTargetKind.Directory && !isDirectory)
            || (kind == LocalPathTargetKind.File && isDirectory))
        {
            throw new ContainmentException("local_path_type_denied", "The path object type does not match the requested operation.");
        }
    }

    private static NativeMethods.FileAttributeTagInformation ReadAttributeTag(SafeFileHandle handle)
    {
        // An unmanaged buffer of the marshaled struct size receives the attribute data and is
        // freed in finally on every path.
        int size = Marshal.SizeOf<NativeMethods.FileAttributeTagInformation>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!NativeMethods.GetFileInformationByHandleEx(handle, 9, buffer, (uint)size))
            {
                throw new IOException(
                    "The handle-bound path attributes could not be read.",
                    new Win32Exception(Marshal.GetLastWin32Error()));
            }
            return Marshal.PtrToStructure<NativeMethods.FileAttributeTagInformation>(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static int OpenRelative(
        SafeFileHandle root,
        string component,
        uint desiredAccess,
        FileShare shareMode,
        uint createOptions,
        out SafeFileHandle handle)
    {
        nint namePointer = Marshal.StringToHGlobalUni(component);
        nint objectPointer = nint.Zero;
        bool rootAdded = false;
        try
        {
            // UNICODE_STRING lengths are in bytes and stored as ushort, with 2 bytes reserved for
            // the terminator that StringToHGlobalUni writes. A 100-character name gives Length 200
            // and MaximumLength 202.
            int length = checked(component.Length * 2);
            if (length > ushort.MaxValue - 2)
                throw new PathTooLongException("A local path component is too long.");
            var name = new UnicodeString
            {
                Length = (ushort)length,
                MaximumLength = (ushort)(length + 2),
                Buffer = namePointer,
            };
            objectPointer = Marshal.AllocHGlobal(Marshal.SizeOf<UnicodeString>());
            Marshal.StructureToPtr(name, objectPointer, false);
            // The AddRef stops the parent handle from being closed while its raw value sits in the
            // attributes structure; it is released in finally only if it succeeded.
            root.DangerousAddRef(ref rootAdded);
            // The name is resolved relative to RootDirectory, matched case-insensitively, and the
            // do-not-reparse attribute makes the open fail rather than follow a reparse point.
            var objectAttributes = new ObjectAttributes
            {
                Length = Marshal.SizeOf<ObjectAttributes>(),
                RootDirectory = root.DangerousGetHandle(),
                ObjectName = objectPointer,
                Attributes = ObjCaseInsensitive | ObjDontReparse,
            };
            // The FileOpen disposition only opens an existing object and never creates one, and
            // the I/O status block is discarded.
            int status = NtCreateFile(out nint handleValue, desiredAccess,
                ref objectAttributes, out _, nint.Zero, 0, (uint)shareMode,
                FileOpen, createOptions, nint.Zero, 0);
            // The value is wrapped whatever the status, and callers dispose it when the status is
            // negative.
            handle = new SafeFileHandle(handleValue, true);
            return status;
        }
        finally
        {
            if (rootAdded)
                root.DangerousRelease();
            if (objectPointer != nint.Zero)
                Marshal.FreeHGlobal(objectPointer);
            Marshal.FreeHGlobal(namePointer);
        }
    }

    /// <summary>
    /// The six codes that both callers report as a reparse-point containment denial.
    /// </summary>
    private static bool IsReparseFailure(int win32Error)
        => win32Error is ErrorCantAccessFile
                         or ErrorNotAReparsePoint
                         or ErrorReparseAttributeConflict
                         or ErrorInvalidReparseData
                         or ErrorReparseTagInvalid
                         or ErrorReparseTagMismatch;

    /// <summary>
    /// Unknown, no-root and remote drive types are rejected, and every other value passes.
    /// </summary>
    internal static bool IsAcceptedLocalDriveType(uint driveType)
        => driveType is not DriveUnknown
                          and not DriveNoRootDirectory
                          and not DriveRemote;

    /// <summary>
    /// Output-only block for NtCreateFile, ignored by OpenRelative.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct IoStatusBlock
    {
        public nint Status;
        public nuint Information;
    }

    /// <summary>
    /// Length is set to the marshaled size of this struct, and the security fields stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ObjectAttributes
    {
        public int Length;
        public nint RootDirectory;
        public nint ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor;
        public nint SecurityQualityOfService;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct UnicodeString
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }
}
