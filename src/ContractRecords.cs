using System.Text.Json;

namespace SylaNor.ResponseService;

/// <summary>Per-action approval carried by an R1 envelope; ActionDigest binds it to one action.</summary>
public sealed record ApprovalContract(
    Guid ApprovalId, string ActorId, string Role, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt,
    string Nonce, string ActionDigest);

/// <summary>One closed catalog entry; effect lists are compared in order.</summary>
public sealed record ActionSpec(
    string Code, RiskClass RiskClass, bool MutatesEndpoint, string TargetKind, string Adapter,
    IReadOnlyList<string> AllowedEffects, IReadOnlyList<string> ForbiddenEffects, string Reversibility);

/// <summary>Final adapter state and the privacy-safe values recorded for it.</summary>
public sealed record AdapterResult(string State, IReadOnlyDictionary<string, object?> Values);

/// <summary>A path the namespace policy has authorized as a direct child of DirectoryPath.</summary>
public sealed record AuthorizedStartupPath(string DirectoryPath, string FullPath, string FileName);

/// <summary>Contract violations: malformed, non-canonical or uncatalogued input.</summary>
public sealed class ContractException : Exception
{
    public ContractException(string message) : base(message) { }
}

/// <summary>The caller, challenge, signature or approval does not authorize the request.</summary>
public sealed class AuthorizationException : Exception
{
    public AuthorizationException(string message) : base(message) { }
}

/// <summary>A containment step refused or failed; Code is the stable snake_case code callers see.</summary>
public sealed class ContainmentException : Exception
{
    public ContainmentException(string code, string message) : base(message) { Code = code; }

    public string Code { get; }
}
