namespace SylaNor.ResponseService;

/// <summary>Versioned legacy storage record.</summary>
internal sealed record LegacyProtectedServiceIdentityRecord(
    string SchemaVersion,
    string ProtectorId,
    byte[] ProtectedSigningKey,
    byte[] ProtectedIdentifierKey);

/// <summary>Versioned protected service identity record.</summary>
internal sealed record ProtectedServiceIdentityRecord(
    string SchemaVersion,
    string ProtectorId,
    long Generation,
    byte[] ProtectedSigningKey,
    byte[] ProtectedIdentifierKey,
    string? PreviousKeyId,
    byte[]? PreviousPublicKeySpki,
    DateTimeOffset? TransitionIssuedAt,
    DateTimeOffset? PreviousKeyValidUntil,
    Guid? AuthorizationRequestId,
    string? AuthorizationNonceSha256,
    byte[]? RotationAuthorization,
    byte[]? PreviousKeySignature,
    byte[]? CurrentKeyProof,
    byte[] StateMac);

/// <summary>Versioned head holding a protected payload.</summary>
internal sealed record ProtectedServiceIdentityHead(
    string SchemaVersion,
    string ProtectorId,
    byte[] ProtectedPayload);
