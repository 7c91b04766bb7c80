// Stands in for WindowsTaskSchedulerComSource (Schedule.Service COM): task XML files in a folder.
using System.Xml.Linq;

namespace SylaNor.ResponseService.Stubs;

/// <summary>Finds a task's definition as &lt;folder&gt;/&lt;task uri&gt;.xml after the same URI checks.</summary>
internal sealed class FolderTaskSchedulerSource(string folder) : ITaskSchedulerStatusSource
{
    public ScheduledTaskSnapshot Read(string taskUri)
    {
        WindowsTaskSchedulerComSource.ValidateTaskUri(taskUri);
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder)) + Path.DirectorySeparatorChar;
        var file = Path.GetFullPath(Path.Combine(root, taskUri[1..].Replace('\\', Path.DirectorySeparatorChar) + ".xml"));
        // A '/' inside a segment is a separator here, so the file must still lie under the folder.
        if (!file.StartsWith(root, StringComparison.Ordinal))
            throw new NativeStatusUnavailableException("task_uri_denied");
        if (!File.Exists(file))
            throw new NativeStatusUnavailableException("task_not_found");
        var xml = File.ReadAllText(file);
        // Task Scheduler reports the definition's Settings/Enabled, which is true when left out.
        var enabled = (bool?)XDocument.Parse(xml).Root?.Element(TaskPreviewProvider.TaskNamespace + "Settings")
            ?.Element(TaskPreviewProvider.TaskNamespace + "Enabled");
        return new ScheduledTaskSnapshot(taskUri, xml, enabled ?? true);
    }
}
