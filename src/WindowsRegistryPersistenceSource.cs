using System.Security;
using Microsoft.Win32;

namespace SylaNor.ResponseService;

/// <summary>One exact registry value: present, absent, inaccessible, unsupported or corrupt.</summary>
internal sealed record RegistryPersistenceSnapshot(string Status, string? Kind, string? Data)
{
    public static RegistryPersistenceSnapshot Absent { get; } = new("absent", null, null);
    public static RegistryPersistenceSnapshot Inaccessible { get; } = new("inaccessible", null, null);
    public static RegistryPersistenceSnapshot Corrupt { get; } = new("corrupt", null, null);

    /// <summary>
    /// Only text kinds carry a command line; a text kind whose data is not text could not be
    /// decoded and is reported corrupt rather than guessed at.
    /// </summary>
    public static RegistryPersistenceSnapshot FromValue(string kind, object? data) => kind switch
    {
        "String" or "ExpandString" => data is string text
            ? new("present", kind, text) : new("corrupt", kind, null),
        _ => new("unsupported", kind, null),
    };
}

/// <summary>Reads HKEY_USERS\&lt;sid&gt;\&lt;key path&gt; value unexpanded.</summary>
internal sealed class WindowsRegistryPersistenceSource : IRegistryPersistenceSource
{
    public RegistryPersistenceSnapshot Read(string userSid, string keyPath, string valueName)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("The registry is Windows-only.");
        try
        {
            // A user whose hive is not loaded cannot be seen, which is not the same as absent.
            using var user = Registry.Users.OpenSubKey(userSid, writable: false);
            if (user is null) return RegistryPersistenceSnapshot.Inaccessible;
            using var key = user.OpenSubKey(keyPath, writable: false);
            // Unexpanded, so the preview shows what is stored rather than this service's environment.
            var data = key?.GetValue(valueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
            return key is null || data is null
                ? RegistryPersistenceSnapshot.Absent
                : RegistryPersistenceSnapshot.FromValue(key.GetValueKind(valueName).ToString(), data);
        }
        catch (Exception error) when (error is SecurityException or UnauthorizedAccessException)
        {
            return RegistryPersistenceSnapshot.Inaccessible;
        }
        catch (IOException)
        {
            return RegistryPersistenceSnapshot.Corrupt;
        }
    }
}
