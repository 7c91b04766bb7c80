using System.Collections.Concurrent;
using System.Security.Principal;
using System.Text.Json;

namespace SylaNor.ResponseService;

/// <summary>
/// Returns status values for an action through a read-only interface.
/// </summary>
public interface IReadOnlyStatusProvider
{
    Task<IReadOnlyDictionary<string, object>> ReadAsync(
        ActionEnvelope action, CancellationToken cancellationToken);
}
