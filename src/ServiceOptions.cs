/*
 * Holds the service's bound configuration, whose defaults point at fixed locations under
 * CommonApplicationData. ValidateProduction rejects any deployment that departs from the
 * production expectations. It first checks the platform and the LocalSystem account, then the
 * required identifiers and the single desktop client SID. It then checks the signing-key and
 * task-policy configuration, the rotation key and the retention limits. Last, it compares the pipe
 * name and every storage path with fixed values. SigningKeyOptions and TaskPolicySigningKeyOptions
 * describe the pinned public keys that these checks read.
 */
using System.IO;
using System.Linq;
using System.Security.Principal;

namespace SylaNor.ResponseService;

public sealed class ServiceOptions
{
    public const string SectionName = "ResponseService";
    public string PipeName { get; init; } = "SylaNor.ResponseService.v1";
    /// <summary>
    /// Empty by default, so ValidateProduction throws unless DeviceId, TenantId and PolicyVersion
    /// are all configured.
    /// </summary>
    public string DeviceId { get; init; } = string.Empty;
    public string TenantId { get; init; } = string.Empty;
    public string PolicyVersion { get; init; } = string.Empty;
    public string IdentityPath { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SylaNor", "ResponseService", "identity", "service-identity.v1.json");
    public string IdentityPinPath { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SylaNor", "ResponseServicePublic", "service-identity.pin.json");
    public string LedgerPath { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SylaNor", "ResponseService", "ledger", "remediation-v1.jsonl");
    public string VaultPath { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SylaNor", "ResponseService", "vault");
    public string StagingPath { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SylaNor", "ResponseService", "staging");
    public string LocalActionPath { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SylaNor", "ResponseService", "local-actions");
    /// <summary>
    /// An empty default makes RequireSingleDesktopSid fail until exactly one SID is enrolled.
    /// </summary>
    public string[] AllowedClientSids { get; init; } = [];
    public SigningKeyOptions[] SigningKeys { get; init; } = [];
    public TaskPolicySigningKeyOptions[] TaskPolicySigningKeys { get; init; } = [];
    public string[] DeniedStartupSha256 { get; init; } = [];
    public string[] DeniedUserFileSha256 { get; init; } = [];
    /// <summary>
    /// 2 GiB (2 × 1024³ bytes); the vault cap below is 1 GiB and the per-source cap is 100 MiB.
    /// </summary>
    public long MinimumFreeBytes { get; init; } = 2_147_483_648L;
    public long MaximumVaultBytes { get; init; } = 1_073_741_824L;
    public long MaximumSourceBytes { get; init; } = 104_857_600L;
    /// <summary>Enables app-owned approval-token rotation. It is disabled by default.</summary>
    public bool EnableIdentityRotation { get; init; }
    public int MaximumRetainedActions { get; init; } = 1_000;
    public int MaximumRetentionDays { get; init; } = 30;

    public void ValidateProduction()
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The Response Service is Windows-only.");
        if (!WindowsIdentity.GetCurrent().IsSystem)
            throw new InvalidOperationException("The production Response Service must run as LocalSystem.");
        if (string.IsNullOrWhiteSpace(DeviceId) || string.IsNullOrWhiteSpace(TenantId) || string.IsNullOrWhiteSpace(PolicyVersion))
        {
            throw new InvalidOperationException("DeviceId, TenantId, and PolicyVersion must be configured.");
        }

        // The driverless v1 appliance supports one desktop token signer. Zero or multiple SIDs can silently reject
        // the intended approval path and must therefore fail closed before installation or service start.
        RequireSingleDesktopSid();
        // The desktop verifies this concrete key set, and the service independently verifies the pinned identity,
        // confinement, canonicalization, and retention configuration before it becomes available.
        if (SigningKeys.Length == 0) throw new InvalidOperationException("Pinned signing keys are required.");
        // Called before the rotation-key and retention checks, so an invalid task-policy
        // configuration stops validation first.
        SignedTaskPreviewPolicyVerifier.ValidateConfiguration(
            TaskPolicySigningKeys, SigningKeys, TenantId, DeviceId, PolicyVersion);
        // Only keys bound to this device's DeviceId and marked active count; when rotation is
        // disabled the count is not checked at all.
        var rotationKeys = SigningKeys.Where(item => item.Purpose == "identity_rotation"
            && item.Subject == DeviceId && item.Active).ToArray();
        if (EnableIdentityRotation && rotationKeys.Length != 1)
            throw new InvalidOperationException("Enabled identity rotation requires exactly one device-bound rotation key.");
        // Allowed ranges are 1 to 100,000 retained actions and 1 to 365 days; zero or negative
        // values fail.
        if (MaximumRetainedActions is < 1 or > 100_000 || MaximumRetentionDays is < 1 or > 365)
            throw new InvalidOperationException("Response Vault retention limits are invalid.");

        // Deployment must use the fixed per-machine endpoint and exact protected path matrix. Relative, alternate,
        // traversing, or attacker-controlled locations cannot be made trustworthy by a Windows DACL alone.
        if (PipeName != "SylaNor.ResponseService.v1")
            throw new InvalidOperationException("The production named pipe must use the fixed product endpoint.");
        // The root is built from SectionName, so the expected paths follow that constant, while
        // the property defaults spell the same folder out literally.
        var root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SylaNor", SectionName));
        RequireExactPath(IdentityPath, Path.Combine(root, "identity", "service-identity.v1.json"), nameof(IdentityPath));
        // The pin file is expected outside the service root, in a sibling ResponseServicePublic
        // folder, so it is compared against its own full path.
        RequireExactPath(IdentityPinPath, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "SylaNor", "ResponseServicePublic", "service-identity.pin.json"), nameof(IdentityPinPath));
        RequireExactPath(LedgerPath, Path.Combine(root, "ledger", "remediation-v1.jsonl"), nameof(LedgerPath));
        RequireExactPath(VaultPath, Path.Combine(root, "vault"), nameof(VaultPath));
        RequireExactPath(StagingPath, Path.Combine(root, "staging"), nameof(StagingPath));
        RequireExactPath(LocalActionPath, Path.Combine(root, "local-actions"), nameof(LocalActionPath));
    }

    /// <summary>Validates and canonicalizes the one desktop SID that may open the response control pipe.</summary>
    internal string RequireSingleDesktopSid()
    {
        // Zero SIDs and more than one SID both throw here.
        if (AllowedClientSids.Length != 1)
            throw new InvalidOperationException("Closed beta enrollment requires exactly one desktop client SID.");
        string canonicalClientSid;
        // SecurityIdentifier throws ArgumentException for a string it cannot parse, and Value
        // yields its canonical string form.
        try { canonicalClientSid = new SecurityIdentifier(AllowedClientSids[0]).Value; }
        catch (ArgumentException exception)
        {
            throw new InvalidOperationException("The enrolled desktop client SID is invalid.", exception);
        }

        // These are the everyone, authenticated-users, built-in users, administrators and
        // LocalSystem SIDs, none of which may act as the single desktop client.
        var broadOrPrivileged = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            new SecurityIdentifier(WellKnownSidType.WorldSid, null).Value,
            new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null).Value,
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null).Value,
            new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null).Value,
            new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Value
        };
        // An ordinal comparison with the parsed form means the configured string must already be
        // canonical; any string whose canonical form differs is rejected.
        if (!string.Equals(AllowedClientSids[0], canonicalClientSid, StringComparison.Ordinal)
            || broadOrPrivileged.Contains(canonicalClientSid))
        {
            throw new InvalidOperationException("The desktop client SID must be canonical, non-broad, and non-privileged.");
        }
        return canonicalClientSid;
    }

    private static void RequireExactPath(string actual, string expected, string field)
    {
        // GetFullPath resolves relative and ".." segments before comparing, and the comparison
        // ignores case as Windows paths do. A relative setting therefore passes only if it
        // resolves to the same absolute path.
        if (!string.Equals(Path.GetFullPath(actual), Path.GetFullPath(expected), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"{field} must use the fixed protected Response Service path.");
    }
}

/// <summary>
/// Describes one pinned public key for request signing or identity rotation, as read by
/// ValidateProduction.
/// </summary>
public sealed class SigningKeyOptions
{
    public string KeyId { get; init; } = string.Empty;
    /// <summary>proposal/approval keys are independent of each other and of identity_rotation.</summary>
    public string Purpose { get; init; } = string.Empty;
    /// <summary>For identity_rotation this is the single device that may authorize one app-token replacement.</summary>
    public string Subject { get; init; } = string.Empty;
    public string PublicKeyPem { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to true, so a key entry that omits Active counts as active, including in the
    /// rotation-key count.
    /// </summary>
    public bool Active { get; init; } = true;
}

/// <summary>
/// Describes one pinned public key for task policy; it is checked through
/// SignedTaskPreviewPolicyVerifier.ValidateConfiguration.
/// </summary>
public sealed class TaskPolicySigningKeyOptions
{
    public string KeyId { get; init; } = string.Empty;
    /// <summary>Always task_policy; task policy keys never sign requests.</summary>
    public string Purpose { get; init; } = string.Empty;
    /// <summary>The tenant whose task policy this key signs.</summary>
    public string Subject { get; init; } = string.Empty;
    public string PublicKeyPem { get; init; } = string.Empty;
    public bool Active { get; init; } = true;
}
