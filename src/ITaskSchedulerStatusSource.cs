namespace SylaNor.ResponseService;

/// <summary>
/// Enumerates Task Scheduler exec actions without starting, evaluating, or
/// otherwise executing the task.
/// </summary>
internal interface ITaskSchedulerStatusSource
{
    /// <summary>
    /// Read-only enumeration by task URI; never starts or evaluates the task.
    /// </summary>
    ScheduledTaskSnapshot Read(string taskUri);
}
