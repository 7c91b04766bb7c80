namespace SylaNor.ResponseService;

/// <summary>Protects and restores only the random per-vault data-protection key.</summary>
public interface IKeyProtector
{
    string ProtectorId { get; }
    byte[] Protect(ReadOnlySpan<byte> key);
    /// <summary>
    /// Must reverse Protect; ProtectorId names which protector produced the stored bytes.
    /// </summary>
    byte[] Unprotect(ReadOnlySpan<byte> protectedKey);
}
