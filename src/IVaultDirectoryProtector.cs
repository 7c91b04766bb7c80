using System.Text.Json;

namespace SylaNor.ResponseService;

/// <summary>Operating-system directory hardening for the protected containment vault.</summary>
public interface IVaultDirectoryProtector
{
    /// <summary>
    /// Sandbox implementations report true; Protect hardens the given vault directory path.
    /// </summary>
    bool IsSandbox { get; }
    void Protect(string path);
}
