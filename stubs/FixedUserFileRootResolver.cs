// Stands in for WindowsUserFileRootResolver, which reads the user's mounted registry hive: answers the roots it is given for one user.
namespace SylaNor.ResponseService.Stubs;

/// <summary>Answers the given roots for the given user SID and none for any other user.</summary>
public sealed class FixedUserFileRootResolver(string userSid, params string[] roots) : IUserFileRootResolver
{
    public IReadOnlyList<string> ResolveAllowedRoots(string sid) =>
        string.Equals(sid, userSid, StringComparison.OrdinalIgnoreCase) ? roots : [];
}
