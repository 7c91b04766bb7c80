using System.Security.Cryptography;
using Microsoft.Extensions.Time.Testing;
using SylaNor.ResponseService.Stubs;

namespace SylaNor.ResponseService.Tests;

public sealed class ResponseVaultTests : IDisposable
{
    private readonly DirectoryInfo _root = Directory.CreateTempSubdirectory();
    private readonly FakeTimeProvider _time = new(new DateTimeOffset(2030, 1, 2, 3, 4, 5, TimeSpan.Zero));

    public void Dispose() => _root.Delete(recursive: true);

    private ResponseVault OpenVault()
    {
        var protector = new FileKeyProtector(Path.Combine(_root.FullName, "protector.key"));
        var identity = ServiceIdentity.LoadOrCreate(new ServiceOptions
        {
            IdentityPath = Path.Combine(_root.FullName, "identity.json"),
            IdentityPinPath = Path.Combine(_root.FullName, "identity.pin.json")
        }, protector, sandbox: true, _time);
        return new ResponseVault(Path.Combine(_root.FullName, "vault"), Path.Combine(_root.FullName, "staging"), protector,
            new SandboxVaultDirectoryProtector(), 0, long.MaxValue, 1_048_576, identity, timeProvider: _time);
    }

    [Fact]
    public async Task PreparedPreimageResolvesOnlyForItsAction()
    {
        var bytes = RandomNumberGenerator.GetBytes(100);
        var snapshot = new StartupFileSnapshot(Path.Combine(_root.FullName, "startup", "run.lnk"), Path.Combine(_root.FullName, "startup", "run.lnk"),
            "volume-1", "file-1", Convert.ToHexStringLower(SHA256.HashData(bytes)), bytes.Length, "S-1-5-18", "O:SYG:SYD:",
            FileAttributes.Normal, _time.GetUtcNow(), _time.GetUtcNow(), false, false);
        var action = TestActions.Create(1);
        var prepared = await OpenVault().PrepareAsync(action, snapshot, bytes, CancellationToken.None);

        // A vault over the reopened identity resolves the reference: the identifier key persisted.
        var vault = OpenVault();
        var resolved = await vault.ResolveAsync(action, prepared.PreimageRef, CancellationToken.None);
        Assert.Equal((prepared.TargetId, prepared.EncryptedSha256, prepared.StagingPath, snapshot),
            (resolved.TargetId, resolved.EncryptedSha256, resolved.StagingPath, resolved.Snapshot));
        var refused = await Assert.ThrowsAsync<ContainmentException>(() => vault.ResolveAsync(TestActions.Create(2), prepared.PreimageRef, CancellationToken.None));
        Assert.Equal("preimage_reference_invalid", refused.Code);
    }
}
