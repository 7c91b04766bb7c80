/*
 * Immutable records describe a service identity store's state: a head naming the current
 * generation and key, a pending identity change, and a high-water acknowledgement.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SylaNor.ResponseService;

internal sealed record ServiceIdentityHeadPayload(
    string SchemaVersion, long Generation, string CurrentKeyId, string IdentitySha256);

internal sealed record ProtectedServiceIdentityPending(
    string SchemaVersion, string ProtectorId, byte[] ProtectedPayload);

/// <summary>
/// Record equality compares the byte array members by reference, so two instances with identical
/// candidate bytes in separate arrays are unequal.
/// </summary>
internal sealed record ServiceIdentityPendingPayload(
    string SchemaVersion, string PreviousIdentitySha256, string PreviousPinSha256,
    string CandidateIdentitySha256, byte[] CandidateIdentity,
    string CandidatePinSha256, byte[] CandidatePin);

/// <summary>
/// Like the pending envelope, it pairs a protector identifier with an opaque byte payload.
/// </summary>
internal sealed record ProtectedServiceIdentityHighWaterAcknowledgement(
    string SchemaVersion, string ProtectorId, byte[] ProtectedPayload);

internal sealed record ServiceIdentityHighWaterAcknowledgementPayload(
    string SchemaVersion, long Generation, string CurrentKeyId, string PinSha256,
    DateTimeOffset AcknowledgedAt, Guid AuthorizationRequestId,
    string AuthorizationNonceSha256);
