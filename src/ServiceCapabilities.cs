namespace SylaNor.ResponseService;
/// <summary>Read-only service status and capability receipts for discovery before action execution.</summary>
public static class ServiceCapabilities
{
    /// <summary>Creates a stable machine-readable contract that deliberately denies removed/destructive actions.</summary>
    public static object Create(ServiceOptions? options = null, IBootIdentityProvider? bootIdentity = null, ServiceIdentity? serviceIdentity = null) => new
    {
        protocol_version = "sylanor-response-capabilities-v1",
        delivery_stage = "closed_beta", authorization_model = "signed_envelope_or_explicit_local_user_consent", fail_closed = true,
        operations = new[] { "get_capabilities", "get_service_status", "get_action_status", "preview_startup_file", "execute_action", "restore_startup_file", "preview_user_file_quarantine", "quarantine_user_file", "restore_user_file" }.Concat(options?.EnableIdentityRotation == true ? new[] { "rotate_service_identity", "acknowledge_service_identity" } : Array.Empty<string>()).ToArray(),
        operation_contracts = options == null ? null : new { options.DeviceId, options.TenantId, boot_id = bootIdentity?.CurrentBootId, options.PolicyVersion },
        service_identity = serviceIdentity == null ? null : new { signing_algorithm = "ES256", serviceIdentity.KeyId, public_key_spki_base64url = serviceIdentity.PublicKeySpkiBase64Url, serviceIdentity.Generation, serviceIdentity.RestartRequired, preview_binding = true },
        actions = Catalog.Actions.Values.OrderBy(item => item.Code, StringComparer.Ordinal).Select(item => new { item.Code, risk_class = item.RiskClass.ToString(), item.MutatesEndpoint, fallback = item.Code == "USER_FILE_QUARANTINE" ? "explicit_user_confirmed_exact_file_quarantine" : item.MutatesEndpoint ? "exact_startup_containment" : "preview_only" }).ToArray(),
        ipc = new { protocol_version = "sylanor-response-ipc-v1", signed_requests = true, signed_responses = true, requires_named_pipe = true, response_signing_algorithm = "ES256", challenge_bound = true, caller_sid_bound = true, boot_bound = true, canonical_json = true }
    };
}
