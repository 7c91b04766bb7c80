using System.Collections.Concurrent;
using System.Security.Principal;
using System.Text.Json;

namespace SylaNor.ResponseService;

/// <summary>
/// One named adapter owns the apply, verify, and recovery semantics for a
/// closed set of canonical action codes. Adapters expose no callable capability
/// to server-controlled text and run only through the executor's local policy,
/// approval, lease, and exclusive recovery-journal lock.
/// </summary>
public interface IActionAdapter
{
    /// <summary>
    /// The canonical code this adapter owns; it runs only through the executor's policy, approval,
    /// lease and journal lock.
    /// </summary>
    string ActionCode { get; }
    bool MutatesEndpoint { get; }
    Task<AdapterResult> ExecuteAsync(
        ActionEnvelope action, CancellationToken cancellationToken);
}
