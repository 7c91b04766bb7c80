// Stands in for AclVaultDirectoryProtector (Windows DACL): only creates the directory.
namespace SylaNor.ResponseService.Stubs;

/// <summary>A sandbox directory protector: creates the directory and sets no ACL.</summary>
public sealed class SandboxVaultDirectoryProtector : IVaultDirectoryProtector
{
    public bool IsSandbox => true;
    public void Protect(string path) => Directory.CreateDirectory(path);
}
