/*
 * Parses a signed task-preview policy proof from JSON into an immutable record and keeps the
 * original element for signature checking. Parse first rejects any object whose member set differs
 * from the listed keys. It then reads and validates each field through ContractReader, stopping at
 * the first ContractException. The record keeps the typed values for authorization decisions,
 * while SignaturePayload rebuilds canonical bytes from the stored Root, so verification runs over
 * the document exactly as it was parsed.
 */
using System.Security.Principal;
using System.Text.Json;

namespace SylaNor.ResponseService;

/// <summary>
/// Signed policy proof that authorizes a task preview action for one
/// tenant, device and task definition.
/// </summary>
internal sealed record TaskPreviewPolicyProof(
    JsonElement Root,
    string TenantId,
    string DeviceId,
    string PolicyVersion,
    Guid ActionId,
    string TaskUri,
    string TaskXmlSha256,
    string ApproverSid,
    string PublisherClassification,
    string ActionClassification,
    string PrincipalClassification,
    string TenantDecision,
    bool Microsoft,
    bool SecurityProduct,
    bool SylaNor,
    bool Backup,
    bool RemoteManagement,
    bool Accessibility,
    bool BusinessCritical,
    DateTimeOffset IssuedAt,
    DateTimeOffset ExpiresAt,
    string KeyId,
    byte[] Signature)
{
    /// <summary>
    /// Recomputed from the cloned Root on each access rather than from the typed properties, so it
    /// reflects the JSON as received, including members such as nonce that have no property.
    /// </summary>
    public byte[] SignaturePayload => CanonicalJson.Serialize(Root, "signature");

    public static TaskPreviewPolicyProof Parse(JsonElement value)
    {
        ContractReader.ExactObject(
            value,
            "policy_proof",
            new[]
            {
                "schema_version",
                "tenant_id",
                "device_id",
                "policy_version",
                "action_id",
                "task_uri",
                "task_xml_sha256",
                "approver_sid",
                "publisher_classification",
                "action_classification",
                "principal_classification",
                "tenant_decision",
                "is_microsoft",
                "is_security_product",
                "is_sylanor",
                "is_backup",
                "is_remote_management",
                "is_accessibility",
                "is_business_critical",
                "issued_at",
                "expires_at",
                "nonce",
                "key_id",
                "algorithm",
                "signature"
            },
            null);
        ContractReader.RequireLiteral(value, "schema_version", "sylanor-task-preview-policy-proof-v1");
        var tenant = ContractReader.Identifier(value, "tenant_id");
        var device = ContractReader.Identifier(value, "device_id");
        var policyVersion = ContractReader.Identifier(value, "policy_version");
        var actionId = ContractReader.Guid(value, "action_id");
        var taskUri = ContractReader.Text(value, "task_uri", 2, 260);
        // A task URI that the scheduler source rejects is reported as a contract error instead of
        // a native-status error, so callers handle every malformed proof the same way.
        try { WindowsTaskSchedulerComSource.ValidateTaskUri(taskUri); }
        catch (NativeStatusUnavailableException) { throw new ContractException("policy_proof.task_uri is outside the beta preview namespace."); }
        var taskHash = ContractReader.Sha256(value, "task_xml_sha256");
        // Round-tripping through SecurityIdentifier stores the approver in its canonical string
        // form, so later comparisons see one spelling per SID.
        var approver = new SecurityIdentifier(ContractReader.Sid(value, "approver_sid")).Value;
        var publisher = ContractReader.Identifier(value, "publisher_classification");
        var action = ContractReader.Identifier(value, "action_classification");
        var principal = ContractReader.Identifier(value, "principal_classification");
        var tenantDecision = ContractReader.Identifier(value, "tenant_decision");
        var microsoft = ContractReader.Boolean(value, "is_microsoft");
        var security = ContractReader.Boolean(value, "is_security_product");
        var sylanor = ContractReader.Boolean(value, "is_sylanor");
        var backup = ContractReader.Boolean(value, "is_backup");
        var rmm = ContractReader.Boolean(value, "is_remote_management");
        var accessibility = ContractReader.Boolean(value, "is_accessibility");
        var critical = ContractReader.Boolean(value, "is_business_critical");
        var issued = ContractReader.Timestamp(value, "issued_at");
        var expires = ContractReader.Timestamp(value, "expires_at");
        // The nonce must be present and well formed, but its value is not kept on the record.
        _ = ContractReader.Nonce(value, "nonce");
        var keyId = ContractReader.Identifier(value, "key_id");
        ContractReader.RequireLiteral(value, "algorithm", "ES256");
        // ES256 in IEEE-P1363 form is r and s at 32 bytes each. The 512 bits, at 6 bits per
        // unpadded base64url character rounded up, need 86 characters, so any other length fails
        // here before decoding.
        var signature = ContractReader.Text(value, "signature", 86, 86);
        if (!Base64Url.TryDecode(signature, out var decoded) || decoded.Length != 64)
        {
            throw new ContractException("Task policy signatures must use 64-byte IEEE-P1363 base64url encoding.");
        }
        // Clone detaches the element from its JsonDocument, so Root and SignaturePayload stay
        // usable after the caller disposes the document.
        return new TaskPreviewPolicyProof(value.Clone(), tenant, device, policyVersion, actionId, taskUri, taskHash,
            approver, publisher, action, principal, tenantDecision, microsoft, security, sylanor, backup, rmm,
            accessibility, critical, issued, expires, keyId, decoded);
    }
}
