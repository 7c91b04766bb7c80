/*
 * Gates staging and acknowledgement of a service identity rotation, then hands the accepted
 * request to ServiceIdentity. Both entry points run the same sequence: feature flag, signature
 * verification, binding to the active tenant, device, key and generation, then a freshness window.
 * If staging fails and the identity reports that a restart is needed, the host is asked to stop
 * before the error propagates.
 */
namespace SylaNor.ResponseService;

using Microsoft.Extensions.Hosting;

public sealed class ServiceIdentityRotationManager(
    ServiceOptions options,
    SignedRequestVerifier verifier,
    ServiceIdentity serviceIdentity,
    TimeProvider? timeProvider = null,
    IHostApplicationLifetime? applicationLifetime = null)
{
    /// <summary>
    /// Caps how far ExpiresAt may sit after IssuedAt. A span of exactly 5 minutes passes, while 5
    /// minutes 1 second fails.
    /// </summary>
    private static readonly TimeSpan MaximumAuthorizationLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Tolerance applies only to an IssuedAt in the future. With now = T, IssuedAt = T + 2 min
    /// passes and T + 2 min 1 s fails.
    /// </summary>
    private static readonly TimeSpan ClockSkew = TimeSpan.FromMinutes(2);
    private readonly TimeProvider _timeProvider = timeProvider ?? TimeProvider.System;
    private ServiceOptions options = options;
    private SignedRequestVerifier verifier = verifier;
    private ServiceIdentity serviceIdentity = serviceIdentity;
    private IHostApplicationLifetime? applicationLifetime = applicationLifetime;

    public ServiceIdentityRotationReceipt Rotate(
        ServiceIdentityRotationRequest request,
        string expectedChallenge,
        string callerSid,
        bool sandbox = false)
    {
        if (!options.EnableIdentityRotation)
        {
            throw new IdentityRotationException("Identity rotation is disabled for this enrollment.");
        }

        // Runs before the binding checks and must throw to reject a request, because nothing after
        // it inspects a result.
        verifier.VerifyIdentityRotation(request, expectedChallenge, callerSid, options.DeviceId);
        var now = _timeProvider.GetUtcNow();
        // Ordinal comparison requires exact matches. Once the generation advances, a request
        // naming the previous generation or key no longer binds.
        if (!string.Equals(request.TenantId, options.TenantId, StringComparison.Ordinal) ||
            !string.Equals(request.DeviceId, options.DeviceId, StringComparison.Ordinal) ||
            !string.Equals(request.CurrentKeyId, serviceIdentity.KeyId, StringComparison.Ordinal) ||
            request.CurrentGeneration != serviceIdentity.Generation)
        {
            throw new AuthorizationException("The identity rotation is not bound to the active enrollment.");
        }
        // ExpiresAt must be strictly after now. An expiry equal to the current instant is stale.
        if (request.IssuedAt > now + ClockSkew || request.ExpiresAt <= now ||
            request.ExpiresAt - request.IssuedAt > MaximumAuthorizationLifetime)
        {
            throw new AuthorizationException("The identity rotation authorization is not fresh.");
        }

        try
        {
            return serviceIdentity.StageRotation(request, options.IdentityPinPath, options.AllowedClientSids, sandbox);
        }
        catch
        {
            // Shutdown is requested only when staging left the identity needing a restart. With no
            // lifetime supplied, nothing stops. The bare throw keeps the original exception and
            // stack.
            if (serviceIdentity.RestartRequired)
            {
                applicationLifetime?.StopApplication();
            }
            throw;
        }
    }

    public ServiceIdentityRotationAcknowledgementReceipt Acknowledge(
        ServiceIdentityRotationAcknowledgementRequest request,
        string expectedChallenge,
        string callerSid,
        bool sandbox = false)
    {
        if (!options.EnableIdentityRotation)
        {
            throw new IdentityRotationException("Identity rotation is disabled for this enrollment.");
        }

        verifier.VerifyIdentityRotationAcknowledgement(request, expectedChallenge, callerSid, options.DeviceId);
        var now = _timeProvider.GetUtcNow();
        if (!string.Equals(request.TenantId, options.TenantId, StringComparison.Ordinal) ||
            !string.Equals(request.DeviceId, options.DeviceId, StringComparison.Ordinal) ||
            !string.Equals(request.CurrentKeyId, serviceIdentity.KeyId, StringComparison.Ordinal) ||
            request.CurrentGeneration != serviceIdentity.Generation)
        {
            throw new AuthorizationException("The service identity acknowledgement is not bound to the active enrollment.");
        }
        if (request.IssuedAt > now + ClockSkew || request.ExpiresAt <= now ||
            request.ExpiresAt - request.IssuedAt > MaximumAuthorizationLifetime)
        {
            throw new AuthorizationException("The service identity acknowledgement is not fresh.");
        }

        // No catch here, so a failed acknowledgement never triggers a shutdown.
        return serviceIdentity.AcknowledgeRotation(request, options.IdentityPinPath);
    }

    /// <summary>
    /// Does nothing when no application lifetime was supplied.
    /// </summary>
    public void RequestRestart() => applicationLifetime?.StopApplication();
}

/// <summary>
/// Raised when rotation is switched off, which keeps that case distinct from the
/// AuthorizationException raised by binding and freshness failures.
/// </summary>
public sealed class IdentityRotationException : Exception
{
    public IdentityRotationException(string message) : base(message) { }
    public IdentityRotationException(string message, Exception innerException) : base(message, innerException) { }
}
