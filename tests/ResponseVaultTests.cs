/*
 * Stores an encrypted preimage of a startup file for one action, then resolves it through a second
 * vault built over a reloaded service identity. The reference resolves only for the action it was
 * prepared for.
 */
using System.Security.Cryptography;
using SylaNor.ResponseService.Stubs;

namespace SylaNor.ResponseService.Tests;

public sealed class ResponseVaultTests
{
    [Fact]
    public async Task PreparedPreimageResolvesOnlyForItsAction()
    {
        using var support = new TestSupport();
        // 100 random bytes stand in for the file contents. The snapshot records their SHA-256 and
        // length.
        var bytes = RandomNumberGenerator.GetBytes(100);
        var path = Path.Combine(support.Root.FullName, "startup", "run.lnk");
        var now = support.Time.GetUtcNow();
        // Both path fields hold the same path. The owner and security-descriptor strings are fixed
        // values.
        var snapshot = new StartupFileSnapshot(path, path, "volume-1", "file-1", Convert.ToHexStringLower(SHA256.HashData(bytes)),
            bytes.Length, "S-1-5-18", "O:SYG:SYD:", FileAttributes.Normal, now, now, false, false);
        var action = TestActions.Create(1);
        // The returned reference, target id, encrypted hash and staging path are what the second
        // vault must reproduce.
        var prepared = await support.Vault.PrepareAsync(action, snapshot, bytes, CancellationToken.None);

        // A vault over the reopened identity resolves the reference: the identifier key persisted.
        var identity = ServiceIdentity.LoadOrCreate(support.Options, support.Protector, sandbox: true, support.Time);
        var vault = new ResponseVault(support.Options.VaultPath, support.Options.StagingPath, support.Protector,
            new SandboxVaultDirectoryProtector(), 0, long.MaxValue, 1_048_576, identity, timeProvider: support.Time);
        // Resolution through the second vault gives the same target id, hash, staging path and
        // snapshot as the one prepared.
        var resolved = await vault.ResolveAsync(action, prepared.PreimageRef, CancellationToken.None);
        Assert.Equal((prepared.TargetId, prepared.EncryptedSha256, prepared.StagingPath, snapshot),
            (resolved.TargetId, resolved.EncryptedSha256, resolved.StagingPath, resolved.Snapshot));
        // Another action presenting the same reference is refused with preimage_reference_invalid.
        var refused = await Assert.ThrowsAsync<ContainmentException>(() => vault.ResolveAsync(TestActions.Create(2), prepared.PreimageRef, CancellationToken.None));
        Assert.Equal("preimage_reference_invalid", refused.Code);
    }
}
