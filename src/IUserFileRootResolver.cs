using System.Security.Principal;

namespace SylaNor.ResponseService;

/// <summary>
/// Resolves every user-owned area SylaNor may quarantine. The protected hive
/// must already be mounted under HKEY_USERS; the service never loads or reads
/// inactive user hive files directly.
/// </summary>
internal interface IUserFileRootResolver
{
    /// <summary>
    /// An empty list authorizes no path; the sid's hive must already be mounted under HKEY_USERS.
    /// </summary>
    IReadOnlyList<string> ResolveAllowedRoots(string sid);
}
