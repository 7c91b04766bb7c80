namespace SylaNor.ResponseService;

/// <summary>Filesystem boundary used by startup-file containment.</summary>
public interface IStartupFileSystem
{
    Task<ILockedStartupFile> AcquireAsync(string path, CancellationToken cancellationToken);
    Task<ILockedStartupFile> AcquireRestoreMaterializationAsync(string path, CancellationToken cancellationToken);
    /// <summary>
    /// Accepts only a policy-authorized path, so the handle can only target an approved direct
    /// child.
    /// </summary>
    Task<ILockedStartupFile> AcquireDirectChildAsync(
        AuthorizedStartupPath authorizedPath, CancellationToken cancellationToken);
    Task<StartupFileSnapshot> InspectAsync(string path, long maximumBytes, CancellationToken cancellationToken);
    bool FileExists(string path);
    void CreateDirectory(string path);
}
