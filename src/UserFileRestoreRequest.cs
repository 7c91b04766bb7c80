/*
 * Parses a restore request from UTF-8 JSON into a request id, a challenge, an action id and a
 * gesture nonce. The JSON must be canonical, contain exactly the six listed properties, and carry
 * the fixed protocol version and operation literals. The challenge check and the nonce check reuse
 * helpers from the preview and quarantine request types.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
namespace SylaNor.ResponseService;
/// <summary>Challenge-bound user restore request.</summary>
public sealed record UserFileRestoreRequest(Guid RequestId, string Challenge, Guid ActionId, string GestureNonce)
{
    /// <summary>Exact protocol operation name.</summary>
    public const string Operation = "restore_user_file";

    /// <summary>Parses the challenge-bound restore request.</summary>
    public static UserFileRestoreRequest Parse(ReadOnlySpan<byte> utf8)
    {
        // Trailing commas and comments are rejected, and nesting deeper than 8 levels fails the
        // parse.
        using var document = JsonDocument.Parse(utf8.ToArray(), new JsonDocumentOptions { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 8 });
        var root = document.RootElement;
        CanonicalJson.Validate(root);
        ContractReader.ExactObject(root, "user file restore request", ["protocol_version","request_id","challenge","operation","action_id","gesture_nonce"]);
        ContractReader.RequireLiteral(root, "protocol_version", "sylanor-response-ipc-v1");
        ContractReader.RequireLiteral(root, "operation", Operation);
        return new UserFileRestoreRequest(ContractReader.Guid(root, "request_id"), UserFilePreviewRequest.RequireChallenge(root), ContractReader.Guid(root, "action_id"), UserFileQuarantineRequest.Require256BitValue(root, "gesture_nonce"));
    }
}
