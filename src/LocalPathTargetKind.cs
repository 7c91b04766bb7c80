using System.Security.AccessControl;
using System.ServiceProcess;
using Microsoft.Win32;

namespace SylaNor.ResponseService;

/// <summary>
/// Constrains whether a local path must name a file, a directory, or either.
/// </summary>
internal enum LocalPathTargetKind
{
    Any,
    File,
    Directory,
}
