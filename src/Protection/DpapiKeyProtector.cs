using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace SylaNor.ResponseService.Protection;

/// <summary>Machine-scope DPAPI protection of service keys.</summary>
[SupportedOSPlatform("windows")]
public sealed class DpapiKeyProtector : IKeyProtector
{
    // Fixed entropy keeps other machine-scope DPAPI users on this host from unwrapping these blobs
    // by accident.
    private static readonly byte[] Entropy = "SylaNor.ResponseService.key-protection.v1"u8.ToArray();

    public string ProtectorId => "windows-dpapi-machine-v1";

    public byte[] Protect(ReadOnlySpan<byte> key) => ProtectedData.Protect(key, DataProtectionScope.LocalMachine, Entropy);

    public byte[] Unprotect(ReadOnlySpan<byte> protectedKey) => ProtectedData.Unprotect(protectedKey, DataProtectionScope.LocalMachine, Entropy);
}
