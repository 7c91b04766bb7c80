/*
 * Parses the JSON bodies of six IPC request kinds into records, rejecting anything outside a fixed
 * contract. Each parse copies the UTF-8 input into a JsonDocument with strict options, runs a
 * canonical-form check, then requires an exact property set, the protocol version literal and an
 * operation literal before reading typed fields. Every kind carries a request id and a challenge
 * that must decode from 43 base64url characters to exactly 32 bytes. The quarantine request
 * applies the same 256-bit rule to its consent token and gesture nonce, and status and capability
 * requests share one parser.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace SylaNor.ResponseService;

public sealed record StatusRequest(Guid RequestId, string Challenge)
{
    /// <summary>
    /// Supplies the status-specific name and operation to the shared parser, so a body whose
    /// operation is "get_capabilities" is rejected here.
    /// </summary>
    public static StatusRequest Parse(ReadOnlySpan<byte> utf8) => Parse(utf8, "status request", "get_service_status");

    /// <summary>The contract every challenge-only query shares; only its name and operation differ.</summary>
    internal static StatusRequest Parse(ReadOnlySpan<byte> utf8, string name, string operation)
    {
        // The span is copied to an array because a JsonDocument keeps its input as memory, which a
        // stack-only span cannot provide. Trailing commas and comments are refused, and nesting
        // deeper than 8 levels fails during parsing.
        using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        var root = document.RootElement;
        // The canonical-form check runs on the whole tree before any field is read, so contract
        // errors are only reported for bodies that already passed it.
        CanonicalJson.Validate(root);
        // Lists the only allowed properties, so an extra or missing key, such as a stray "path",
        // fails for a status or capability body.
        ContractReader.ExactObject(root, name, ["protocol_version", "request_id", "challenge", "operation"]);
        ContractReader.RequireLiteral(root, "protocol_version", "sylanor-response-ipc-v1");
        ContractReader.RequireLiteral(root, "operation", operation);
        // 43 unpadded base64url characters carry 258 bits, which is the length for 32 bytes. The
        // decode below still rejects text that is not base64url or that yields another byte count.
        var challenge = ContractReader.Text(root, "challenge", 43, 43);
        if (!Base64Url.TryDecode(challenge, out var challengeBytes) || challengeBytes.Length != 32)
            throw new ContractException("challenge must be a 256-bit base64url value.");
        // The challenge is returned as the original text, not the decoded bytes, so callers
        // compare or echo the exact string.
        return new(ContractReader.Guid(root, "request_id"), challenge);
    }
}

/// <summary>Reads a capability query; the same contract as StatusRequest with its own operation.</summary>
public sealed record CapabilityRequest(Guid RequestId, string Challenge)
{
    public static CapabilityRequest Parse(ReadOnlySpan<byte> utf8)
    {
        // Positional records deconstruct, so the shared parser's result is split and rebuilt as a
        // distinct type with the same fields.
        var (requestId, challenge) = StatusRequest.Parse(utf8, "capability request", "get_capabilities");
        return new(requestId, challenge);
    }
}

public sealed record ActionStatusRequest(Guid RequestId, string Challenge, Guid ActionId, string ActionDigest)
{
    public static ActionStatusRequest Parse(ReadOnlySpan<byte> utf8)
    {
        using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        var root = document.RootElement;
        CanonicalJson.Validate(root);
        // Six keys are required here: the four common ones plus the action id and its digest.
        ContractReader.ExactObject(root, "action status request", ["protocol_version", "request_id", "challenge", "operation", "action_id", "action_digest"]);
        ContractReader.RequireLiteral(root, "protocol_version", "sylanor-response-ipc-v1");
        ContractReader.RequireLiteral(root, "operation", "get_action_status");
        var challenge = ContractReader.Text(root, "challenge", 43, 43);
        if (!Base64Url.TryDecode(challenge, out var challengeBytes) || challengeBytes.Length != 32)
            throw new ContractException("challenge must be a 256-bit base64url value.");
        // Fields are read in constructor order after all literal checks, so a wrong operation is
        // reported before a malformed action id or digest.
        return new(ContractReader.Guid(root, "request_id"), challenge, ContractReader.Guid(root, "action_id"), ContractReader.Sha256(root, "action_digest"));
    }
}

public sealed record StartupPreviewRequest(Guid RequestId, string Challenge, string Path, string ApproverSid)
{
    public static StartupPreviewRequest Parse(ReadOnlySpan<byte> utf8)
    {
        using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        var root = document.RootElement;
        CanonicalJson.Validate(root);
        ContractReader.ExactObject(root, "startup preview request", ["protocol_version", "request_id", "challenge", "operation", "path", "approver_sid"]);
        ContractReader.RequireLiteral(root, "protocol_version", "sylanor-response-ipc-v1");
        ContractReader.RequireLiteral(root, "operation", "preview_startup_file");
        // The request id is read before the challenge, so a bad id is reported first. The
        // user-file parsers instead read everything inside the constructor call.
        var requestId = ContractReader.Guid(root, "request_id");
        var challenge = ContractReader.Text(root, "challenge", 43, 43);
        if (!Base64Url.TryDecode(challenge, out var challengeBytes) || challengeBytes.Length != 32)
            throw new ContractException("challenge must be a 256-bit base64url value.");
        // The path and the approver SID are validated by their own readers, and the record stores
        // whatever strings those readers return.
        return new(requestId, challenge, ContractReader.Path(root, "path"), ContractReader.Sid(root, "approver_sid"));
    }
}

public sealed record UserFilePreviewRequest(
    Guid RequestId,
    string Challenge,
    string Path,
    string ExpectedSha256,
    string FindingId,
    string ApproverSid)
{
    /// <summary>
    /// Public so other code can match this operation name without repeating the literal.
    /// </summary>
    public const string Operation = "preview_user_file_quarantine";

    public static UserFilePreviewRequest Parse(ReadOnlySpan<byte> utf8)
    {
        using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        var root = document.RootElement;
        CanonicalJson.Validate(root);
        ContractReader.ExactObject(root, "user file preview request", [
            "protocol_version", "request_id", "challenge", "operation", "path", "expected_sha256", "finding_id", "approver_sid"]);
        ContractReader.RequireLiteral(root, "protocol_version", "sylanor-response-ipc-v1");
        ContractReader.RequireLiteral(root, "operation", Operation);
        return new(
            ContractReader.Guid(root, "request_id"),
            RequireChallenge(root),
            ContractReader.Path(root, "path"),
            ContractReader.Sha256(root, "expected_sha256"),
            ContractReader.Identifier(root, "finding_id"),
            ContractReader.Sid(root, "approver_sid"));
    }

    /// <summary>
    /// The shared challenge check for both user-file requests. It matches the inline checks in the
    /// other parsers, including the same error message.
    /// </summary>
    internal static string RequireChallenge(JsonElement root)
    {
        var challenge = ContractReader.Text(root, "challenge", 43, 43);
        if (!Base64Url.TryDecode(challenge, out var challengeBytes) || challengeBytes.Length != 32)
            throw new ContractException("challenge must be a 256-bit base64url value.");
        return challenge;
    }
}

public sealed record UserFileQuarantineRequest(
    Guid RequestId,
    string Challenge,
    string ConsentToken,
    string FindingId,
    string GestureNonce)
{
    /// <summary>
    /// Distinct from the preview operation, so a preview body can never be accepted as a quarantine
    /// request.
    /// </summary>
    public const string Operation = "quarantine_user_file";

    public static UserFileQuarantineRequest Parse(ReadOnlySpan<byte> utf8)
    {
        using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        var root = document.RootElement;
        CanonicalJson.Validate(root);
        ContractReader.ExactObject(root, "user file quarantine request", [
            "protocol_version", "request_id", "challenge", "operation", "consent_token", "finding_id", "gesture_nonce"]);
        ContractReader.RequireLiteral(root, "protocol_version", "sylanor-response-ipc-v1");
        ContractReader.RequireLiteral(root, "operation", Operation);
        return new(
            ContractReader.Guid(root, "request_id"),
            UserFilePreviewRequest.RequireChallenge(root),
            Require256BitValue(root, "consent_token"),
            ContractReader.Identifier(root, "finding_id"),
            Require256BitValue(root, "gesture_nonce"));
    }

    /// <summary>
    /// Names the failing property in the message, so a bad consent token and a bad gesture nonce
    /// give separate errors.
    /// </summary>
    internal static string Require256BitValue(JsonElement root, string property)
    {
        var value = ContractReader.Text(root, property, 43, 43);
        if (!Base64Url.TryDecode(value, out var decoded) || decoded.Length != 32)
            throw new ContractException(property + " must be a 256-bit base64url value.");
        return value;
    }
}
