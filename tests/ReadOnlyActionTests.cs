/*
 * Runs the read-only response actions against in-memory or folder-backed sources and checks the
 * facts they report. The actions covered are Defender status, Defender scan preview, registry Run
 * value preview, scheduled-task preview, evidence preservation and remediation verification. Most
 * tests go through ExecuteAsync, which verifies a signed request and runs it through the broker. A
 * few use ReadAsync, which calls one adapter directly with no verifier, broker or ledger. Every
 * test shares one TestSupport root holding a tasks folder and a five-byte evidence file. The tests
 * expect paths, commands and data to show up only as hashes or opaque identifiers, never as raw
 * text.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using SylaNor.ResponseService.Stubs;

namespace SylaNor.ResponseService.Tests;

public sealed class ReadOnlyActionTests : IDisposable
{
    /// <summary>
    /// Per-user Run key. It is both the place the registry tests write to and the key_path argument
    /// they send, so each preview reads back exactly the value the test wrote.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Signature age 2 and the version string are echoed as facts by the first test. The threat
    /// lists two resource paths that both contain "evil", so that test can check the paths are only
    /// counted, never printed.
    /// </summary>
    private static readonly DefenderStatusSnapshot Status = new(
        new DefenderComputerStatusSnapshot(true, true, true, true, true, true, true, false, 2, "1.413.102.0", false),
        [new DefenderThreatSnapshot(2147519003, "Trojan:Win32/Example", 5, 8, true, false, [@"C:\Users\a\evil.exe", @"C:\t\evil.lnk"])]);
    /// <summary>
    /// Owns the temporary root plus the options, identity, clock, verifier and ledger used below.
    /// Dispose releases it.
    /// </summary>
    private readonly TestSupport _support = new();
    /// <summary>
    /// Values and denials are keyed by SID and key path. The tests always use the client SID, so
    /// the HKCU preview resolves to them.
    /// </summary>
    private readonly InMemoryRegistryPersistenceSource _registry = new();
    /// <summary>
    /// Folder that acts as the task store. A task URI such as \Vendor\Updater is read from
    /// Vendor/Updater.xml under this folder.
    /// </summary>
    private readonly DirectoryInfo _tasks;
    /// <summary>
    /// Holds "hello", which is 5 bytes in UTF-8. The evidence and verification tests build their
    /// expected sizes and hashes from that text.
    /// </summary>
    private readonly string _evidence;
    /// <summary>
    /// Contains one adapter per action code. ReadAsync looks adapters up with Single, so two
    /// adapters with the same code would make it throw.
    /// </summary>
    private readonly IReadOnlyList<IActionAdapter> _adapters;

    public ReadOnlyActionTests()
    {
        _tasks = _support.Root.CreateSubdirectory("tasks");
        // The file is created before any adapter exists, so every test starts with the artifact
        // present.
        _evidence = Path.Combine(_support.Root.CreateSubdirectory("evidence").FullName, "sample.bin");
        File.WriteAllText(_evidence, "hello");
        var options = _support.Options;
        // Built as the start builds them: the task verifier from the options, one shared executor.
        _adapters = ReadOnlyActionAdapter.CreateAll(new StubDefenderStatusSource(Status), _registry,
            new FolderTaskSchedulerSource(_tasks.FullName),
            new SignedTaskPreviewPolicyVerifier(options.TaskPolicySigningKeys, options.SigningKeys, options.TenantId,
                options.DeviceId, options.PolicyVersion, _support.Time),
            new LocalStartupFileSystem(TestSupport.ClientSid), _support.Identity,
            new BoundedNativeReadExecutor(TimeSpan.FromSeconds(5), ApartmentState.Unknown));
    }

    /// <summary>
    /// Disposing the support object also removes the tasks folder and the evidence file, because
    /// both live under its root.
    /// </summary>
    public void Dispose() => _support.Dispose();

    [Fact]
    public async Task DefenderActiveSetPreviewReportsStatusAndThreatsWithoutResources()
    {
        // This action takes no arguments, so an empty object is sent.
        var facts = await ExecuteAsync("DEFENDER_ACTIVE_SET_PREVIEW", new { });
        Assert.Equal((true, "defender_wmi", true, "1.413.102.0", 2), (facts.GetProperty("available").GetBoolean(),
            facts.GetProperty("source").GetString(), facts.GetProperty("tamper_protected").GetBoolean(),
            facts.GetProperty("signature_version").GetString(), facts.GetProperty("signature_age_days").GetInt32()));
        var threat = facts.GetProperty("threats")[0];
        // resource_count 2 is the number of resource paths in the snapshot. The paths themselves
        // are never listed.
        Assert.Equal((2147519003L, "Trojan:Win32/Example", 5, true, 2), (threat.GetProperty("threat_id").GetInt64(),
            threat.GetProperty("name").GetString(), threat.GetProperty("severity_id").GetInt32(),
            threat.GetProperty("active").GetBoolean(), threat.GetProperty("resource_count").GetInt32()));
        // Neither resource path appears anywhere in the serialized facts.
        Assert.DoesNotContain("evil", facts.GetRawText());
        // 64 characters is the length of a SHA-256 digest written as hex.
        Assert.Equal(64, facts.GetProperty("state_sha256").GetString()!.Length);
    }

    [Fact]
    public async Task DefenderScanPreviewNamesTheTargetOpaquelyAndStartsNoScan()
    {
        var target = Path.Combine(_support.Root.FullName, "suspect");
        var facts = await ExecuteAsync("DEFENDER_SCAN_PREVIEW", new { scan_type = "custom", target_path = target });
        Assert.Equal((true, "custom", false), (facts.GetProperty("defender_available").GetBoolean(),
            facts.GetProperty("scan_type").GetString(), facts.GetProperty("scan_started").GetBoolean()));
        Assert.Matches("^[0-9a-f]{64}$", facts.GetProperty("target_id").GetString());
        Assert.DoesNotContain(target, facts.GetRawText());
    }

    [Fact]
    public async Task RegistryPreviewReadsTheApprovedUsersExactValueByHash()
    {
        const string command = @"C:\Users\a\AppData\updater.exe --silent";
        // The stored kind is ExpandString, and the preview reports that kind unchanged.
        _registry.Write(TestSupport.ClientSid, RunKey, "Updater", "ExpandString", command);
        var facts = await ExecuteAsync("PERSISTENCE_REGISTRY_PREVIEW", new { hive = "HKCU", key_path = RunKey, value_name = "Updater" });
        // The value data is reported only as its UTF-8 SHA-256 and its length. The expected length
        // is the string's character count, which for this ASCII text equals its byte count.
        Assert.Equal(("present", "ExpandString", Sha256(command), command.Length), (facts.GetProperty("status").GetString(),
            facts.GetProperty("value_kind").GetString(), facts.GetProperty("data_sha256").GetString(),
            facts.GetProperty("data_length").GetInt32()));
    }

    [Fact]
    public async Task TaskPreviewDescribesTheDefinitionAndReportsAMissingProof()
    {
        const string xml = """
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Principals><Principal id="Author"><LogonType>InteractiveToken</LogonType><RunLevel>HighestAvailable</RunLevel></Principal></Principals>
              <Settings><Enabled>false</Enabled></Settings>
              <Actions Context="Author"><Exec><Command>C:\Tools\updater.exe</Command><Arguments>--check</Arguments></Exec></Actions>
            </Task>
            """;
        // Writing Vendor/Updater.xml under the tasks folder is what makes the URI \Vendor\Updater
        // resolve.
        File.WriteAllText(Path.Combine(_tasks.CreateSubdirectory("Vendor").FullName, "Updater.xml"), xml);
        // No signed task policy is written for this task. The definition is still described, and
        // the policy block reports the proof as missing.
        var facts = await ExecuteAsync("PERSISTENCE_TASK_PREVIEW", new { task_uri = @"\Vendor\Updater", approver_sid = TestSupport.ClientSid });
        // xml_sha256 is compared with the UTF-8 hash of the same text that File.WriteAllText
        // wrote.
        Assert.Equal((Sha256(xml), false, "HighestAvailable", "InteractiveToken"), (facts.GetProperty("xml_sha256").GetString(),
            facts.GetProperty("enabled").GetBoolean(), facts.GetProperty("run_level").GetString(), facts.GetProperty("logon_type").GetString()));
        // The definition holds exactly one Exec action, and its command and arguments are reported
        // only as hashes.
        var exec = Assert.Single(facts.GetProperty("exec_actions").EnumerateArray());
        Assert.Equal((Sha256(@"C:\Tools\updater.exe"), Sha256("--check")),
            (exec.GetProperty("command_sha256").GetString(), exec.GetProperty("arguments_sha256").GetString()));
        var policy = facts.GetProperty("policy");
        Assert.Equal((false, false, "policy_proof_missing"), (policy.GetProperty("proven").GetBoolean(),
            policy.GetProperty("proof_present").GetBoolean(), policy.GetProperty("reason").GetString()));
    }

    [Fact]
    public async Task EvidencePreserveRecordsEachArtifactByOpaqueId()
    {
        // A max_bytes of 1024 is above the file's 5 bytes, so the file is read and hashed rather
        // than denied on size.
        var facts = await ExecuteAsync("EVIDENCE_PRESERVE", new { artifact_paths = new[] { _evidence }, include_sha256 = true, max_bytes = 1024 });
        var artifact = Assert.Single(facts.GetProperty("artifacts").EnumerateArray());
        Assert.Equal((true, false, 5, Sha256("hello")), (artifact.GetProperty("present").GetBoolean(),
            artifact.GetProperty("size_denied").GetBoolean(), artifact.GetProperty("size").GetInt32(), artifact.GetProperty("sha256").GetString()));
        // The expected time passes through the ledger's timestamp formatter, so both sides use the
        // same text format.
        Assert.Equal(DurableLedger.FormatTimestamp(File.GetLastWriteTimeUtc(_evidence)), artifact.GetProperty("last_write_time").GetString());
        // The artifact is named only by an opaque id, and the evidence path never appears in the
        // facts.
        Assert.DoesNotContain(_evidence, facts.GetRawText());
    }

    [Fact]
    public async Task VerifyRemediationConfirmsTheExpectedBytes()
    {
        // Expected hash and size both match "hello", so all four flags come back true.
        var facts = await ExecuteAsync("VERIFY_REMEDIATION", new { artifact_path = _evidence, expected_sha256 = Sha256("hello"), expected_size = 5 });
        Assert.Equal((true, true, true, true), (facts.GetProperty("present").GetBoolean(), facts.GetProperty("sha256_matches").GetBoolean(),
            facts.GetProperty("size_matches").GetBoolean(), facts.GetProperty("verified").GetBoolean()));
    }

    /// <summary>
    /// Each row is (kind, data, denied, status, valueKind). A missing value gives absent with kind
    /// none. A denied key gives inaccessible with kind none, even though a value exists. DWord
    /// gives unsupported, but its kind is still named. A String kind holding bytes gives corrupt.
    /// </summary>
    [Theory]
    [InlineData(null, null, false, "absent", "none")]
    [InlineData("String", "x", true, "inaccessible", "none")]
    [InlineData("DWord", 1, false, "unsupported", "DWord")]
    [InlineData("String", new byte[] { 1 }, false, "corrupt", "String")]
    public async Task RegistryStatesCarryNoData(string? kind, object? data, bool denied, string status, string valueKind)
    {
        // Nothing is written when kind is null, which is what produces the absent case.
        if (kind is not null) _registry.Write(TestSupport.ClientSid, RunKey, "Updater", kind, data);
        // The denial is applied after the write, so the value exists but cannot be read.
        if (denied) _registry.Deny(TestSupport.ClientSid, RunKey);
        // Calls the adapter directly, with no verifier, broker or ledger. Only the reported facts
        // are checked.
        var facts = await ReadAsync("PERSISTENCE_REGISTRY_PREVIEW", new { hive = "HKCU", key_path = RunKey, value_name = "Updater" });
        // The final element checks that no state carries a data_sha256 property.
        Assert.Equal((status, valueKind, false), (facts.GetProperty("status").GetString(),
            facts.GetProperty("value_kind").GetString(), facts.TryGetProperty("data_sha256", out _)));
    }

    [Fact]
    public async Task ASourceThatTimesOutOrIsBusyGivesUnavailableFacts()
    {
        // The hanging source blocks on this event until it is set at the end of the test.
        using var release = new ManualResetEventSlim();
        // The executor allows 100 ms. That is far shorter than the source will ever take, because
        // the source never returns on its own.
        var adapter = new ReadOnlyActionAdapter("DEFENDER_ACTIVE_SET_PREVIEW", new DefenderStatusProvider(new HangingDefenderSource(release),
            new BoundedNativeReadExecutor(TimeSpan.FromMilliseconds(100), ApartmentState.Unknown), _support.Identity));
        var action = _support.Request("DEFENDER_ACTIVE_SET_PREVIEW", new { }, TestSupport.NewChallenge()).Action;
        // The test expects the reasons in this order. The first call times out while the source
        // keeps blocking. The second call finds the executor still taken by that stuck read and
        // reports it busy.
        foreach (var reason in new[] { "provider_timeout", "provider_busy" })
        {
            var result = await adapter.ExecuteAsync(action, CancellationToken.None);
            // Both failures are reported as NO_CHANGE with available false, instead of being
            // thrown.
            Assert.Equal(("NO_CHANGE", false, "defender_wmi", reason), (result.State, result.Values["available"], result.Values["source"], result.Values["reason"]));
        }
        // Setting the event lets the stuck read return, so it does not stay blocked after the test
        // ends.
        release.Set();
    }

    [Fact]
    public void ValidateTaskUriRefusesUrisOutsideThePreviewNamespace()
    {
        // Each URI is refused with task_uri_denied. The cases are: no leading backslash, the
        // \microsoft\ namespace even in lower case, a doubled separator, a trailing separator, a
        // ".." segment, and a 261-character URI.
        foreach (var uri in new[] { "Vendor\\Task", @"\microsoft\Windows\Task", @"\Vendor\\Task", @"\Vendor\", @"\Vendor\..\Task", "\\" + new string('a', 260) })
            Assert.Equal("task_uri_denied", Assert.Throws<NativeStatusUnavailableException>(() => WindowsTaskSchedulerComSource.ValidateTaskUri(uri)).Reason);
    }

    [Fact]
    public async Task ArtifactsOverTheLimitMissingOrChangedAreReportedNotRead()
    {
        // This path is never created, so it stands for an artifact that is absent.
        var missing = Path.Combine(_support.Root.FullName, "missing.bin");
        // max_bytes 4 is one byte below the 5-byte evidence file.
        var evidence = await ReadAsync("EVIDENCE_PRESERVE", new { artifact_paths = new[] { _evidence, missing }, include_sha256 = true, max_bytes = 4 });
        var (large, absent) = (evidence.GetProperty("artifacts")[0], evidence.GetProperty("artifacts")[1]);
        // The large file is reported present and size-denied, and it gets no hash because it is
        // never read.
        Assert.Equal((true, true, false), (large.GetProperty("present").GetBoolean(), large.GetProperty("size_denied").GetBoolean(), large.TryGetProperty("sha256", out _)));
        Assert.False(absent.GetProperty("present").GetBoolean());

        // "hellO" has the right size but a different hash, so only size_matches is true. "hell"
        // differs in both size and hash. Both cases leave verified false.
        foreach (var (sha256, size, sizeMatches) in new[] { (Sha256("hellO"), 5, true), (Sha256("hell"), 4, false) })
        {
            var verify = await ReadAsync("VERIFY_REMEDIATION", new { artifact_path = _evidence, expected_sha256 = sha256, expected_size = size });
            Assert.Equal((true, false, sizeMatches, false), (verify.GetProperty("present").GetBoolean(), verify.GetProperty("sha256_matches").GetBoolean(),
                verify.GetProperty("size_matches").GetBoolean(), verify.GetProperty("verified").GetBoolean()));
        }
    }

    /// <summary>
    /// Builds a request with a fresh challenge and verifies it for the client SID. It then runs the
    /// request through a broker holding every adapter and asserts a successful, non-mutating
    /// receipt. The result is serialized to a JsonElement so tests can read properties by their
    /// wire names.
    /// </summary>
    private async Task<JsonElement> ExecuteAsync(string code, object arguments)
    {
        var challenge = TestSupport.NewChallenge();
        var request = _support.Request(code, arguments, challenge);
        _support.Verifier.Verify(request, challenge, TestSupport.ClientSid);
        var receipt = await _support.Broker([.. _adapters]).ExecuteAsync(request, CancellationToken.None);
        Assert.Equal(("succeeded", "NO_CHANGE", false), (receipt.Status, receipt.FinalState, receipt.Result["endpoint_mutated"]));
        return JsonSerializer.SerializeToElement(receipt.Result);
    }

    private async Task<JsonElement> ReadAsync(string code, object arguments)
    {
        // Only the action part of the signed request is used. The signatures are never verified on
        // this path.
        var action = _support.Request(code, arguments, TestSupport.NewChallenge()).Action;
        var result = await _adapters.Single(adapter => adapter.ActionCode == code).ExecuteAsync(action, CancellationToken.None);
        // Serializes the raw adapter values. There is no receipt here, so success and
        // endpoint_mutated are not checked.
        return JsonSerializer.SerializeToElement(result.Values);
    }

    /// <summary>
    /// Lowercase hex of the UTF-8 SHA-256, the same 64-character form the facts use.
    /// </summary>
    private static string Sha256(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    /// <summary>Stands in for a WMI query that never answers.</summary>
    private sealed class HangingDefenderSource(ManualResetEventSlim release) : IDefenderStatusSource
    {
        /// <summary>
        /// Blocks until the test sets the event, then returns the shared snapshot.
        /// </summary>
        public DefenderStatusSnapshot Read()
        {
            release.Wait();
            return Status;
        }
    }
}
