/*
 * Parses, validates and re-encodes a signed request to rotate a device's service identity key,
 * plus the receipt type returned for it. Parse checks size, JSON strictness, the exact property
 * set, fixed literals, encodings and time ordering before building the record, and throws
 * ContractException on the first failure. SignaturePayload rebuilds every request field except the
 * signature in canonical JSON, giving the bytes the ES256 signature is meant to cover. Serialize
 * writes the same fields with the signature object appended.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace SylaNor.ResponseService;
/// <summary>Strict service-identity rotation request.</summary>
public sealed record ServiceIdentityRotationRequest(Guid RequestId, string Challenge, string TenantId, string DeviceId, string CurrentKeyId, long CurrentGeneration, DateTimeOffset IssuedAt, DateTimeOffset ExpiresAt, DateTimeOffset PreviousKeyValidUntil, string Nonce, RequestSignature Signature)
{
    /// <summary>
    /// Both Parse and the rebuilt payloads use this literal, so a request naming another operation
    /// cannot parse as a rotation.
    /// </summary>
    public const string Operation = "rotate_service_identity";
    /// <summary>Parses without mutating state.</summary>
    public static ServiceIdentityRotationRequest Parse(ReadOnlySpan<byte> utf8)
    {
        // The size limit (1,048,576 bytes) is checked before any JSON work, so oversized input is
        // never parsed.
        if (utf8.Length == 0 || utf8.Length > 1048576) throw new ContractException("The identity rotation request is empty or exceeds the size limit.");
        // The span is copied into an array for JsonDocument, and comments, trailing commas and
        // nesting deeper than 16 are rejected.
        using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 16 });
        var root = document.RootElement; CanonicalJson.Validate(root);
        // The full list of expected property names is passed here, including the nested signature
        // object.
        ContractReader.ExactObject(root, "identity rotation request", new[] { "protocol_version", "request_id", "challenge", "operation", "tenant_id", "device_id", "current_key_id", "current_generation", "issued_at", "expires_at", "previous_key_valid_until", "nonce", "signature" }, null);
        ContractReader.RequireLiteral(root, "protocol_version", "sylanor-response-ipc-v1");
        ContractReader.RequireLiteral(root, "operation", Operation);
        // Unpadded base64url of 32 bytes is exactly 43 characters, because 32 × 8 = 256 bits needs
        // ceil(256 / 6) = 43 symbols.
        var challenge = ContractReader.Text(root, "challenge", 43, 43);
        if (!Base64Url.TryDecode(challenge, out var challengeBytes) || challengeBytes.Length != 32) throw new ContractException("challenge must be a 256-bit base64url value.");
        var issued = ContractReader.Timestamp(root, "issued_at"); var expires = ContractReader.Timestamp(root, "expires_at"); var validUntil = ContractReader.Timestamp(root, "previous_key_valid_until");
        // Both windows must be strictly later than issued_at, so an expires_at equal to issued_at
        // is rejected.
        if (expires <= issued || validUntil <= issued) throw new ContractException("The rotation authorization or transition window is invalid.");
        var signature = root.GetProperty("signature");
        ContractReader.ExactObject(signature, "identity rotation signature", new[] { "key_id", "purpose", "algorithm", "signature" }, null);
        ContractReader.RequireLiteral(signature, "purpose", "identity_rotation");
        ContractReader.RequireLiteral(signature, "algorithm", "ES256");
        // A 64-byte P1363 signature (32-byte r followed by 32-byte s) is 86 unpadded base64url
        // characters, because 512 / 6 rounds up to 86.
        var encoded = ContractReader.Text(signature, "signature", 86, 86);
        if (!Base64Url.TryDecode(encoded, out var decoded) || decoded.Length != 64) throw new ContractException("ES256 signatures must use 64-byte IEEE-P1363 base64url encoding.");
        // The generation is capped at long.MaxValue − 1, leaving room for one increment without
        // overflow.
        return new(ContractReader.Guid(root, "request_id"), challenge, ContractReader.Identifier(root, "tenant_id"), ContractReader.Identifier(root, "device_id"), ContractReader.Identifier(root, "current_key_id"), ContractReader.Integer64(root, "current_generation", 0, long.MaxValue - 1), issued, expires, validUntil, ContractReader.Nonce(root, "nonce"), new(ContractReader.Identifier(signature, "key_id"), "identity_rotation", "ES256", decoded));
    }
    /// <summary>Derives the exact bytes authenticated by the signature.</summary>
    public byte[] SignaturePayload()
    {
        // The anonymous object is serialized and parsed again so that CanonicalJson receives a
        // JsonElement, and the signature field is left out of the signed bytes.
        using var document = JsonDocument.Parse(JsonSerializer.SerializeToUtf8Bytes(new { protocol_version = "sylanor-response-ipc-v1", request_id = RequestId.ToString("D"), challenge = Challenge, operation = Operation, tenant_id = TenantId, device_id = DeviceId, current_key_id = CurrentKeyId, current_generation = CurrentGeneration, issued_at = DurableLedger.FormatTimestamp(IssuedAt), expires_at = DurableLedger.FormatTimestamp(ExpiresAt), previous_key_valid_until = DurableLedger.FormatTimestamp(PreviousKeyValidUntil), nonce = Nonce }));
        return CanonicalJson.Serialize(document.RootElement);
    }
    /// <summary>
    /// This output is not canonicalized, and the signature bytes are encoded back to base64url.
    /// </summary>
    public byte[] Serialize() => JsonSerializer.SerializeToUtf8Bytes(new { protocol_version = "sylanor-response-ipc-v1", request_id = RequestId.ToString("D"), challenge = Challenge, operation = Operation, tenant_id = TenantId, device_id = DeviceId, current_key_id = CurrentKeyId, current_generation = CurrentGeneration, issued_at = DurableLedger.FormatTimestamp(IssuedAt), expires_at = DurableLedger.FormatTimestamp(ExpiresAt), previous_key_valid_until = DurableLedger.FormatTimestamp(PreviousKeyValidUntil), nonce = Nonce, signature = new { key_id = Signature.KeyId, purpose = Signature.Purpose, algorithm = Signature.Algorithm, signature = Base64Url.Encode(Signature.Signature) } });
}
public sealed record ServiceIdentityRotationReceipt(string SchemaVersion, long Generation, string PreviousKeyId, string CurrentKeyId, DateTimeOffset PreviousKeyValidUntil, bool RestartRequired);
