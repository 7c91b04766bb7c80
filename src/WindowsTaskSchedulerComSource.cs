using System.Runtime.InteropServices;

namespace SylaNor.ResponseService;

/// <summary>A scheduled task as Task Scheduler defines it; XmlSha256 is what the policy proof binds.</summary>
internal sealed record ScheduledTaskSnapshot(string TaskUri, string Xml, bool Enabled)
{
    public string XmlSha256 => ReadOnlyFacts.Sha256(Xml);
}

/// <summary>Reads a task's definition through the Schedule.Service COM object.</summary>
internal sealed class WindowsTaskSchedulerComSource : ITaskSchedulerStatusSource
{
    private const int FileNotFound = unchecked((int)0x80070002);
    private const int PathNotFound = unchecked((int)0x80070003);

    /// <summary>Refuses any URI outside the preview namespace before Task Scheduler sees it.</summary>
    public static void ValidateTaskUri(string taskUri)
    {
        // Splitting on '\' after the leading root leaves one entry per segment; an empty entry is
        // a doubled or trailing separator.
        if (taskUri.Length > 260 || !taskUri.StartsWith('\\')
            || taskUri.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase)
            || taskUri[1..].Split('\\').Any(segment => segment.Length == 0 || segment == ".."))
            throw new NativeStatusUnavailableException("task_uri_denied");
    }

    public ScheduledTaskSnapshot Read(string taskUri)
    {
        ValidateTaskUri(taskUri);
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("Task Scheduler is Windows-only.");
        var separator = taskUri.LastIndexOf('\\');
        var folderPath = separator == 0 ? @"\" : taskUri[..separator];
        dynamic? service = null, folder = null, task = null;
        try
        {
            // Late binding keeps the service free of a Task Scheduler interop assembly.
            var type = Type.GetTypeFromProgID("Schedule.Service", throwOnError: false)
                ?? throw new NativeStatusUnavailableException("task_scheduler_unavailable");
            service = Activator.CreateInstance(type)!;
            service.Connect();
            folder = service.GetFolder(folderPath);
            task = folder.GetTask(taskUri[(separator + 1)..]);
            return new ScheduledTaskSnapshot(taskUri, (string)task.Xml, (bool)task.Enabled);
        }
        // A missing task may arrive as a COMException or, mapped from its HRESULT, as a file or
        // directory not-found exception; both carry the same HRESULT.
        catch (Exception error) when (error.HResult is FileNotFound or PathNotFound)
        {
            throw new NativeStatusUnavailableException("task_not_found");
        }
        catch (UnauthorizedAccessException)
        {
            throw new NativeStatusUnavailableException("task_access_denied");
        }
        catch (COMException)
        {
            throw new NativeStatusUnavailableException("task_scheduler_error");
        }
        finally
        {
            // The read thread ends after this call, so the COM references are released here
            // rather than left to a finalizer on a dead apartment.
            foreach (var item in new object?[] { task, folder, service })
                if (item is not null && Marshal.IsComObject(item)) Marshal.FinalReleaseComObject(item);
        }
    }
}
