using System.ComponentModel;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SylaNor.ResponseService;

/// <summary>The Win32 calls of the file layer and the pipe.</summary>
internal static class NativeMethods
{
    internal const int FileBasicInfoClass = 0;
    internal const int FileStandardInfoClass = 1;
    internal const int FileStreamInfoClass = 7;
    private const int FileRenameInfoClass = 3;
    private const int FileIdInfoClass = 18;
    private const int SeFileObject = 1;
    private const uint FileReadAttributes = 0x0080;
    private const uint OpenExisting = 3;
    private const uint FileFlagBackupSemantics = 0x02000000;
    private const uint TokenAdjustPrivileges = 0x0020;
    private const uint TokenQuery = 0x0008;
    private const uint SePrivilegeEnabled = 0x0002;
    private const int ErrorPipeLocal = 229;

    [StructLayout(LayoutKind.Sequential)]
    internal struct FileAttributeTagInformation
    {
        public uint FileAttributes;
        public uint ReparseTag;
    }

    /// <summary>FILE_BASIC_INFO: times as FILETIME ticks; zero leaves a time unchanged on set.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FileBasicInfo
    {
        public long CreationTime;
        public long LastAccessTime;
        public long LastWriteTime;
        public long ChangeTime;
        public uint FileAttributes;
    }

    /// <summary>FILE_STANDARD_INFO; the two BOOLEANs are one byte each.</summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FileStandardInfo
    {
        public long AllocationSize;
        public long EndOfFile;
        public uint NumberOfLinks;
        public byte DeletePending;
        public byte Directory;
    }

    /// <summary>FILE_ID_INFO: the 64-bit volume serial and the 128-bit file id.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct FileIdInfo
    {
        public ulong VolumeSerialNumber;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
        public byte[] FileId;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Luid
    {
        public uint LowPart;
        public int HighPart;
    }

    /// <summary>TOKEN_PRIVILEGES with room for exactly one entry.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TokenPrivileges
    {
        public uint PrivilegeCount;
        public Luid Luid;
        public uint Attributes;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern SafeFileHandle CreateFileW(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool GetFileInformationByHandleEx(SafeFileHandle file, int fileInformationClass, IntPtr buffer, uint bufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    internal static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass, ref FileBasicInfo info, uint bufferSize);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetFileInformationByHandle(SafeFileHandle file, int fileInformationClass, IntPtr buffer, uint bufferSize);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern uint GetFinalPathNameByHandleW(SafeFileHandle file, char[] buffer, uint bufferLength, uint flags);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetNamedPipeClientComputerNameW(SafePipeHandle pipe, char[] clientComputerName, uint clientComputerNameLength);

    [DllImport("advapi32.dll")]
    internal static extern uint GetSecurityInfo(SafeFileHandle handle, int objectType, uint securityInfo,
        out IntPtr owner, out IntPtr group, out IntPtr dacl, out IntPtr sacl, out IntPtr securityDescriptor);

    [DllImport("advapi32.dll")]
    private static extern uint SetSecurityInfo(SafeFileHandle handle, int objectType, uint securityInfo,
        byte[]? owner, byte[]? group, byte[]? dacl, byte[]? sacl);

    [DllImport("advapi32.dll")]
    internal static extern uint GetSecurityDescriptorLength(IntPtr securityDescriptor);

    [DllImport("kernel32.dll")]
    internal static extern IntPtr LocalFree(IntPtr memory);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(IntPtr process, uint desiredAccess, out SafeAccessTokenHandle token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValueW(string? systemName, string name, out Luid luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(SafeAccessTokenHandle token, bool disableAllPrivileges,
        ref TokenPrivileges newState, uint bufferLength, out TokenPrivileges previousState, out uint returnLength);

    /// <summary>
    /// A local client makes the call fail with ERROR_PIPE_LOCAL. A remote client's computer name is
    /// whatever that client claims, so a success never counts as local, whatever the name.
    /// </summary>
    internal static bool IsLocalPipeClient(SafePipeHandle pipe)
    {
        // The length is passed as the character count, which is within the buffer whether the
        // call reads it as characters or as bytes.
        char[] name = new char[256];
        return !GetNamedPipeClientComputerNameW(pipe, name, (uint)name.Length)
               && Marshal.GetLastWin32Error() == ErrorPipeLocal;
    }

    internal static string GetVolumeSerialForPath(string path)
    {
        // Backup semantics opens a directory; the open follows links, so the serial is that of the
        // volume that really holds the path.
        using var handle = CreateFileW(path, FileReadAttributes, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero,
            OpenExisting, FileFlagBackupSemantics, IntPtr.Zero);
        if (handle.IsInvalid)
            throw new IOException("The volume of " + path + " could not be opened.", new Win32Exception(Marshal.GetLastWin32Error()));
        return GetFileIdentity(handle).VolumeSerial;
    }

    /// <summary>
    /// The one place both identity texts are formed, so a snapshot's VolumeSerial and
    /// GetVolumeSerialForPath always agree: 16 lowercase hex digits for the volume, 32 for the
    /// file id, each most significant byte first.
    /// </summary>
    internal static (string VolumeSerial, string FileId) GetFileIdentity(SafeFileHandle file)
    {
        var info = Query<FileIdInfo>(file, FileIdInfoClass);
        byte[] serial = BitConverter.GetBytes(info.VolumeSerialNumber);
        byte[] id = info.FileId;
        Array.Reverse(serial);
        Array.Reverse(id);
        return (Hex.Lower(serial), Hex.Lower(id));
    }

    internal static T Query<T>(SafeFileHandle file, int infoClass) where T : struct
    {
        int size = Marshal.SizeOf<T>();
        IntPtr buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!GetFileInformationByHandleEx(file, infoClass, buffer, (uint)size))
                throw new IOException("The file information could not be read.", new Win32Exception(Marshal.GetLastWin32Error()));
            return Marshal.PtrToStructure<T>(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Renames the file object behind the handle, never replacing an existing file. FILE_RENAME_INFO
    /// is a 4-byte flag union padded to pointer size, the root handle, the name length in bytes,
    /// then the NUL-terminated name.
    /// </summary>
    internal static void RenameByHandle(SafeFileHandle file, string destination)
    {
        int nameOffset = 2 * IntPtr.Size + sizeof(uint);
        int nameBytes = checked(destination.Length * 2);
        byte[] info = new byte[nameOffset + nameBytes + 2];
        // The zeroed array already holds ReplaceIfExists = FALSE, a null root and the terminator.
        BitConverter.TryWriteBytes(info.AsSpan(2 * IntPtr.Size), nameBytes);
        MemoryMarshal.AsBytes(destination.AsSpan()).CopyTo(info.AsSpan(nameOffset));
        // Unmanaged memory gives the structure its natural alignment.
        IntPtr buffer = Marshal.AllocHGlobal(info.Length);
        try
        {
            Marshal.Copy(info, 0, buffer, info.Length);
            if (!SetFileInformationByHandle(file, FileRenameInfoClass, buffer, (uint)info.Length))
                throw new IOException("The locked file could not be renamed to " + destination + ".", new Win32Exception(Marshal.GetLastWin32Error()));
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// Sets the owner and DACL through the handle. Only SeRestorePrivilege lets an owner other than
    /// the caller be set, so it is enabled on the process token for the call and then put back.
    /// </summary>
    internal static void SetOwnerAndDacl(SafeFileHandle file, uint securityInfo, byte[] owner, byte[] dacl)
    {
        if (!OpenProcessToken(new IntPtr(-1), TokenAdjustPrivileges | TokenQuery, out var token))
            throw new Win32Exception(Marshal.GetLastWin32Error());
        using (token)
        {
            if (!LookupPrivilegeValueW(null, "SeRestorePrivilege", out var luid))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            var enable = new TokenPrivileges { PrivilegeCount = 1, Luid = luid, Attributes = SePrivilegeEnabled };
            uint size = (uint)Marshal.SizeOf<TokenPrivileges>();
            // The call succeeds even when the token lacks the privilege and reports that only
            // through ERROR_NOT_ALL_ASSIGNED as the last error.
            bool adjusted = AdjustTokenPrivileges(token, false, ref enable, size, out var previous, out _);
            int adjustError = Marshal.GetLastWin32Error();
            if (!adjusted || adjustError != 0)
                throw new Win32Exception(adjustError);
            try
            {
                uint error = SetSecurityInfo(file, SeFileObject, securityInfo, owner, null, dacl, null);
                if (error != 0)
                    throw new IOException("The owner and DACL could not be applied.", new Win32Exception((int)error));
            }
            finally
            {
                // An empty previous state means the privilege was already enabled and stays so.
                if (previous.PrivilegeCount != 0)
                    AdjustTokenPrivileges(token, false, ref previous, size, out _, out _);
            }
        }
    }
}
