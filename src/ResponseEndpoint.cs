/*
 * Serves one pipe connection from start to end. It rejects non-local clients, reads the caller's
 * SID by impersonation, sends a hello carrying a fresh random challenge, then reads one request
 * frame and routes it by its "operation" field. Query and user-file operations verify the echoed
 * challenge and caller SID before running. Rotation operations pass both to the rotation manager.
 * Anything else becomes a signed action handled by the verifier and the broker. Every reply,
 * denials included, goes through WriteAuthenticatedAsync, which binds it to the challenge, the
 * caller SID and the current boot id.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Runtime.CompilerServices;
namespace SylaNor.ResponseService;
/// <summary>Per-connection orchestration: capture SID, challenge client, verify, replay-check, then execute.</summary>
public sealed class ResponseEndpoint
{
    /// <summary>
    /// The snake-case policy renames PascalCase members such as DeviceId, TenantId and KeyId in the
    /// capability payload to device_id, tenant_id and key_id; names that are already snake_case
    /// pass through unchanged.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, WriteIndented = false };
    private readonly SignedRequestVerifier _verifier; private readonly ResponseBroker _broker; private readonly StartupContainmentAdapter _startupAdapter; private readonly ServiceOptions _options; private readonly DurableLedger _ledger; private readonly ServiceIdentity _serviceIdentity; private readonly IBootIdentityProvider _bootIdentity; private readonly TimeSpan _connectionTimeout; private readonly ServiceIdentityRotationManager? _identityRotationManager; private readonly LocalUserQuarantineCoordinator? _localUserQuarantine;
    /// <summary>
    /// When no timeout is passed, the connection timeout is 30 seconds. The rotation manager and
    /// the user quarantine coordinator are optional, and their operations are refused when either
    /// is absent.
    /// </summary>
    public ResponseEndpoint(SignedRequestVerifier verifier, ResponseBroker broker, StartupContainmentAdapter startupAdapter, ServiceOptions options, DurableLedger ledger, ServiceIdentity serviceIdentity, IBootIdentityProvider bootIdentity, TimeSpan? connectionTimeout = null, ServiceIdentityRotationManager? identityRotationManager = null, LocalUserQuarantineCoordinator? localUserQuarantine = null) { _verifier = verifier; _broker = broker; _startupAdapter = startupAdapter; _options = options; _ledger = ledger; _serviceIdentity = serviceIdentity; _bootIdentity = bootIdentity; _identityRotationManager = identityRotationManager; _localUserQuarantine = localUserQuarantine; _connectionTimeout = connectionTimeout ?? TimeSpan.FromSeconds(30); }
    /// <summary>Completes one connection; denials produce a denial receipt and never execute the action.</summary>
    public async Task HandleAsync(NamedPipeServerStream pipe, CancellationToken serviceCancellation)
    {
        // Linking to the service token means that either service shutdown or the per-connection
        // timeout cancels every read, write and handler call below.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(serviceCancellation);
        timeout.CancelAfter(_connectionTimeout);
        var cancellationToken = timeout.Token;
        // This check and the SID read happen before the try block. A remote or SID-less client
        // therefore gets no hello and no denial receipt; the exception leaves HandleAsync.
        if (!NativeMethods.IsLocalPipeClient(pipe.SafePipeHandle)) throw new AuthorizationException("Remote named-pipe clients are not allowed.");
        string callerSid = ReadClientSid(pipe);
        // The 32 random bytes form a per-connection challenge. Request handlers compare the
        // client's echoed challenge against this value.
        string challenge = Base64Url.Encode(RandomNumberGenerator.GetBytes(32));
        // The hello carries no request id because no request has been read yet.
        await WriteAuthenticatedAsync(pipe, "server_hello", new { protocol_version = "sylanor-response-ipc-v1", accepted = true }, challenge, callerSid, null, cancellationToken).ConfigureAwait(false);
        try
        {
            // Only one request frame is read, and each branch ends after a single receipt, so a
            // connection carries exactly one operation.
            byte[] frame = await IpcProtocol.ReadFrameAsync(pipe, cancellationToken).ConfigureAwait(false);
            using var operationDocument = JsonDocument.Parse(frame);
            // A missing or non-string operation yields null. Null matches none of the named
            // branches and falls through to signed-action parsing.
            string? operation = operationDocument.RootElement.TryGetProperty("operation", out var operationProperty) && operationProperty.ValueKind == JsonValueKind.String ? operationProperty.GetString() : null;
            // A predecessor draining an identity rotation may only emit its final status proof.
            if (_serviceIdentity.RestartRequired && operation != "get_service_status") throw new IdentityRotationException("The service is draining for an identity restart and cannot accept more work.");
            if (operation == "get_capabilities")
            {
                var request = CapabilityRequest.Parse(frame);
                // Capability data is written only after the echoed challenge and the caller SID
                // have been checked.
                _verifier.VerifyCallerAndChallenge(request.Challenge, challenge, callerSid);
                await WriteAuthenticatedAsync(pipe, "capability_receipt", new { accepted = true, requested_request_id = request.RequestId, capabilities = ServiceCapabilities.Create(_options, _bootIdentity, _serviceIdentity) }, challenge, callerSid, request.RequestId, cancellationToken).ConfigureAwait(false); return;
            }
            if (operation == "get_service_status")
            {
                var request = StatusRequest.Parse(frame);
                _verifier.VerifyCallerAndChallenge(request.Challenge, challenge, callerSid);
                // ready is the inverse of restart_required, so a draining predecessor reports not
                // ready together with its ledger sequence, head MAC and key generation.
                await WriteAuthenticatedAsync(pipe, "status_receipt", new { accepted = true, requested_request_id = request.RequestId, status = new { schema_version = "sylanor-response-status-v1", ready = !_serviceIdentity.RestartRequired, boot_id = _bootIdentity.CurrentBootId, last_sequence = _ledger.Sequence, ledger_head_mac = _ledger.HeadMac, service_key_id = _serviceIdentity.KeyId, service_key_generation = _serviceIdentity.Generation, restart_required = _serviceIdentity.RestartRequired } }, challenge, callerSid, request.RequestId, cancellationToken).ConfigureAwait(false); return;
            }
            if (operation == "get_action_status")
            {
                var request = ActionStatusRequest.Parse(frame);
                _verifier.VerifyCallerAndChallenge(request.Challenge, challenge, callerSid);
                // The status lookup uses both the action id and the action digest taken from the
                // request.
                var status = _ledger.GetActionStatus(request.ActionId, request.ActionDigest);
                await WriteAuthenticatedAsync(pipe, "action_status_receipt", new { accepted = true, requested_request_id = request.RequestId, action_status = status }, challenge, callerSid, request.RequestId, cancellationToken).ConfigureAwait(false); return;
            }
            if (operation == "preview_startup_file")
            {
                var previewRequest = StartupPreviewRequest.Parse(frame);
                _verifier.VerifyCallerAndChallenge(previewRequest.Challenge, challenge, callerSid);
                // The preview is rejected unless it binds the connected token's SID.
                if (!string.Equals(previewRequest.ApproverSid, callerSid, StringComparison.OrdinalIgnoreCase)) throw new AuthorizationException("A local Startup preview must bind the connected user's SID.");
                // The approver SID passed on here is the one just matched against the connected
                // caller.
                var preview = await _startupAdapter.PreviewAsync(previewRequest.Path, previewRequest.ApproverSid, cancellationToken).ConfigureAwait(false);
                await WriteAuthenticatedAsync(pipe, "startup_preview_receipt", new { accepted = true, requested_request_id = previewRequest.RequestId, preview }, challenge, callerSid, previewRequest.RequestId, cancellationToken).ConfigureAwait(false); return;
            }
            if (operation == "preview_user_file_quarantine")
            {
                var previewRequest = UserFilePreviewRequest.Parse(frame);
                _verifier.VerifyCallerAndChallenge(previewRequest.Challenge, challenge, callerSid);
                // The connected token SID must match the approver SID; the preview does not mutate.
                if (_localUserQuarantine == null || !string.Equals(previewRequest.ApproverSid, callerSid, StringComparison.OrdinalIgnoreCase)) throw new AuthorizationException("Local user quarantine is unavailable for this caller.");
                var preview = await _localUserQuarantine.PreviewAsync(previewRequest.Path, previewRequest.ExpectedSha256, previewRequest.FindingId, callerSid, cancellationToken).ConfigureAwait(false);
                await WriteAuthenticatedAsync(pipe, "user_file_quarantine_preview_receipt", new { accepted = true, requested_request_id = previewRequest.RequestId, preview }, challenge, callerSid, previewRequest.RequestId, cancellationToken).ConfigureAwait(false); return;
            }
            if (operation == "quarantine_user_file")
            {
                // This is a fixed user-initiated operation; no broader remediation/policy request can reach it.
                var quarantineRequest = UserFileQuarantineRequest.Parse(frame);
                _verifier.VerifyCallerAndChallenge(quarantineRequest.Challenge, challenge, callerSid);
                if (_localUserQuarantine == null) throw new AuthorizationException("Local user quarantine is unavailable.");
                // The connected caller's SID, not any identity supplied by the client, is passed
                // along with the consent token and the gesture nonce.
                var result = await _localUserQuarantine.QuarantineAsync(quarantineRequest.ConsentToken, quarantineRequest.FindingId, quarantineRequest.GestureNonce, callerSid, cancellationToken).ConfigureAwait(false);
                await WriteAuthenticatedAsync(pipe, "user_file_quarantine_receipt", new { accepted = true, requested_request_id = quarantineRequest.RequestId, quarantine = result }, challenge, callerSid, quarantineRequest.RequestId, cancellationToken).ConfigureAwait(false); return;
            }
            if (operation == "restore_user_file")
            {
                // Restore is keyed by the action id; it never accepts a path target from the client.
                var restoreRequest = UserFileRestoreRequest.Parse(frame);
                _verifier.VerifyCallerAndChallenge(restoreRequest.Challenge, challenge, callerSid);
                if (_localUserQuarantine == null) throw new AuthorizationException("Local user restore is unavailable.");
                // Restore is keyed by the action id and the gesture nonce, together with the
                // connected caller's SID.
                var result = await _localUserQuarantine.RestoreAsync(restoreRequest.ActionId, restoreRequest.GestureNonce, callerSid, cancellationToken).ConfigureAwait(false);
                await WriteAuthenticatedAsync(pipe, "user_file_restore_receipt", new { accepted = true, requested_request_id = restoreRequest.RequestId, restore = result }, challenge, callerSid, restoreRequest.RequestId, cancellationToken).ConfigureAwait(false); return;
            }
            if (operation == "rotate_service_identity")
            {
                // This branch does not call VerifyCallerAndChallenge; the challenge and caller SID
                // go to the rotation manager's Rotate call instead.
                if (!_options.EnableIdentityRotation || _identityRotationManager == null) throw new IdentityRotationException("Identity rotation is not configured.");
                var rotationRequest = ServiceIdentityRotationRequest.Parse(frame);
                var rotation = _identityRotationManager.Rotate(rotationRequest, challenge, callerSid);
                // The finally block requests a restart whenever rotation left RestartRequired set,
                // even if writing the receipt throws or is cancelled.
                try { await WriteAuthenticatedAsync(pipe, "identity_rotation_receipt", new { accepted = true, requested_request_id = rotationRequest.RequestId, rotation }, challenge, callerSid, rotationRequest.RequestId, cancellationToken).ConfigureAwait(false); }
                finally { if (_serviceIdentity.RestartRequired) _identityRotationManager.RequestRestart(); }
                return;
            }
            if (operation == "acknowledge_service_identity")
            {
                if (!_options.EnableIdentityRotation || _identityRotationManager == null) throw new IdentityRotationException("Identity rotation is not configured.");
                var acknowledgementRequest = ServiceIdentityRotationAcknowledgementRequest.Parse(frame);
                // Acknowledge receives the challenge and caller SID in the same way that Rotate
                // does.
                var acknowledgement = _identityRotationManager.Acknowledge(acknowledgementRequest, challenge, callerSid);
                await WriteAuthenticatedAsync(pipe, "identity_rotation_acknowledgement_receipt", new { accepted = true, requested_request_id = acknowledgementRequest.RequestId, acknowledgement }, challenge, callerSid, acknowledgementRequest.RequestId, cancellationToken).ConfigureAwait(false);
                return;
            }
            // Any operation not matched above, including execute_action and restore_startup_file
            // from the capability list, is parsed as a signed action request.
            var actionRequest = SignedActionRequest.Parse(frame);
            // Verify checks the whole signed request against the challenge and caller SID, and it
            // must succeed before the broker runs anything.
            _verifier.Verify(actionRequest, challenge, callerSid);
            var receipt = await _broker.ExecuteAsync(actionRequest, cancellationToken).ConfigureAwait(false);
            // Unlike the denial receipt, the action receipt carries the request id of the action.
            await WriteAuthenticatedAsync(pipe, "action_receipt", new { accepted = true, receipt }, challenge, callerSid, actionRequest.RequestId, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception error) when (error is ContractException or JsonException or AuthorizationException or IdempotencyException or ReplayException or ContainmentException or IdentityRotationException)
        {
            // The caller receives only stable codes, never replay caches, boot integrity material or adapter detail.
            string code = error switch { ContractException or JsonException => "invalid_contract", AuthorizationException => "authorization_denied", IdempotencyException => "idempotency_conflict", ReplayException => "replay_denied", ContainmentException containment => containment.Code, IdentityRotationException => "identity_rotation_denied", _ => "request_denied" };
            // The denial is still bound to the challenge and the caller SID, but it has no request
            // id and uses the same message for every code; a ReplayException, for example, yields
            // replay_denied. Exception types outside the filter propagate without any reply.
            await WriteAuthenticatedAsync(pipe, "denial_receipt", new { accepted = false, error = new { code, message = "The Response Service rejected this request." } }, challenge, callerSid, null, cancellationToken).ConfigureAwait(false);
        }
        finally { CryptographicOperations.ZeroMemory(System.Text.Encoding.ASCII.GetBytes(challenge)); }
    }
    /// <summary>
    /// Wraps the payload in an authenticated envelope from the service identity, adding the current
    /// boot id, then serializes it with JsonOptions and writes it as one IPC frame.
    /// </summary>
    private async Task WriteAuthenticatedAsync(Stream pipe, string kind, object payload, string challenge, string callerSid, Guid? requestId, CancellationToken cancellationToken)
    {
        var envelope = _serviceIdentity.CreateAuthenticatedFrame(kind, payload, challenge, callerSid, _bootIdentity.CurrentBootId, requestId);
        await IpcProtocol.WriteFrameAsync(pipe, JsonSerializer.SerializeToUtf8Bytes(envelope, JsonOptions), cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Impersonates the pipe client only for the duration of the lambda, opens the current token
    /// with query access and copies out the user SID string. An identity without a user SID becomes
    /// an AuthorizationException.
    /// </summary>
    internal static string ReadClientSid(NamedPipeServerStream pipe)
    {
        string? sid = null;
        // The worker closes an impersonation token after the SID is copied; no process identity remains adopted.
        pipe.RunAsClient(new PipeStreamImpersonationWorker(() => { using var identity = WindowsIdentity.GetCurrent(TokenAccessLevels.Query); sid = identity.User?.Value; }));
        return sid ?? throw new AuthorizationException("The connected Windows identity has no SID.");
    }
}
