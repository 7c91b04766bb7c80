namespace SylaNor.ResponseService;

/// <summary>An exclusive, handle-bound Windows file.</summary>
internal sealed class WindowsLockedStartupFile : ILockedStartupFile
{
    public WindowsLockedStartupFile(string path) => throw new NotImplementedException("issue 6");

    public static WindowsLockedStartupFile OpenRestoreMaterialization(string path) => throw new NotImplementedException("issue 6");

    public static WindowsLockedStartupFile OpenDirectChild(AuthorizedStartupPath authorizedPath) => throw new NotImplementedException("issue 6");

    public string CurrentPath => throw new NotImplementedException("issue 6");
    public Task<StartupFileSnapshot> SnapshotAsync(long maximumBytes, CancellationToken cancellationToken) => throw new NotImplementedException("issue 6");
    public Task ApplyNonSecurityMetadataAsync(StartupFileSnapshot approved, CancellationToken cancellationToken) => throw new NotImplementedException("issue 6");
    public Task ApplySecurityMetadataAsync(StartupFileSnapshot approved, CancellationToken cancellationToken) => throw new NotImplementedException("issue 6");
    public Task<byte[]> ReadAllAsync(long maximumBytes, CancellationToken cancellationToken) => throw new NotImplementedException("issue 6");
    public Task RenameAsync(string destination, CancellationToken cancellationToken) => throw new NotImplementedException("issue 6");
    public ValueTask DisposeAsync() => throw new NotImplementedException("issue 6");
}
