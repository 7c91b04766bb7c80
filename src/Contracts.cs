/*
 * Parses one signed IPC request from UTF-8 JSON under strict shape rules, and rebuilds the byte
 * payload its signatures are meant to cover. Parse rejects input that is empty, over size, or not
 * canonical JSON, and rejects any object whose key set differs from the expected one. It also
 * requires a fixed protocol literal, a 32-byte challenge and one of two operations. It then
 * delegates the action body to ActionEnvelope and collects between one and four signatures.
 * SignaturePayload writes the signed fields in sorted key order and passes the result through
 * CanonicalJson.Serialize.
 */
using System.Linq;
using System.Text.Json;

namespace SylaNor.ResponseService;

public sealed record RequestSignature(string KeyId, string Purpose, string Algorithm, byte[] Signature);
public sealed record SignedActionRequest(Guid RequestId, string Challenge, string Operation, ActionEnvelope Action,
    IReadOnlyList<RequestSignature> Signatures)
{
    public static SignedActionRequest Parse(ReadOnlySpan<byte> utf8)
    {
        // Caps the request at 1,048,576 bytes (1 MiB), so an oversized or empty frame fails before
        // any JSON parsing.
        if (utf8.Length is 0 or > 1_048_576) throw new ContractException("The IPC request is empty or exceeds the size limit.");
        using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions
        {
            AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 32
        });
        var root = document.RootElement;
        CanonicalJson.Validate(root);
        ContractReader.ExactObject(root, "request", ["protocol_version", "request_id", "challenge", "operation", "action", "signatures"]);
        ContractReader.RequireLiteral(root, "protocol_version", "sylanor-response-ipc-v1");
        var requestId = ContractReader.Guid(root, "request_id");
        // Exactly 43 characters because 32 bytes in unpadded base64url take ceil(32 × 4 / 3) = 43
        // characters; the decoded length is still checked below.
        var challenge = ContractReader.Text(root, "challenge", 43, 43);
        if (!Base64Url.TryDecode(challenge, out var challengeBytes) || challengeBytes.Length != 32)
            throw new ContractException("challenge must be a 256-bit base64url value.");
        var operation = ContractReader.OneOf(root, "operation", "execute_action", "restore_startup_file");
        var action = ActionEnvelope.Parse(root.GetProperty("action"));
        var signaturesElement = root.GetProperty("signatures");
        if (signaturesElement.ValueKind != JsonValueKind.Array) throw new ContractException("signatures must be an array.");
        var signatures = new List<RequestSignature>();
        foreach (var item in signaturesElement.EnumerateArray())
        {
            // The service accepts multiple purpose-separated signatures, but never infers a purpose or algorithm.
            ContractReader.ExactObject(item, "signature", ["key_id", "purpose", "algorithm", "signature"]);
            var keyId = ContractReader.Identifier(item, "key_id");
            var purpose = ContractReader.OneOf(item, "purpose", "proposal", "approval");
            ContractReader.RequireLiteral(item, "algorithm", "ES256");
            // 86 characters is the unpadded base64url length of a 64-byte ES256 signature: ceil(64
            // × 4 / 3) = 86.
            var encoded = ContractReader.Text(item, "signature", 86, 86);
            if (!Base64Url.TryDecode(encoded, out var signature) || signature.Length != 64)
                throw new ContractException("ES256 signatures must use 64-byte IEEE-P1363 base64url encoding.");
            signatures.Add(new RequestSignature(keyId, purpose, "ES256", signature));
        }
        // Uniqueness is per (KeyId, Purpose) pair, so one key may appear once as proposal and once
        // as approval, but never twice with the same purpose.
        if (signatures.Count is < 1 or > 4 || signatures.Select(item => (item.KeyId, item.Purpose)).Distinct().Count() != signatures.Count)
            throw new ContractException("The signature set is empty, too large, or contains duplicates.");
        return new SignedActionRequest(requestId, challenge, operation, action, signatures);
    }

    public byte[] SignaturePayload()
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            // The action is copied from the parsed element rather than rebuilt from typed fields,
            // so the signed bytes follow exactly what the client sent.
            writer.WritePropertyName("action"); Action.Root.WriteTo(writer);
            writer.WriteString("challenge", Challenge);
            writer.WriteString("operation", Operation);
            writer.WriteString("protocol_version", "sylanor-response-ipc-v1");
            // The "D" format gives the 36-character hyphenated form, independent of how request_id
            // was spelled in the request.
            writer.WriteString("request_id", RequestId.ToString("D"));
            writer.WriteEndObject();
        }
        // The writer output is reparsed so that CanonicalJson.Serialize, not Utf8JsonWriter,
        // decides the final bytes that get verified.
        using var document = JsonDocument.Parse(stream.ToArray());
        return CanonicalJson.Serialize(document.RootElement);
    }
}
