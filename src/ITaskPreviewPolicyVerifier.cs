using System.Collections.Concurrent;
using System.Text.Json;

namespace SylaNor.ResponseService;

/// <summary>
/// Verifies exec-action policy and its complete Task Scheduler binding before
/// a task is presented for R1 approval.
/// </summary>
internal interface ITaskPreviewPolicyVerifier
{
    /// <summary>
    /// Runs before R1 approval; the decision covers exec actions and the complete Task Scheduler
    /// binding.
    /// </summary>
    TaskPreviewPolicyDecision Evaluate(
        ActionEnvelope action, ScheduledTaskSnapshot snapshot, string approverSid);
}
