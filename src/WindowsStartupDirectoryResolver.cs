using Microsoft.Win32;

namespace SylaNor.ResponseService;

/// <summary>
/// Resolves the approving user's own Startup folder from that user's mounted hive and the
/// ProfileList profile, never from the service's ambient profile or environment.
/// </summary>
internal sealed class WindowsStartupDirectoryResolver : IStartupDirectoryResolver
{
    private const string UserShellFolders = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders";

    public string Resolve(string sid)
    {
        var profile = WindowsUserFileRootResolver.ResolveProfile(sid);
        var startup = Path.Combine(profile, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
        // HKEY_USERS holds this SID only while the user's hive is loaded. When the key or the value
        // is missing, the profile's default Startup folder remains.
        using var shellKey = Registry.Users.OpenSubKey(sid + "\\" + UserShellFolders, false);
        var value = shellKey?.GetValue("Startup", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is not null)
        {
            // The profile's per-user variables are replaced as for the user-file roots; a value of
            // another registry type is unusable.
            var expanded = value is not string text ? "%" : WindowsUserFileRootResolver.ExpandProfileVariables(text, profile);
            // A '%' left after expansion names an unknown variable.
            if (expanded.Contains('%') || !LocalPathPolicy.TryNormalize(expanded, out startup))
                throw new ContainmentException("startup_folder_unavailable", "The approving user's Startup folder setting is unusable.");
        }

        // A folder redirected outside the profile (a share, another profile) or onto the profile
        // root itself is refused rather than trusted.
        if (!WindowsUserFileRootResolver.IsWithin(startup, profile))
            throw new ContainmentException("startup_folder_unavailable", "The approving user's Startup folder is outside that user's profile.");
        return Path.GetFullPath(startup).TrimEnd(Path.DirectorySeparatorChar);
    }
}
