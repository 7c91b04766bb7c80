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
}
