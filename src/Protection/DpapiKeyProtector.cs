namespace SylaNor.ResponseService.Protection;

/// <summary>Machine-scope DPAPI protection of service keys.</summary>
public sealed class DpapiKeyProtector : IKeyProtector
{
    public string ProtectorId => throw new NotImplementedException("issue 3");
    public byte[] Protect(ReadOnlySpan<byte> key) => throw new NotImplementedException("issue 3");
    public byte[] Unprotect(ReadOnlySpan<byte> protectedKey) => throw new NotImplementedException("issue 3");
}
