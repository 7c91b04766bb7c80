/*
 * Tests the startup-file policy checks. ValidateCommon must tie a disable action to one exact file
 * snapshot, approver and denied-hash list. ValidateRestorableAttributes must accept only file
 * attributes a restore can put back. Each theory row changes one input and names the containment
 * code expected.
 */
using System.Text.Json;

namespace SylaNor.ResponseService.Tests;

public sealed class StartupNamespacePolicyTests
{
    private const string Sid = "S-1-5-21-1-2-3-1001";
    private static readonly string FilePath = Path.Combine(Path.GetTempPath(), "Startup", "run.lnk");
    private static readonly string Hash = new('a', 64);
    /// <summary>
    /// The volume serial, file id, hash and SID match the argument values below, so the unchanged
    /// case passes.
    /// </summary>
    private static readonly StartupFileSnapshot Snapshot = new(FilePath, FilePath, "0A1B2C3D", "0000000000000001",
        Hash, 10, Sid, "O:BAG:SYD:", FileAttributes.Archive, DateTimeOffset.UnixEpoch, DateTimeOffset.UnixEpoch, false, false);

    [Theory]
    [InlineData("", null)]
    [InlineData("path", "target_path_mismatch")]
    [InlineData("identity", "target_path_mismatch")]
    [InlineData("volume_serial", "target_identity_mismatch")]
    [InlineData("file_id", "target_identity_mismatch")]
    [InlineData("sha256", "target_state_changed")]
    [InlineData("state", "target_state_changed")]
    [InlineData("approver_sid", "approver_mismatch")]
    [InlineData("denied", "target_hash_denied")]
    public void ValidateCommonBindsTheActionToExactlyThisSnapshotAndApprover(string changed, string? code)
    {
        var arguments = new Dictionary<string, string>
        {
            ["path"] = FilePath, ["volume_serial"] = "0A1B2C3D", ["file_id"] = "0000000000000001",
            ["sha256"] = Hash, ["approver_sid"] = Sid
        };
        // Appending "0" spoils one argument. The "", "identity", "state" and "denied" rows are not
        // keys, so the arguments stay correct for them.
        if (arguments.ContainsKey(changed)) arguments[changed] += "0";
        using var document = JsonDocument.Parse(JsonSerializer.Serialize(arguments));
        // The "identity" row changes the target identity string, and the "state" row replaces the
        // state digest with one that no longer matches the snapshot.
        var action = new ActionEnvelope(document.RootElement, Guid.Empty, Guid.Empty, "", "",
            "PERSISTENCE_STARTUP_FILE_DISABLE", RiskClass.R1, "", "", "startup_file",
            changed == "identity" ? FilePath + "0" : FilePath,
            changed == "state" ? new string('b', 64) : Snapshot.StateDigest(), Sid, "startup_file_disable", "1.0",
            "", "", "", "", "", "per_action", document.RootElement, [], [], 1, default, default, "", "", "", 0,
            "FULLY_REVERSIBLE", "PERSISTENCE_STARTUP_FILE_RESTORE", "", null!);
        // For the "denied" row, the snapshot's own hash is put on the deny list.
        var denied = new HashSet<string>(changed == "denied" ? [Hash] : [], StringComparer.Ordinal);

        var error = Record.Exception(() => WindowsStartupNamespacePolicy.ValidateCommon(action, Snapshot, Sid, denied));

        Assert.Equal(code, (error as ContainmentException)?.Code);
        // In the passing row no exception of any kind may be thrown.
        if (code is null) Assert.Null(error);
    }

    [Fact]
    public void OnlyAttributesTheRestoreCanPutBackPass()
    {
        // Read-only, hidden, system, archive and not-content-indexed are all accepted, and so is
        // Normal.
        WindowsStartupNamespacePolicy.ValidateRestorableAttributes(FileAttributes.ReadOnly | FileAttributes.Hidden
            | FileAttributes.System | FileAttributes.Archive | FileAttributes.NotContentIndexed);
        WindowsStartupNamespacePolicy.ValidateRestorableAttributes(FileAttributes.Normal);
        // Encrypted on its own is rejected, and so is Offline even when combined with Archive.
        foreach (var attributes in new[] { FileAttributes.Encrypted, FileAttributes.Archive | FileAttributes.Offline })
            Assert.Equal("unsupported_file_shape", Assert.Throws<ContainmentException>(
                () => WindowsStartupNamespacePolicy.ValidateRestorableAttributes(attributes)).Code);
    }
}
