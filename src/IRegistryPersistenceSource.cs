using Microsoft.Win32;

namespace SylaNor.ResponseService;

/// <summary>
/// Distinguishes a genuinely absent exact value from inaccessible, present-but-unsupported,
/// or corrupt persistence state for the approved user's <c>Run</c> value.
/// </summary>
internal interface IRegistryPersistenceSource
{
    /// <summary>
    /// Callers treat only a genuinely absent snapshot as absent; inaccessible or corrupt states are
    /// distinct outcomes.
    /// </summary>
    RegistryPersistenceSnapshot Read(string userSid, string keyPath, string valueName);
}
