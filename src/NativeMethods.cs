using System.IO.Pipes;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SylaNor.ResponseService;

/// <summary>The Win32 calls of the file layer and the pipe.</summary>
internal static class NativeMethods
{
    [StructLayout(LayoutKind.Sequential)]
    internal struct FileAttributeTagInformation
    {
        public uint FileAttributes;
        public uint ReparseTag;
    }

    internal static SafeFileHandle CreateFileW(string fileName, uint desiredAccess, FileShare shareMode, IntPtr securityAttributes,
        uint creationDisposition, uint flagsAndAttributes, IntPtr templateFile) => throw new NotImplementedException("issue 6");

    internal static bool GetFileInformationByHandleEx(SafeFileHandle file, int fileInformationClass, IntPtr buffer, uint bufferSize) =>
        throw new NotImplementedException("issue 6");

    internal static bool IsLocalPipeClient(SafePipeHandle pipe) => throw new NotImplementedException("issue 6");

    internal static string GetVolumeSerialForPath(string path) => throw new NotImplementedException("issue 6");
}
