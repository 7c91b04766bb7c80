/*
 * Decides whether a scheduled-task preview action carries a valid signed policy proof, and records
 * which checks passed and why it failed. The constructor checks the configured tenant, device and
 * policy version, then imports the task-policy public keys, rejecting any key that is also a
 * request signing key. Evaluate parses the proof from the action's arguments. It then matches the
 * proof against the action, the task snapshot, the approver and the clock, and only after those
 * bindings hold does it verify the ECDSA signature. ValidateShape and ValidateConfiguration run
 * the same parsing and constructor checks without keeping an instance.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace SylaNor.ResponseService;

/// <summary>
/// One flag per check plus a reason code, so callers can see every failed check while the reason
/// names only the first failure in Evaluate's order.
/// </summary>
internal sealed record TaskPreviewPolicyDecision(
    bool ProofPresent,
    bool SignatureValid,
    bool BindingsMatch,
    bool StandardUser,
    bool PublisherAllowed,
    bool ActionAllowed,
    bool TenantAllowed,
    bool ProtectedClassClear,
    string Reason)
{
    /// <summary>
    /// Used when the arguments have no proof at all, the only case where ProofPresent is false.
    /// </summary>
    public static TaskPreviewPolicyDecision Missing { get; } =
        new(false, false, false, false, false, false, false, false, "policy_proof_missing");
    /// <summary>
    /// All eight flags must hold; any single false check denies the action.
    /// </summary>
    public bool Proven => ProofPresent && SignatureValid && BindingsMatch && StandardUser &&
                          PublisherAllowed && ActionAllowed && TenantAllowed && ProtectedClassClear;
}

internal sealed class SignedTaskPreviewPolicyVerifier : ITaskPreviewPolicyVerifier
{
    /// <summary>
    /// A proof issued at 12:00 may expire at 12:05 at the latest; an expiry of 12:05:01 fails the
    /// freshness binding.
    /// </summary>
    internal static readonly TimeSpan MaximumProofLifetime = TimeSpan.FromMinutes(5);
    internal const string SchemaVersion = "sylanor-task-preview-policy-proof-v1";
    internal const string KeyPurpose = "task_policy";
    internal const string AllowedPublisherClass = "verified_non_microsoft";
    internal const string AllowedActionClass = "ordinary_user_startup";
    internal const string AllowedPrincipalClass = "standard_user";
    internal const string AllowedTenantDecision = "allow";
    /// <summary>
    /// The pattern is not anchored, so RequireIdentifier also checks that the match covers the
    /// whole value, giving 1 to 128 characters.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex Identifier =
        new("[A-Za-z0-9][A-Za-z0-9_.:@/-]{0,127}", System.Text.RegularExpressions.RegexOptions.CultureInvariant);
    private readonly System.Collections.Generic.IReadOnlyDictionary<string, PolicyKey> _keys;
    private readonly string _tenantId;
    private readonly string _deviceId;
    private readonly string _policyVersion;
    private readonly TimeProvider _timeProvider;

    public SignedTaskPreviewPolicyVerifier(
        System.Collections.Generic.IEnumerable<TaskPolicySigningKeyOptions> keys,
        System.Collections.Generic.IEnumerable<SigningKeyOptions> requestSigningKeys,
        string tenantId,
        string deviceId,
        string policyVersion,
        TimeProvider? timeProvider = null)
    {
        // The tenant is checked first because ValidateAndImport needs it to check each key's
        // subject.
        _tenantId = RequireIdentifier(tenantId, nameof(tenantId));
        _deviceId = RequireIdentifier(deviceId, nameof(deviceId));
        _policyVersion = RequireIdentifier(policyVersion, nameof(policyVersion));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _keys = ValidateAndImport(keys, requestSigningKeys, _tenantId);
    }

    public TaskPreviewPolicyDecision Evaluate(
        ActionEnvelope action,
        ScheduledTaskSnapshot snapshot,
        string approverSid)
    {
        // An absent proof is reported as Missing, unlike a malformed proof, which still sets
        // ProofPresent.
        if (!action.Arguments.TryGetProperty("policy_proof", out var proofElement))
        {
            return TaskPreviewPolicyDecision.Missing;
        }

        try
        {
            // Parse throws on a malformed proof, and the catch below turns that into
            // policy_proof_invalid.
            var proof = TaskPreviewPolicyProof.Parse(proofElement);
            var standardUser = proof.PrincipalClassification == AllowedPrincipalClass;
            // A Microsoft flag fails both this check and the protected-class check, so the reason
            // is policy_publisher_denied, which is tested first.
            var publisherAllowed = proof.PublisherClassification == AllowedPublisherClass && !proof.Microsoft;
            var actionAllowed = proof.ActionClassification == AllowedActionClass;
            var tenantAllowed = proof.TenantDecision == AllowedTenantDecision;
            var protectedClear = !proof.Microsoft && !proof.SecurityProduct && !proof.SylaNor &&
                                 !proof.Backup && !proof.RemoteManagement && !proof.Accessibility && !proof.BusinessCritical;
            var now = _timeProvider.GetUtcNow();
            // Proof times must equal the action's exactly. Issuance may be up to 30 seconds ahead
            // of this clock, and expiry must still lie in the future.
            var freshnessBindings = proof.IssuedAt == action.IssuedAt &&
                                    proof.ExpiresAt == action.ExpiresAt &&
                                    proof.ExpiresAt > proof.IssuedAt &&
                                    (proof.ExpiresAt - proof.IssuedAt) <= MaximumProofLifetime &&
                                    proof.IssuedAt <= now + TimeSpan.FromSeconds(30) &&
                                    proof.ExpiresAt > now;
            // Every field except the approver SID is compared ordinally. The SID is compared
            // case-insensitively.
            var bindingsMatch = action.TenantId == _tenantId &&
                                action.DeviceId == _deviceId &&
                                action.PolicyVersion == _policyVersion &&
                                proof.TenantId == _tenantId &&
                                proof.DeviceId == _deviceId &&
                                proof.PolicyVersion == _policyVersion &&
                                proof.ActionId == action.ActionId &&
                                proof.TaskUri == action.Arguments.GetProperty("task_uri").GetString() &&
                                proof.TaskXmlSha256 == snapshot.XmlSha256 &&
                                string.Equals(proof.ApproverSid, approverSid, StringComparison.OrdinalIgnoreCase)
                                && freshnessBindings;
            // The signature is checked only after the bindings match, so a binding mismatch also
            // reports SignatureValid as false.
            var signatureValid = bindingsMatch && VerifySignature(proof);
            // The first failing check in this order becomes the reason, so binding and signature
            // failures come before the classification denials.
            var reason = !bindingsMatch ? "policy_binding_mismatch" :
                !signatureValid ? "policy_signature_invalid" :
                !standardUser ? "policy_principal_denied" :
                !publisherAllowed ? "policy_publisher_denied" :
                !actionAllowed ? "policy_action_denied" :
                !tenantAllowed ? "tenant_policy_denied" :
                !protectedClear ? "protected_task_class" : "policy_proven";
            return new TaskPreviewPolicyDecision(
                true, signatureValid, bindingsMatch,
                standardUser, publisherAllowed, actionAllowed, tenantAllowed,
                protectedClear,
                reason);
        }
        catch (Exception exception) when (
            exception is ContractException or CryptographicException or ArgumentException ||
            exception is InvalidOperationException or JsonException)
        {
            // The proof was present but unusable, so every later check is reported as failed.
            return new TaskPreviewPolicyDecision(true, false, false, false, false, false, false, false,
                "policy_proof_invalid");
        }
    }

    /// <summary>
    /// Throws whatever Parse throws. It returns nothing, because success means only that the shape
    /// is acceptable.
    /// </summary>
    internal static void ValidateShape(JsonElement value)
    {
        TaskPreviewPolicyProof.Parse(value);
    }

    internal static void ValidateConfiguration(
        System.Collections.Generic.IEnumerable<TaskPolicySigningKeyOptions> keys,
        System.Collections.Generic.IEnumerable<SigningKeyOptions> requestSigningKeys,
        string tenantId,
        string deviceId,
        string policyVersion)
    {
        // The instance is discarded; building it runs the identifier, key count, purpose, curve
        // and independence checks, which throw on bad configuration.
        _ = new SignedTaskPreviewPolicyVerifier(keys, requestSigningKeys, tenantId, deviceId, policyVersion, TimeProvider.System);
    }

    private bool VerifySignature(TaskPreviewPolicyProof proof)
    {
        // Only a key that is active and bound to this tenant can verify, so retained inactive keys
        // reject proofs that name them.
        if (!_keys.TryGetValue(proof.KeyId, out var key) ||
            !key.Active || key.Subject != _tenantId)
        {
            return false;
        }

        using var ecdsa = ECDsa.Create();
        // Checking consumed against the stored length rejects key data with trailing bytes.
        ecdsa.ImportSubjectPublicKeyInfo(key.SubjectPublicKeyInfo, out var consumed);
        // P1363 format expects r and s concatenated at fixed width, 64 bytes for P-256, rather
        // than a DER sequence.
        return consumed == key.SubjectPublicKeyInfo.Length &&
               ecdsa.VerifyData(
                   proof.SignaturePayload,
                   proof.Signature,
                   HashAlgorithmName.SHA256,
                   DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    private static System.Collections.Generic.IReadOnlyDictionary<string, PolicyKey> ValidateAndImport(
        System.Collections.Generic.IEnumerable<TaskPolicySigningKeyOptions> values,
        System.Collections.Generic.IEnumerable<SigningKeyOptions> requestSigningKeys,
        string tenantId)
    {
        ArgumentNullException.ThrowIfNull(values);
        ArgumentNullException.ThrowIfNull(requestSigningKeys);
        // The keys are copied once so the count checks and the loop see the same items.
        var materialized = values.ToArray();
        // Zero active keys passes here, but then VerifySignature fails for every proof.
        if (materialized.Length > 8 ||
            materialized.Count(static item => item.Active) > 1)
        {
            throw new InvalidOperationException(
                "Task policy enrollment accepts at most eight retained keys and one active key.");
        }

        // Request signing keys go through the same P-256 import, so an invalid request key also
        // fails construction.
        var requestFingerprints = requestSigningKeys
            .Select(item => ImportPublicKey(item.PublicKeyPem).Fingerprint)
            .ToHashSet(StringComparer.Ordinal);
        var result = new System.Collections.Generic.Dictionary<string, PolicyKey>(StringComparer.Ordinal);
        var fingerprints = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        foreach (var item in materialized)
        {
            var keyId = RequireIdentifier(item.KeyId, nameof(item.KeyId));
            if (item.Purpose != KeyPurpose || item.Subject != tenantId)
            {
                throw new InvalidOperationException(
                    "Task policy keys must be purpose- and tenant-bound.");
            }
            var imported = ImportPublicKey(item.PublicKeyPem);
            // Each check throws: repeated key material, material shared with a request signing
            // key, or a repeated key id.
            if (!fingerprints.Add(imported.Fingerprint) ||
                requestFingerprints.Contains(imported.Fingerprint) ||
                !result.TryAdd(keyId, new PolicyKey(
                    keyId,
                    item.Subject,
                    item.Active,
                    imported.SubjectPublicKeyInfo)))
            {
                throw new InvalidOperationException(
                    "Task policy keys must be unique and independent of request authorities.");
            }
        }

        return result;
    }

    private static ImportedKey ImportPublicKey(string pem)
    {
        // PEM text naming a private key is rejected before it is parsed.
        if (string.IsNullOrWhiteSpace(pem) || pem.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("A public P-256 task policy key is required.");
        }

        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportFromPem(pem);
            // Exporting without private parameters is enough to read the curve for the P-256
            // check.
            var parameters = ecdsa.ExportParameters(false);
            if (!string.Equals(
                    parameters.Curve.Oid.Value,
                    ECCurve.NamedCurves.nistP256.Oid.Value,
                    StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Only P-256 task policy keys are accepted.");
            }

            var subjectPublicKeyInfo = ecdsa.ExportSubjectPublicKeyInfo();
            // The fingerprint is the lowercase hex SHA-256 of the DER SubjectPublicKeyInfo, so the
            // same key gives the same fingerprint whatever PEM text it came in.
            return new ImportedKey(subjectPublicKeyInfo, Hex.Lower(SHA256.HashData(subjectPublicKeyInfo)));
        }
        catch (CryptographicException exception)
        {
            // Parse errors are rethrown as InvalidOperationException, like the other configuration
            // failures in this class.
            throw new InvalidOperationException("The task policy public key is invalid.", exception);
        }
    }

    private static string RequireIdentifier(string value, string field)
    {
        // The length check rejects over-long values before the regex runs. A match covering the
        // whole value can only start at the first character.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 128 ||
            !Identifier.IsMatch(value) || Identifier.Match(value).Length != value.Length)
        {
            throw new InvalidOperationException(field + " must be a canonical identifier.");
        }
        return value;
    }

    private sealed record ImportedKey(byte[] SubjectPublicKeyInfo, string Fingerprint);
    private sealed record PolicyKey(string KeyId, string Subject, bool Active, byte[] SubjectPublicKeyInfo);
}
