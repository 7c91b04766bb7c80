namespace SylaNor.ResponseService;

/// <summary>
/// The decoded form of the service-identity pin. Carries the trust set plus, when
/// present, the optional transition fields and the two proofs.
/// </summary>
internal sealed record ParsedServiceIdentityPin(
    ServiceIdentityTrustSet Trust,
    DateTimeOffset? TransitionIssuedAt,
    Guid? AuthorizationRequestId,
    string? AuthorizationNonceSha256,
    byte[]? PreviousKeySignature,
    byte[]? CurrentKeyProof);

/// <summary>
/// The cleartext service-identity pin: schema version, service name, algorithm,
/// key id and public key.
/// </summary>
public sealed record ServiceIdentityPin(
    string SchemaVersion,
    string ServiceName,
    string Algorithm,
    string KeyId,
    string PublicKeySpki);

/// <summary>A trusted service-identity key.</summary>
public sealed record ServiceIdentityTrustedKey(
    string KeyId,
    byte[] PublicKeySpki);

/// <summary>
/// The trust set carried by the pin: the current key and, optionally, one previous
/// key plus its expiry.
/// </summary>
public sealed record ServiceIdentityTrustSet(
    long Generation,
    ServiceIdentityTrustedKey Current,
    ServiceIdentityTrustedKey? Previous,
    DateTimeOffset? PreviousValidUntil);
