using System.Security.Principal;
using Microsoft.Win32;

namespace SylaNor.ResponseService;

/// <summary>
/// Defender platform and antimalware engine versions are distinct runtime
/// components. Reading both keeps rollback compatibility decisions tied to the
/// actual matched action rather than only the user-facing client version.
/// </summary>
internal interface IDefenderStatusSource
{
    /// <summary>
    /// Returns platform and engine versions together, so one rollback decision sees both.
    /// </summary>
    DefenderStatusSnapshot Read();
}
