/*
 * Creates named-pipe server instances that share one checked name and one protected security
 * descriptor, both built in the constructor. Each Create call opens a new instance with that
 * descriptor. The shared _firstInstanceClaimed flag lets only one creation at a time ask for
 * FirstPipeInstance, so an existing pipe of the same name makes that creation fail instead of
 * being joined.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
namespace SylaNor.ResponseService;
/// <summary>Named-pipe factory that creates pipe instances with explicit deny-by-default ACLs.</summary>
public sealed class NamedPipeFactory
{
    private readonly string _pipeName;
    private readonly PipeSecurity _security;
    private int _firstInstanceClaimed;

    /// <summary>Creates a factory with deny-by-default ACLs for exactly the given client SIDs and the service identity.</summary>
    public NamedPipeFactory(string pipeName, IEnumerable<string> allowedClientSids, string? serverOwnerSid = null)
    {
        // The name must have 1 to 128 characters, each an ASCII letter, a digit, '-', '.' or '_';
        // "resp-1.a_b" passes, while "a b", "a\b" or an all-blank name throws.
        if (string.IsNullOrWhiteSpace(pipeName) || pipeName.Length > 128 || pipeName.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '.' and not '_')) throw new InvalidOperationException("The response pipe name is invalid.");
        _pipeName = pipeName; _security = CreateSecurity(allowedClientSids, serverOwnerSid);
    }

    /// <summary>Creates the next pipe instance; the first instance also claims the server-only FILE_FLAG_FIRST_PIPE_INSTANCE open.</summary>
    public NamedPipeServerStream Create()
    {
        // This atomically swaps 0 for 1, so of any concurrent callers exactly one sees the old 0
        // and requests first-instance creation.
        var firstInstance = Interlocked.CompareExchange(ref _firstInstanceClaimed, 1, 0) == 0;
        try
        {
            return NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.WriteThrough | PipeOptions.Asynchronous | (firstInstance ? PipeOptions.FirstPipeInstance : PipeOptions.None), 64 * 1024, 64 * 1024, _security, HandleInheritability.None, PipeAccessRights.ChangePermissions);
        }
        catch when (firstInstance)
        {
            // The claim is released so that a later Create retries with FirstPipeInstance; the
            // bare throw keeps the original exception.
            Interlocked.CompareExchange(ref _firstInstanceClaimed, 0, 1);
            throw;
        }
    }

    private static PipeSecurity CreateSecurity(IEnumerable<string> allowedClientSids, string? serverOwnerSid)
    {
        var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null); // S-1-5-18
        var serverOwnerSidValue = serverOwnerSid == null ? systemSid : new SecurityIdentifier(serverOwnerSid);
        // Inherited ACEs are blocked and none are copied, so only the rules added below grant
        // access and any SID not listed gets nothing.
        var security = new PipeSecurity(); security.SetOwner(serverOwnerSidValue); security.SetAccessRuleProtection(true, false);
        security.AddAccessRule(new(systemSid, PipeAccessRights.FullControl, AccessControlType.Allow));
        if (serverOwnerSid == null)
        {
            // NT SERVICE\\SylaNorResponseService resolves to the managed service SID, not to the caller.
            var serverSid = (SecurityIdentifier)new NTAccount("NT SERVICE", "SylaNorResponseService").Translate(typeof(SecurityIdentifier));
            security.AddAccessRule(new(serverSid, PipeAccessRights.FullControl, AccessControlType.Allow));
        }
        if (serverOwnerSidValue != systemSid) security.AddAccessRule(new(serverOwnerSidValue, PipeAccessRights.FullControl, AccessControlType.Allow));
        var grants = 0;
        // SIDs that differ only in letter case collapse into one ACE, and malformed SID text
        // throws; each client gets read/write plus Synchronize, never full control.
        foreach (var sidText in allowedClientSids.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var sid = new SecurityIdentifier(sidText);
            security.AddAccessRule(new(sid, PipeAccessRights.ReadWrite | PipeAccessRights.Synchronize, AccessControlType.Allow)); grants++;
        }
        if (grants == 0) throw new InvalidOperationException("At least one explicit client SID is required for the pipe ACL.");
        return security;
    }
}
