/*
 * Turns a JSON action request into a strictly checked ActionEnvelope and runs the Windows service
 * that receives such requests over a named pipe. Main reads ServiceOptions, refuses to start when
 * a production rule fails, and registers a lazily built ResponseEndpoint plus the PipeListener
 * hosted service. Compose builds one shared identity, ledger, vault, file system and verifier and
 * passes them to the adapters, broker, rotation manager and quarantine coordinator behind the
 * endpoint. PipeListener keeps creating pipe instances and hands each connected one to the
 * endpoint without waiting for it to finish.
 */
using System.IO.Pipes;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using SylaNor.ResponseService.Protection;

namespace SylaNor.ResponseService;

/// <summary>
/// One parsed action request: every field read from the JSON, plus Root, a clone of the whole
/// request, which ActionDigest is computed from.
/// </summary>
public sealed record ActionEnvelope(
    JsonElement Root, Guid ActionId, Guid CaseId, string TenantId, string DeviceId,
    string ActionCode, RiskClass RiskClass, string FindingId, string SourceHealth,
    string TargetKind, string TargetIdentity, string TargetStateSha256, string TargetOwner,
    string Adapter, string AdapterVersion, string ProposerClass, string ActorId, string Role,
    string PolicyVersion, string DeviceGroup, string ApprovalRule, JsonElement Arguments,
    IReadOnlyList<string> AllowedEffects, IReadOnlyList<string> ForbiddenEffects,
    int MaximumObjects, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt,
    string RequestNonce, string IdempotencyKey, string BootId, long Sequence,
    string Reversibility, string InverseActionCode, string RecoveryOwner,
    ApprovalContract Approval)
{
    /// <summary>
    /// Recomputed on every read from the stored Root, with "approval" passed to
    /// CanonicalJson.Sha256; an approval's action_digest field is read in the same SHA-256 form.
    /// </summary>
    public string ActionDigest => CanonicalJson.Sha256(Root, "approval");
    /// <summary>
    /// Checks every section in a fixed order and throws on the first field that is missing,
    /// mistyped or out of range, so a caller gets either a fully populated envelope or an
    /// exception.
    /// </summary>
    public static ActionEnvelope Parse(JsonElement value)
    {
        // The whole value goes through CanonicalJson.Validate before any field is read.
        CanonicalJson.Validate(value);
        // The top level and each nested section are checked against an exact list of member names
        // before their fields are read.
        ContractReader.ExactObject(value, "action", new[] { "schema_version", "action_id", "case_id",
            "tenant_id", "device_id", "action_code", "risk_class", "evidence", "target", "authority",
            "boundaries", "freshness", "recovery", "approval" }, null);
        ContractReader.RequireLiteral(value, "schema_version", "security-remediation-v1");
        var actionId = ContractReader.Guid(value, "action_id");
        var caseId = ContractReader.Guid(value, "case_id");
        var tenantId = ContractReader.Identifier(value, "tenant_id");
        var deviceId = ContractReader.Identifier(value, "device_id");
        var code = ContractReader.Pattern(value, "action_code", Catalog.ActionCode, 3, 96);
        var risk = ContractReader.Enum<RiskClass>(value, "risk_class");
        var evidence = value.GetProperty("evidence");
        ContractReader.ExactObject(evidence, "evidence", new[] { "finding_id", "snapshot_sha256",
            "source_health", "evidence_ids" }, null);
        var finding = ContractReader.Identifier(evidence, "finding_id");
        ContractReader.Sha256(evidence, "snapshot_sha256");
        var health = ContractReader.Text(evidence, "source_health", 1, 64);
        ContractReader.IdentifierArray(evidence, "evidence_ids", 1, 64);
        var target = value.GetProperty("target");
        ContractReader.ExactObject(target, "target", new[] { "kind", "identity", "state_sha256",
            "owner", "adapter", "adapter_version" }, null);
        var targetKind = ContractReader.Identifier(target, "kind");
        var identity = ContractReader.Text(target, "identity", 1, 1024);
        var stateSha = ContractReader.Sha256(target, "state_sha256");
        var owner = ContractReader.Text(target, "owner", 1, 256);
        var adapter = ContractReader.Identifier(target, "adapter");
        var adapterVersion = ContractReader.Text(target, "adapter_version", 1, 32);
        var authority = value.GetProperty("authority");
        ContractReader.ExactObject(authority, "authority", new[] { "proposer_class", "actor_id",
            "role", "policy_version", "device_group", "approval_rule" }, null);
        var proposer = ContractReader.OneOf(authority, "proposer_class", new[] { "detector", "analyst", "user", "system" });
        var actor = ContractReader.Identifier(authority, "actor_id");
        var role = ContractReader.Identifier(authority, "role");
        var policy = ContractReader.Identifier(authority, "policy_version");
        var deviceGroup = ContractReader.Identifier(authority, "device_group");
        var approvalRule = ContractReader.OneOf(authority, "approval_rule", new[] { "automatic_r0", "per_action" });
        var boundaries = value.GetProperty("boundaries");
        ContractReader.ExactObject(boundaries, "boundaries", new[] { "arguments", "allowed_effects",
            "forbidden_effects", "maximum_objects" }, null);
        // Clone makes the arguments independent of the JsonDocument that owns the input, so the
        // envelope stays usable after the caller disposes that document; Root is cloned for the
        // same reason.
        var rawArguments = boundaries.GetProperty("arguments").Clone();
        if (rawArguments.ValueKind != JsonValueKind.Object)
            throw new ContractException("boundaries.arguments must be an object.");
        var allowed = ContractReader.IdentifierArray(boundaries, "allowed_effects", 1, 64);
        var forbidden = ContractReader.IdentifierArray(boundaries, "forbidden_effects", 1, 64);
        var maximum = ContractReader.Integer(boundaries, "maximum_objects", 1, 100);
        var fresh = value.GetProperty("freshness");
        ContractReader.ExactObject(fresh, "freshness", new[] { "issued_at", "expires_at", "nonce",
            "idempotency_key", "boot_id", "sequence" }, null);
        var issued = ContractReader.Timestamp(fresh, "issued_at");
        var expires = ContractReader.Timestamp(fresh, "expires_at");
        // Equal times are rejected too: issued and expired both at 10:00 means no valid window.
        if (expires <= issued) throw new ContractException("freshness.expires_at must follow issued_at.");
        var nonce = ContractReader.Nonce(fresh, "nonce");
        var idempotency = ContractReader.Identifier(fresh, "idempotency_key");
        var boot = ContractReader.Identifier(fresh, "boot_id");
        // Sequence zero and negative values are rejected; the smallest accepted sequence is 1.
        var sequence = ContractReader.Integer64(fresh, "sequence", 1, long.MaxValue);
        var recovery = value.GetProperty("recovery");
        ContractReader.ExactObject(recovery, "recovery", new[] { "reversibility", "inverse_action_code", "recovery_owner" }, null);
        var reversibility = ContractReader.OneOf(recovery, "reversibility", new[] {
            "FULLY_REVERSIBLE", "PLATFORM_RESTORE_CONDITIONAL", "FORWARD_ONLY", "IRREVERSIBLE" });
        // Unlike the main action code, the inverse code may be absent, but when present it must
        // match the same catalog pattern and 3 to 96 length.
        var inverse = ContractReader.OptionalString(recovery, "inverse_action_code", Catalog.ActionCode, 3, 96);
        var recoveryOwner = ContractReader.Identifier(recovery, "recovery_owner");
        ApprovalContract? approval = null;
        var approvalValue = value.GetProperty("approval");
        // A JSON null approval is accepted and leaves approval null; any other value must be a
        // complete approval object with its own validity window.
        if (approvalValue.ValueKind != JsonValueKind.Null)
        {
            ContractReader.ExactObject(approvalValue, "approval", new[] { "approval_id", "actor_id", "role",
                "issued_at", "expires_at", "nonce", "action_digest" }, null);
            var approvalIssued = ContractReader.Timestamp(approvalValue, "issued_at");
            var approvalExpires = ContractReader.Timestamp(approvalValue, "expires_at");
            if (approvalExpires <= approvalIssued)
                throw new ContractException("approval.expires_at must follow issued_at.");
            approval = new ApprovalContract(
                ContractReader.Guid(approvalValue, "approval_id"),
                ContractReader.Identifier(approvalValue, "actor_id"),
                ContractReader.Identifier(approvalValue, "role"),
                approvalIssued, approvalExpires,
                ContractReader.Nonce(approvalValue, "nonce"),
                ContractReader.Sha256(approvalValue, "action_digest"));
        }
        // All fields are parsed before construction, so Catalog.Validate below sees the complete
        // envelope rather than a partial one.
        var parsed = new ActionEnvelope(value.Clone(), actionId, caseId, tenantId, deviceId,
            code, risk, finding, health, targetKind, identity, stateSha, owner, adapter,
            adapterVersion, proposer, actor, role, policy, deviceGroup, approvalRule, rawArguments,
            allowed, forbidden, maximum, issued, expires, nonce, idempotency, boot, sequence,
            reversibility, inverse, recoveryOwner, approval!);
        // Catalog rules run last and can still reject a request whose individual fields were all
        // well formed.
        Catalog.Validate(parsed);
        return parsed;
    }
}

/// <summary>The start: the Windows service host, its composition and the pipe loop.</summary>
public static class Program
{
    /// <summary>
    /// Used as the Windows service name registered with AddWindowsService.
    /// </summary>
    public const string ServiceName = "SylaNorResponseService";

    public static int Main(string[] args)
    {
        // The content root is the program's own folder, where a service manager start finds
        // appsettings.json as well as dotnet run does.
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddWindowsService(service => service.ServiceName = ServiceName);
        // A missing configuration section yields a default ServiceOptions instead of null.
        var options = builder.Configuration.GetSection(ServiceOptions.SectionName).Get<ServiceOptions>() ?? new ServiceOptions();
        if (builder.Environment.IsProduction())
        {
            // A deployment that fails a production rule never composes anything.
            try { options.ValidateProduction(); }
            catch (Exception error) when (error is PlatformNotSupportedException or InvalidOperationException)
            {
                Console.Error.WriteLine(error.Message);
                // Returning 1 here happens before the host is built, so no hosted service or
                // endpoint is ever created; exceptions of other types are not caught and propagate
                // out of Main.
                return 1;
            }
        }
        builder.Services.AddSingleton(options);
        // The factory runs when the container first resolves ResponseEndpoint, which is when
        // PipeListener is constructed at host start, and the single instance is then shared.
        builder.Services.AddSingleton(provider => Compose(options, provider.GetRequiredService<IHostApplicationLifetime>()));
        builder.Services.AddHostedService<PipeListener>();
        using var host = builder.Build();
        host.Run();
        return 0;
    }

    /// <summary>
    /// Builds the object graph in dependency order; several components receive the same instances,
    /// so changing the order or creating a second copy would split state that is meant to be
    /// shared.
    /// </summary>
    private static ResponseEndpoint Compose(ServiceOptions options, IHostApplicationLifetime lifetime)
    {
        var keyProtector = new DpapiKeyProtector();
        var directoryProtector = new AclVaultDirectoryProtector();
        var bootIdentity = new WindowsBootIdentityProvider();
        // The identity is loaded or created first because the ledger, vault, read-only adapters
        // and rotation manager all take it.
        var identity = ServiceIdentity.LoadOrCreate(options, keyProtector);
        // The ledger is created before the vault because the vault receives
        // ledger.IsVaultRetentionEligible as its retention eligibility check.
        var ledger = new DurableLedger(options.LedgerPath, keyProtector, identity);
        var vault = new ResponseVault(options.VaultPath, options.StagingPath, keyProtector, directoryProtector,
            options.MinimumFreeBytes, options.MaximumVaultBytes, options.MaximumSourceBytes, identity,
            options.MaximumRetainedActions, TimeSpan.FromDays(options.MaximumRetentionDays),
            retentionEligibility: ledger.IsVaultRetentionEligible);
        // This one file system instance is shared by the startup and user file adapters, the
        // read-only adapters and the quarantine coordinator.
        var fileSystem = new WindowsStartupFileSystem();
        var startupAdapter = new StartupContainmentAdapter(fileSystem,
            new WindowsStartupNamespacePolicy(options.DeniedStartupSha256), vault, ledger, options.MaximumSourceBytes);
        // The same user file policy goes to both the user file adapter and the quarantine
        // coordinator.
        var userFilePolicy = new WindowsUserFileNamespacePolicy(options.DeniedUserFileSha256);
        var userFileAdapter = new UserFileContainmentAdapter(fileSystem, userFilePolicy, vault, ledger, options.MaximumSourceBytes);
        var actionStore = new LocalUserActionStore(options.LocalActionPath, keyProtector, directoryProtector);
        // WMI and the Task Scheduler COM object are read from a multithreaded apartment.
        var executor = new BoundedNativeReadExecutor(TimeSpan.FromSeconds(10), ApartmentState.MTA);
        var taskPolicy = new SignedTaskPreviewPolicyVerifier(options.TaskPolicySigningKeys, options.SigningKeys,
            options.TenantId, options.DeviceId, options.PolicyVersion);
        var readOnlyAdapters = ReadOnlyActionAdapter.CreateAll(new WindowsDefenderWmiSource(),
            new WindowsRegistryPersistenceSource(), new WindowsTaskSchedulerComSource(), taskPolicy, fileSystem, identity, executor);
        // The verifier is shared by the rotation manager and the endpoint.
        var verifier = new SignedRequestVerifier(options, bootIdentity);
        var broker = new ResponseBroker(ledger, startupAdapter, readOnlyAdapters);
        var rotationManager = new ServiceIdentityRotationManager(options, verifier, identity, applicationLifetime: lifetime);
        var localUserQuarantine = new LocalUserQuarantineCoordinator(options, userFilePolicy, fileSystem, userFileAdapter,
            actionStore, broker, ledger, vault, bootIdentity);
        return new ResponseEndpoint(verifier, broker, startupAdapter, options, ledger, identity, bootIdentity,
            identityRotationManager: rotationManager, localUserQuarantine: localUserQuarantine);
    }
}

/// <summary>Creates each pipe instance, waits for its client and serves connections side by side.</summary>
internal sealed class PipeListener(ServiceOptions options, ResponseEndpoint endpoint, ILogger<PipeListener> logger) : BackgroundService
{
    /// <summary>
    /// Creates the next pipe instance as soon as a client connects, so several connections are
    /// served at once.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // The factory is built once, before the loop, with a one-element SID list taken from the
        // options.
        var factory = new NamedPipeFactory(options.PipeName, [options.RequireSingleDesktopSid()]);
        while (!stoppingToken.IsCancellationRequested)
        {
            var pipe = factory.Create();
            // When the wait fails, including cancellation at shutdown, the unused pipe is disposed
            // and the exception rethrown, which ends ExecuteAsync.
            try { await pipe.WaitForConnectionAsync(stoppingToken).ConfigureAwait(false); }
            catch
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                throw;
            }
            // The serving task is not awaited; ServeAsync catches its own failures so that they
            // are not lost on this discarded task.
            _ = ServeAsync(pipe, stoppingToken);
        }
    }

    /// <summary>
    /// The pipe is disposed when handling ends, whether it completed or threw.
    /// </summary>
    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken stoppingToken)
    {
        await using (pipe.ConfigureAwait(false))
        {
            // One failed connection (a remote or vanished client, a broken pipe) never stops the
            // listener; only its type is logged, never request content.
            try { await endpoint.HandleAsync(pipe, stoppingToken).ConfigureAwait(false); }
            catch (Exception error) when (error is not OutOfMemoryException)
            {
                logger.LogWarning("A response pipe connection ended with {ErrorType}.", error.GetType().Name);
            }
        }
    }
}
