/*
 * Tests consent for quarantining a user's file. PreviewAsync checks the file against the expected
 * SHA-256 and returns its facts together with a consent token. QuarantineAsync must then present
 * that token with a new gesture value, for the same caller SID and finding. The constructor wires
 * the coordinator over this machine's file system and a "home" root under the test folder that the
 * resolver grants only to Sid. The vault, ledger, boot and clock come from TestSupport.
 */
using System.Security.Cryptography;
using SylaNor.ResponseService.Stubs;

namespace SylaNor.ResponseService.Tests;

/// <summary>
/// The portable part of the local user consent path: the preview and its consent rules. A
/// quarantine that passes the consent check stops at Catalog here, which refuses every Linux path.
/// </summary>
public sealed class LocalUserQuarantineTests : IDisposable
{
    private const string Sid = TestSupport.ClientSid;
    private const string Finding = "finding-1";
    private readonly TestSupport _support = new();
    private readonly LocalUserQuarantineCoordinator _coordinator;
    private readonly string _file;
    private readonly string _sha256;

    public LocalUserQuarantineTests()
    {
        var options = _support.Options;
        var fileSystem = new LocalStartupFileSystem(Sid);
        var userRoot = Directory.CreateDirectory(Path.Combine(_support.Root.FullName, "home")).FullName;
        var policy = new WindowsUserFileNamespacePolicy(new FixedUserFileRootResolver(Sid, userRoot));
        var adapter = new UserFileContainmentAdapter(fileSystem, policy, _support.Vault, _support.Ledger, options.MaximumSourceBytes);
        _coordinator = new LocalUserQuarantineCoordinator(options, policy, fileSystem, adapter,
            new LocalUserActionStore(options.LocalActionPath, _support.Protector, new SandboxVaultDirectoryProtector()),
            new ResponseBroker(_support.Ledger, adapter, [], _support.Time), _support.Ledger, _support.Vault, _support.Boot, _support.Time);
        // The file holds seven bytes, so the preview reports size 7.
        _file = Path.Combine(userRoot, "invoice.pdf.exe");
        File.WriteAllText(_file, "payload");
        _sha256 = Hex.Lower(SHA256.HashData(File.ReadAllBytes(_file)));
    }

    public void Dispose() => _support.Dispose();

    private static string Random256() => Base64Url.Encode(RandomNumberGenerator.GetBytes(32));

    /// <summary>
    /// Each call runs a new preview and returns a new token.
    /// </summary>
    private async Task<string> ConsentAsync() =>
        (string)(await _coordinator.PreviewAsync(_file, _sha256, Finding, Sid, default))["consent_token"]!;

    [Fact]
    public async Task PreviewGivesTheFileFactsAndASingleUseConsent()
    {
        var preview = await _coordinator.PreviewAsync(_file, _sha256, Finding, Sid, default);
        Assert.Equal(true, preview["eligible"]);
        Assert.Equal(false, preview["endpoint_mutated"]);
        Assert.Equal(_sha256, preview["sha256"]);
        Assert.Equal(7L, preview["size"]);
        Assert.Matches("^[0-9a-f]{64}$", (string)preview["state_sha256"]!);
        Assert.Matches("^[0-9a-f]{64}$", (string)preview["target_id"]!);
        var token = (string)preview["consent_token"]!;
        Assert.True(Base64Url.TryDecode(token, out var bytes) && bytes.Length == 32);
        // The consent is good: the action built from it reaches Catalog, which refuses Linux paths.
        await Assert.ThrowsAsync<ContractException>(() => _coordinator.QuarantineAsync(token, Finding, Random256(), Sid, default));
        // The same token is refused the second time: its first use consumed it even though Catalog
        // then threw.
        await Assert.ThrowsAsync<AuthorizationException>(() => _coordinator.QuarantineAsync(token, Finding, Random256(), Sid, default));
        // Neither attempt moved the file.
        Assert.True(File.Exists(_file));
    }

    [Theory]
    [InlineData("unknown")]
    [InlineData("expired")]
    [InlineData("caller")]
    [InlineData("finding")]
    public async Task ConsentMustBeKnownFreshAndForTheSameCallerAndFinding(string change)
    {
        var token = await ConsentAsync();
        // Two minutes on the test clock is past the token's lifetime.
        if (change == "expired") _support.Time.Advance(TimeSpan.FromMinutes(2));
        // Every case uses a new gesture, so only the changed consent field can cause the refusal.
        await Assert.ThrowsAsync<AuthorizationException>(() => _coordinator.QuarantineAsync(
            change == "unknown" ? Random256() : token, change == "finding" ? "finding-2" : Finding,
            Random256(), change == "caller" ? "S-1-5-21-1000-2000-3000-1002" : Sid, default));
    }

    [Fact]
    public async Task HashMismatchGestureReuseAndUnknownRestoreAreRefused()
    {
        // Sixty-four zeros are not the file's hash, so the preview throws and returns no token.
        var mismatch = await Assert.ThrowsAsync<ContainmentException>(() =>
            _coordinator.PreviewAsync(_file, new string('0', 64), Finding, Sid, default));
        Assert.Equal("target_hash_mismatch", mismatch.Code);
        var gesture = Random256();
        // Each lambda takes a new consent token. The gesture's first use reaches Catalog; reusing
        // it with another token is a replay, so the gesture is recorded before Catalog refuses.
        await Assert.ThrowsAsync<ContractException>(async () => await _coordinator.QuarantineAsync(await ConsentAsync(), Finding, gesture, Sid, default));
        await Assert.ThrowsAsync<ReplayException>(async () => await _coordinator.QuarantineAsync(await ConsentAsync(), Finding, gesture, Sid, default));
        // Restoring an action id that the store never recorded gives local_action_unknown.
        var unknown = await Assert.ThrowsAsync<ContainmentException>(() => _coordinator.RestoreAsync(Guid.NewGuid(), Random256(), Sid, default));
        Assert.Equal("local_action_unknown", unknown.Code);
    }
}
