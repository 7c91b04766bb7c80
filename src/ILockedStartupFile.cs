namespace SylaNor.ResponseService;

/// <summary>Exclusive handle to an object already verified to be a direct child of a child-controlled startup directory.</summary>
public interface ILockedStartupFile : IAsyncDisposable
{
    string CurrentPath { get; }
    /// <summary>
    /// Reads are capped at maximumBytes; security and non-security metadata from an approved
    /// snapshot are applied as separate calls.
    /// </summary>
    Task<StartupFileSnapshot> SnapshotAsync(long maximumBytes, CancellationToken cancellationToken);
    Task ApplyNonSecurityMetadataAsync(StartupFileSnapshot approved, CancellationToken cancellationToken);
    Task ApplySecurityMetadataAsync(StartupFileSnapshot approved, CancellationToken cancellationToken);
    Task<byte[]> ReadAllAsync(long maximumBytes, CancellationToken cancellationToken);
    Task RenameAsync(string destination, CancellationToken cancellationToken);
}
