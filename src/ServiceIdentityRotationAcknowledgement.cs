/*
 * Parses, validates and re-encodes a signed request that acknowledges a service identity rotation,
 * along with the receipt returned for it. Parse reads UTF-8 JSON, checks its shape, literals,
 * sizes and lifetime, and builds the record. SignaturePayload rebuilds the same fields without the
 * signature block and canonicalizes them, giving the bytes the signature covers. Serialize writes
 * the full wire form, including the signature.
 */
namespace SylaNor.ResponseService;

using System.Text.Json;

public sealed record ServiceIdentityRotationAcknowledgementRequest(
    Guid RequestId,
    string Challenge,
    string TenantId,
    string DeviceId,
    string CurrentKeyId,
    long CurrentGeneration,
    string PinSha256,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string Nonce,
    RequestSignature Signature)
{
    public const string Operation = "acknowledge_service_identity";

    public static ServiceIdentityRotationAcknowledgementRequest Parse(ReadOnlySpan<byte> utf8)
    {
        // Empty input and anything over 1048576 bytes (1 MiB) are rejected before any parsing
        // work.
        if (utf8.Length == 0 || utf8.Length > 1048576)
        {
            throw new ContractException("The service identity acknowledgement is empty or exceeds the size limit.");
        }

        // The span is copied to an array because the document keeps a reference to its input.
        // Comments, trailing commas and nesting deeper than 16 levels are all rejected.
        using var document = JsonDocument.Parse(
            utf8.ToArray(),
            new JsonDocumentOptions
            {
                CommentHandling = JsonCommentHandling.Disallow,
                AllowTrailingCommas = false,
                MaxDepth = 16,
            });
        var root = document.RootElement;
        // Canonical form is checked before any field is read, so an encoding problem fails ahead
        // of field-level errors.
        CanonicalJson.Validate(root);
        // These 13 names are the same set that Serialize writes. Adding a field in one place
        // without the other breaks the round trip.
        ContractReader.ExactObject(
            root,
            "service identity acknowledgement",
            [
                "protocol_version",
                "request_id",
                "challenge",
                "operation",
                "tenant_id",
                "device_id",
                "current_key_id",
                "current_generation",
                "pin_sha256",
                "issued_at",
                "expires_at",
                "nonce",
                "signature",
            ]);
        ContractReader.RequireLiteral(root, "protocol_version", "sylanor-response-ipc-v1");
        ContractReader.RequireLiteral(root, "operation", Operation);
        // A 32-byte value in unpadded base64url takes ceil(32 * 4 / 3) = 43 characters, so the
        // length is fixed both before and after decoding.
        var challenge = ContractReader.Text(root, "challenge", 43, 43);
        if (!Base64Url.TryDecode(challenge, out var challengeBytes) || challengeBytes.Length != 32)
        {
            throw new ContractException("challenge must be a 256-bit base64url value.");
        }

        var issuedAt = ContractReader.Timestamp(root, "issued_at");
        var expiresAt = ContractReader.Timestamp(root, "expires_at");
        // Equal timestamps count as invalid, so the lifetime must be positive. The manager checks
        // freshness against the clock separately.
        if (expiresAt <= issuedAt)
        {
            throw new ContractException("The service identity acknowledgement lifetime is invalid.");
        }

        var signature = root.GetProperty("signature");
        ContractReader.ExactObject(
            signature,
            "service identity acknowledgement signature",
            ["key_id", "purpose", "algorithm", "signature"]);
        ContractReader.RequireLiteral(signature, "purpose", "identity_rotation");
        ContractReader.RequireLiteral(signature, "algorithm", "ES256");
        // A 64-byte ES256 signature (32-byte r followed by 32-byte s) encodes to ceil(64 * 4 / 3)
        // = 86 unpadded characters.
        var rawSignature = ContractReader.Text(signature, "signature", 86, 86);
        if (!Base64Url.TryDecode(rawSignature, out var signatureBytes) || signatureBytes.Length != 64)
        {
            throw new ContractException("ES256 signatures must use 64-byte IEEE-P1363 base64url encoding.");
        }

        // Arguments must follow the record's positional order. current_generation must be at least
        // 1, so zero and negative values are rejected. Purpose and algorithm are passed as the
        // literals already checked above.
        return new ServiceIdentityRotationAcknowledgementRequest(
            ContractReader.Guid(root, "request_id"),
            challenge,
            ContractReader.Identifier(root, "tenant_id"),
            ContractReader.Identifier(root, "device_id"),
            ContractReader.Identifier(root, "current_key_id"),
            ContractReader.Integer64(root, "current_generation", 1, long.MaxValue),
            ContractReader.Sha256(root, "pin_sha256"),
            issuedAt,
            expiresAt,
            ContractReader.Nonce(root, "nonce"),
            new RequestSignature(ContractReader.Identifier(signature, "key_id"), "identity_rotation", "ES256", signatureBytes));
    }

    /// <summary>
    /// Covers every wire field except signature, in the same form Serialize uses. Timestamps use
    /// the same formatter, so the signed text matches what was sent.
    /// </summary>
    public byte[] SignaturePayload()
    {
        var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(new
        {
            protocol_version = "sylanor-response-ipc-v1",
            request_id = RequestId.ToString("D"),
            challenge = Challenge,
            operation = Operation,
            tenant_id = TenantId,
            device_id = DeviceId,
            current_key_id = CurrentKeyId,
            current_generation = CurrentGeneration,
            pin_sha256 = PinSha256,
            issued_at = DurableLedger.FormatTimestamp(IssuedAt),
            expires_at = DurableLedger.FormatTimestamp(ExpiresAt),
            nonce = Nonce,
        }));
        // The root element is valid only while its document is alive, so disposal waits until
        // canonical serialization has finished.
        try
        {
            return CanonicalJson.Serialize(document.RootElement);
        }
        finally
        {
            document.Dispose();
        }
    }

    /// <summary>
    /// The signature bytes go back out as base64url, the encoding that Parse decodes.
    /// </summary>
    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(new
    {
        protocol_version = "sylanor-response-ipc-v1",
        request_id = RequestId.ToString("D"),
        challenge = Challenge,
        operation = Operation,
        tenant_id = TenantId,
        device_id = DeviceId,
        current_key_id = CurrentKeyId,
        current_generation = CurrentGeneration,
        pin_sha256 = PinSha256,
        issued_at = DurableLedger.FormatTimestamp(IssuedAt),
        expires_at = DurableLedger.FormatTimestamp(ExpiresAt),
        nonce = Nonce,
        signature = new
        {
            key_id = Signature.KeyId,
            purpose = Signature.Purpose,
            algorithm = Signature.Algorithm,
            signature = Base64Url.Encode(Signature.Signature),
        },
    });
}

/// <summary>
/// Returned by ServiceIdentity.AcknowledgeRotation through the manager's Acknowledge method.
/// </summary>
public sealed record ServiceIdentityRotationAcknowledgementReceipt(
    string SchemaVersion,
    long Generation,
    string CurrentKeyId,
    string PinSha256,
    DateTimeOffset AcknowledgedAt,
    bool HighWaterAcknowledged);
