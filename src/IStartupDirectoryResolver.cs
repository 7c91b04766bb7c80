using System.Security.Principal;
using Microsoft.Win32;

namespace SylaNor.ResponseService;

/// <summary>
/// Resolves one mounted user hive to its immediate Startup folder. Rejecting
/// a redirected registry path object is required before any later file
/// operation may reuse the resolved pathname.
/// </summary>
internal interface IStartupDirectoryResolver
{
    /// <summary>
    /// A redirected registry path must fail here, before any file operation reuses the resolved
    /// path.
    /// </summary>
    string Resolve(string sid);
}
