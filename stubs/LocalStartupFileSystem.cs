// Stands in for WindowsStartupFileSystem and WindowsLockedStartupFile: the same handle-bound
// file contract over this machine's real files.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace SylaNor.ResponseService.Stubs;

/// <summary>
/// Holds each file open (share read) while locked and snapshots its real bytes and metadata; the
/// owner is the SID given and the security descriptor a fixed text built from it.
/// </summary>
public sealed class LocalStartupFileSystem(string ownerSid) : IStartupFileSystem
{
    // .NET exposes no file id here, so one is kept per file and moved with its rename. The table is
    // process-wide so a second instance (a restarted service) still sees the same object.
    private static readonly ConcurrentDictionary<string, string> FileIds = new(StringComparer.Ordinal);

    public Task<ILockedStartupFile> AcquireAsync(string path, CancellationToken cancellationToken) =>
        OpenAsync(path, cancellationToken);

    public Task<ILockedStartupFile> AcquireRestoreMaterializationAsync(string path, CancellationToken cancellationToken) =>
        OpenAsync(path, cancellationToken);

    public Task<ILockedStartupFile> AcquireDirectChildAsync(AuthorizedStartupPath authorizedPath, CancellationToken cancellationToken)
    {
        var full = Path.GetFullPath(authorizedPath.FullPath);
        if (!string.Equals(Path.GetDirectoryName(full),
                Path.TrimEndingDirectorySeparator(Path.GetFullPath(authorizedPath.DirectoryPath)), StringComparison.Ordinal))
            throw new ContainmentException("path_not_direct_child", "The file is not a direct child of the authorized directory.");
        return OpenAsync(full, cancellationToken);
    }

    public async Task<StartupFileSnapshot?> InspectAsync(string path, long maximumBytes, CancellationToken cancellationToken)
    {
        try
        {
            await using var file = await OpenAsync(path, cancellationToken).ConfigureAwait(false);
            return await file.SnapshotAsync(maximumBytes, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is FileNotFoundException or DirectoryNotFoundException)
        {
            return null;
        }
    }

    public bool FileExists(string path) => File.Exists(path);

    public void CreateDirectory(string path) => Directory.CreateDirectory(path);

    private Task<ILockedStartupFile> OpenAsync(string path, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var full = Path.GetFullPath(path);
        var stream = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Task.FromResult<ILockedStartupFile>(
            new LocalLockedFile(stream, full, FileIds.GetOrAdd(full, _ => Guid.NewGuid().ToString("N")), ownerSid));
    }

    /// <summary>One open file; its id and bytes stay with the handle across a rename.</summary>
    private sealed class LocalLockedFile(FileStream stream, string path, string fileId, string ownerSid) : ILockedStartupFile
    {
        public string CurrentPath { get; private set; } = path;

        public async Task<StartupFileSnapshot> SnapshotAsync(long maximumBytes, CancellationToken cancellationToken)
        {
            var bytes = await ReadAllAsync(maximumBytes, cancellationToken).ConfigureAwait(false);
            var handle = stream.SafeFileHandle;
            // Every file under one root shares a volume, so the serial is derived from the root.
            var volumeSerial = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetPathRoot(CurrentPath)!)), 0, 4);
            return new StartupFileSnapshot(CurrentPath, CurrentPath, volumeSerial, fileId, Hex.Lower(SHA256.HashData(bytes)),
                bytes.Length, ownerSid, $"O:{ownerSid}D:P(A;;FA;;;SY)(A;;FA;;;{ownerSid})", File.GetAttributes(handle),
                File.GetCreationTimeUtc(handle), File.GetLastWriteTimeUtc(handle), false,
                File.GetAttributes(CurrentPath).HasFlag(FileAttributes.ReparsePoint));
        }

        public Task ApplyNonSecurityMetadataAsync(StartupFileSnapshot approved, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var handle = stream.SafeFileHandle;
            File.SetAttributes(handle, approved.Attributes);
            // Linux keeps no birth time: .NET sets the write time for it and reads the older of the
            // change and write times back, so the write time is set last.
            File.SetCreationTimeUtc(handle, approved.CreationTimeUtc.UtcDateTime);
            File.SetLastWriteTimeUtc(handle, approved.LastWriteTimeUtc.UtcDateTime);
            return Task.CompletedTask;
        }

        // The owner and descriptor are fixed for this stand-in, so there is nothing to put back.
        public Task ApplySecurityMetadataAsync(StartupFileSnapshot approved, CancellationToken cancellationToken) =>
            Task.CompletedTask;

        public async Task<byte[]> ReadAllAsync(long maximumBytes, CancellationToken cancellationToken)
        {
            if (stream.Length > maximumBytes)
                throw new ContainmentException("source_size_denied", "The file exceeds the size limit.");
            var bytes = new byte[stream.Length];
            stream.Position = 0;
            await stream.ReadExactlyAsync(bytes, cancellationToken).ConfigureAwait(false);
            return bytes;
        }

        public Task RenameAsync(string destination, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var target = Path.GetFullPath(destination);
            // Never replaces: an existing destination fails the move.
            File.Move(CurrentPath, target, overwrite: false);
            FileIds.TryRemove(CurrentPath, out _);
            FileIds[target] = fileId;
            CurrentPath = target;
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => stream.DisposeAsync();
    }
}
