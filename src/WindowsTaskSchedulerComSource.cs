namespace SylaNor.ResponseService;

/// <summary>A scheduled task as Task Scheduler defines it; XmlSha256 is what the policy proof binds.</summary>
internal sealed record ScheduledTaskSnapshot(string TaskUri, string Xml, bool Enabled)
{
    public string XmlSha256 => throw new NotImplementedException("issue 5");
}

/// <summary>Reads a task's definition through the Schedule.Service COM object.</summary>
internal sealed class WindowsTaskSchedulerComSource : ITaskSchedulerStatusSource
{
    public static void ValidateTaskUri(string taskUri) => throw new NotImplementedException("issue 5");

    public ScheduledTaskSnapshot Read(string taskUri) => throw new NotImplementedException("issue 5");
}
