using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace SylaNor.ResponseService;

/// <summary>The steps every R0 provider shares: the bounded read, the unavailable mapping and the state hash.</summary>
internal static class ReadOnlyFacts
{
    /// <summary>
    /// The description runs inside the same guard as the read, so a definition the provider cannot
    /// interpret is reported unavailable like a source that could not be read.
    /// </summary>
    public static async Task<IReadOnlyDictionary<string, object>> ReadAsync<T>(BoundedNativeReadExecutor executor,
        string source, Func<T> read, Func<T, Dictionary<string, object>> describe, CancellationToken cancellationToken)
    {
        try
        {
            return Complete(source, describe(await executor.RunAsync(read, cancellationToken).ConfigureAwait(false)));
        }
        catch (NativeStatusUnavailableException error)
        {
            return NativeStatusFacts.Unavailable(source, error.Reason);
        }
    }

    /// <summary>The state hash is taken before observed_at is added, so it changes only with the state.</summary>
    public static IReadOnlyDictionary<string, object> Complete(string source, Dictionary<string, object> facts)
    {
        facts["state_sha256"] = NativeStatusFacts.StateHash(facts);
        return NativeStatusFacts.Available(source, facts);
    }

    public static string Sha256(string text) => Hex.Lower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

    public static string Text(ActionEnvelope action, string name) => action.Arguments.GetProperty(name).GetString()!;
}

/// <summary>Defender facts for the active-set and the scan previews; a scan is never started.</summary>
internal sealed class DefenderStatusProvider(IDefenderStatusSource source, BoundedNativeReadExecutor executor,
    ServiceIdentity identity) : IReadOnlyStatusProvider
{
    public Task<IReadOnlyDictionary<string, object>> ReadAsync(ActionEnvelope action, CancellationToken cancellationToken) =>
        ReadOnlyFacts.ReadAsync(executor, "defender_wmi", source.Read, status => action.ActionCode switch
        {
            "DEFENDER_ACTIVE_SET_PREVIEW" => ActiveSet(status),
            "DEFENDER_SCAN_PREVIEW" => ScanPreview(action, status.Computer),
            _ => throw new ContractException("The Defender provider does not serve this action."),
        }, cancellationToken);

    private static Dictionary<string, object> ActiveSet(DefenderStatusSnapshot status) => new()
    {
        ["service_enabled"] = status.Computer.ServiceEnabled,
        ["antivirus_enabled"] = status.Computer.AntivirusEnabled,
        ["real_time_protection_enabled"] = status.Computer.RealTimeProtectionEnabled,
        ["behavior_monitor_enabled"] = status.Computer.BehaviorMonitorEnabled,
        ["on_access_protection_enabled"] = status.Computer.OnAccessProtectionEnabled,
        ["ioav_protection_enabled"] = status.Computer.IoavProtectionEnabled,
        ["tamper_protected"] = status.Computer.TamperProtected,
        ["signatures_out_of_date"] = status.Computer.SignaturesOutOfDate,
        ["signature_age_days"] = status.Computer.SignatureAgeDays,
        ["signature_version"] = NativeStatusFacts.Token(status.Computer.SignatureVersion, 64),
        ["reboot_required"] = status.Computer.RebootRequired,
        // Resources are paths on the endpoint, so only their number leaves the service.
        ["threats"] = status.Threats.Select(threat => new Dictionary<string, object>
        {
            ["threat_id"] = threat.ThreatId,
            ["name"] = NativeStatusFacts.BoundedText(threat.Name, 256),
            ["severity_id"] = threat.SeverityId,
            ["category_id"] = threat.CategoryId,
            ["active"] = threat.Active,
            ["executed"] = threat.Executed,
            ["resource_count"] = threat.Resources.Count,
        }).ToArray(),
    };

    private Dictionary<string, object> ScanPreview(ActionEnvelope action, DefenderComputerStatusSnapshot computer)
    {
        var facts = new Dictionary<string, object>
        {
            ["defender_available"] = computer.ServiceEnabled && computer.AntivirusEnabled,
            ["signatures_out_of_date"] = computer.SignaturesOutOfDate,
            ["scan_type"] = ReadOnlyFacts.Text(action, "scan_type"),
            // start_defender_scan is a forbidden effect of every action: the preview only describes.
            ["scan_started"] = false,
        };
        if (action.Arguments.TryGetProperty("target_path", out var target))
            facts["target_id"] = identity.OpaqueId("defender-scan-target", target.GetString()!);
        return facts;
    }
}

/// <summary>The approved user's exact Run or RunOnce value, described by hash only.</summary>
internal sealed class RegistryPersistenceProvider(IRegistryPersistenceSource source, BoundedNativeReadExecutor executor)
    : IReadOnlyStatusProvider
{
    private static readonly Regex Sid = new("^S-1-[0-9]+(-[0-9]+)+$", RegexOptions.CultureInvariant);

    public Task<IReadOnlyDictionary<string, object>> ReadAsync(ActionEnvelope action, CancellationToken cancellationToken)
    {
        // The owner names the hive under HKEY_USERS, so anything but a SID could reach another key.
        if (!Sid.IsMatch(action.TargetOwner))
            throw new ContractException("target.owner must be the approved user's SID.");
        var keyPath = ReadOnlyFacts.Text(action, "key_path");
        var valueName = ReadOnlyFacts.Text(action, "value_name");
        return ReadOnlyFacts.ReadAsync(executor, "registry", () => source.Read(action.TargetOwner, keyPath, valueName), value =>
        {
            var facts = new Dictionary<string, object>
            {
                ["status"] = NativeStatusFacts.Token(value.Status, 32),
                ["value_kind"] = NativeStatusFacts.Token(value.Kind ?? "none", 32),
            };
            if (value.Data is not null)
            {
                facts["data_sha256"] = ReadOnlyFacts.Sha256(value.Data);
                facts["data_length"] = value.Data.Length;
            }
            return facts;
        }, cancellationToken);
    }
}

/// <summary>A scheduled task's definition and the signed policy decision over it; the task is never run.</summary>
internal sealed class TaskPreviewProvider(ITaskSchedulerStatusSource source, ITaskPreviewPolicyVerifier verifier,
    BoundedNativeReadExecutor executor) : IReadOnlyStatusProvider
{
    internal static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    public Task<IReadOnlyDictionary<string, object>> ReadAsync(ActionEnvelope action, CancellationToken cancellationToken) =>
        ReadOnlyFacts.ReadAsync(executor, "task_scheduler", () => source.Read(ReadOnlyFacts.Text(action, "task_uri")),
            snapshot => Describe(action, snapshot), cancellationToken);

    private Dictionary<string, object> Describe(ActionEnvelope action, ScheduledTaskSnapshot snapshot)
    {
        XElement root;
        try
        {
            // The definition is endpoint data: no DTD is processed and nothing is resolved.
            using var reader = XmlReader.Create(new StringReader(snapshot.Xml),
                new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
            root = XDocument.Load(reader).Root ?? throw new XmlException("The task definition is empty.");
        }
        catch (XmlException)
        {
            throw new NativeStatusUnavailableException("task_xml_invalid");
        }
        var actions = root.Element(TaskNamespace + "Actions")?.Elements().ToArray() ?? [];
        var principal = root.Element(TaskNamespace + "Principals")?.Element(TaskNamespace + "Principal");
        var decision = verifier.Evaluate(action, snapshot, ReadOnlyFacts.Text(action, "approver_sid"));
        return new()
        {
            ["xml_sha256"] = snapshot.XmlSha256,
            ["enabled"] = snapshot.Enabled,
            // Commands and arguments are command lines with paths, so only their hashes are kept.
            ["exec_actions"] = actions.Where(item => item.Name == TaskNamespace + "Exec").Select(item => new Dictionary<string, object>
            {
                ["command_sha256"] = ReadOnlyFacts.Sha256(item.Element(TaskNamespace + "Command")?.Value ?? string.Empty),
                ["arguments_sha256"] = ReadOnlyFacts.Sha256(item.Element(TaskNamespace + "Arguments")?.Value ?? string.Empty),
            }).ToArray(),
            ["other_action_count"] = actions.Count(item => item.Name != TaskNamespace + "Exec"),
            // LeastPrivilege is the schema's default when RunLevel is left out.
            ["run_level"] = NativeStatusFacts.Token(principal?.Element(TaskNamespace + "RunLevel")?.Value ?? "LeastPrivilege", 32),
            ["logon_type"] = NativeStatusFacts.Token(principal?.Element(TaskNamespace + "LogonType")?.Value, 32),
            ["policy"] = new Dictionary<string, object>
            {
                ["proven"] = decision.Proven,
                ["reason"] = decision.Reason,
                ["proof_present"] = decision.ProofPresent,
                ["signature_valid"] = decision.SignatureValid,
                ["bindings_match"] = decision.BindingsMatch,
                ["standard_user"] = decision.StandardUser,
                ["publisher_allowed"] = decision.PublisherAllowed,
                ["action_allowed"] = decision.ActionAllowed,
                ["tenant_allowed"] = decision.TenantAllowed,
                ["protected_class_clear"] = decision.ProtectedClassClear,
            },
        };
    }
}

/// <summary>
/// EVIDENCE_PRESERVE and VERIFY_REMEDIATION over the same handle-bound inspection the containment
/// uses; artifacts are named by opaque id, never by path.
/// </summary>
internal sealed class ArtifactEvidenceProvider(IStartupFileSystem fileSystem, ServiceIdentity identity) : IReadOnlyStatusProvider
{
    public async Task<IReadOnlyDictionary<string, object>> ReadAsync(ActionEnvelope action, CancellationToken cancellationToken)
    {
        var arguments = action.Arguments;
        if (action.ActionCode == "EVIDENCE_PRESERVE")
        {
            var includeSha256 = arguments.GetProperty("include_sha256").GetBoolean();
            var maximumBytes = arguments.GetProperty("max_bytes").GetInt64();
            var artifacts = new List<Dictionary<string, object>>();
            foreach (var item in arguments.GetProperty("artifact_paths").EnumerateArray())
            {
                var path = item.GetString()!;
                var (snapshot, sizeDenied) = await InspectAsync(path, maximumBytes, cancellationToken).ConfigureAwait(false);
                var artifact = new Dictionary<string, object>
                {
                    ["artifact_id"] = identity.OpaqueId("evidence-artifact", path),
                    ["present"] = snapshot is not null || sizeDenied,
                    ["size_denied"] = sizeDenied,
                };
                if (snapshot is not null)
                {
                    artifact["size"] = snapshot.Size;
                    artifact["last_write_time"] = DurableLedger.FormatTimestamp(snapshot.LastWriteTimeUtc);
                    if (includeSha256) artifact["sha256"] = snapshot.Sha256;
                }
                artifacts.Add(artifact);
            }
            return ReadOnlyFacts.Complete("file_system", new() { ["artifacts"] = artifacts });
        }
        if (action.ActionCode != "VERIFY_REMEDIATION")
            throw new ContractException("The artifact provider does not serve this action.");
        var artifactPath = ReadOnlyFacts.Text(action, "artifact_path");
        var expectedSize = arguments.GetProperty("expected_size").GetInt64();
        // Reading at most the expected size is enough: a larger file already fails the size check.
        var (current, tooLarge) = await InspectAsync(artifactPath, expectedSize, cancellationToken).ConfigureAwait(false);
        var sha256Matches = current?.Sha256 == ReadOnlyFacts.Text(action, "expected_sha256");
        var sizeMatches = current?.Size == expectedSize;
        return ReadOnlyFacts.Complete("file_system", new()
        {
            ["artifact_id"] = identity.OpaqueId("evidence-artifact", artifactPath),
            ["present"] = current is not null || tooLarge,
            ["sha256_matches"] = sha256Matches,
            ["size_matches"] = sizeMatches,
            ["verified"] = sha256Matches && sizeMatches,
        });
    }

    private async Task<(StartupFileSnapshot? Snapshot, bool SizeDenied)> InspectAsync(string path, long maximumBytes,
        CancellationToken cancellationToken)
    {
        try
        {
            return (await fileSystem.InspectAsync(path, maximumBytes, cancellationToken).ConfigureAwait(false), false);
        }
        catch (ContainmentException error) when (error.Code == "source_size_denied")
        {
            return (null, true);
        }
    }
}
