namespace SylaNor.ResponseService;

/// <summary>The adapter of one read-only (R0) action code: reads its facts and changes nothing.</summary>
public sealed class ReadOnlyActionAdapter(string actionCode, IReadOnlyStatusProvider provider) : IActionAdapter
{
    public string ActionCode { get; } = actionCode;
    public bool MutatesEndpoint => false;

    public async Task<AdapterResult> ExecuteAsync(ActionEnvelope action, CancellationToken cancellationToken)
    {
        var facts = await provider.ReadAsync(action, cancellationToken).ConfigureAwait(false);
        var values = new Dictionary<string, object?>(StringComparer.Ordinal);
        foreach (var fact in facts) values[fact.Key] = fact.Value;
        values["endpoint_mutated"] = false;
        return new AdapterResult("NO_CHANGE", values);
    }

    /// <summary>
    /// The six R0 adapters the broker holds by code. They share one executor, so at most one
    /// native read runs at a time across all of them.
    /// </summary>
    internal static IReadOnlyList<IActionAdapter> CreateAll(IDefenderStatusSource defender, IRegistryPersistenceSource registry,
        ITaskSchedulerStatusSource tasks, ITaskPreviewPolicyVerifier taskPolicy, IStartupFileSystem fileSystem,
        ServiceIdentity identity, BoundedNativeReadExecutor executor)
    {
        var defenderProvider = new DefenderStatusProvider(defender, executor, identity);
        var artifacts = new ArtifactEvidenceProvider(fileSystem, identity);
        return
        [
            new ReadOnlyActionAdapter("EVIDENCE_PRESERVE", artifacts),
            new ReadOnlyActionAdapter("VERIFY_REMEDIATION", artifacts),
            new ReadOnlyActionAdapter("DEFENDER_ACTIVE_SET_PREVIEW", defenderProvider),
            new ReadOnlyActionAdapter("DEFENDER_SCAN_PREVIEW", defenderProvider),
            new ReadOnlyActionAdapter("PERSISTENCE_REGISTRY_PREVIEW", new RegistryPersistenceProvider(registry, executor)),
            new ReadOnlyActionAdapter("PERSISTENCE_TASK_PREVIEW", new TaskPreviewProvider(tasks, taskPolicy, executor)),
        ];
    }
}
