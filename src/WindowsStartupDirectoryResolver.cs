using System.Security.Principal;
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
        // Rejecting a malformed SID first keeps it out of the registry paths built below.
        try { _ = new SecurityIdentifier(sid); }
        catch (ArgumentException) { throw new ContainmentException("profile_unavailable", "The approving Windows identity is invalid."); }

        using var profileKey = Registry.LocalMachine.OpenSubKey(
            "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\" + sid, false);
        // The raw value is read unexpanded and then expanded by this process, so the result comes
        // from machine variables, not the user's own environment.
        var profileValue = profileKey?.GetValue("ProfileImagePath", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        if (string.IsNullOrWhiteSpace(profileValue)
            || !LocalPathPolicy.TryNormalize(Environment.ExpandEnvironmentVariables(profileValue), out var profile))
        {
            throw new ContainmentException("profile_unavailable", "The approving Windows profile is unavailable.");
        }

        var startup = Path.Combine(profile, "AppData", "Roaming", "Microsoft", "Windows", "Start Menu", "Programs", "Startup");
        // HKEY_USERS holds this SID only while the user's hive is loaded. When the key or the value
        // is missing, the profile's default Startup folder remains.
        using var shellKey = Registry.Users.OpenSubKey(sid + "\\" + UserShellFolders, false);
        var value = shellKey?.GetValue("Startup", null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (value is not null)
        {
            // Per-user variables are replaced from the resolved profile before process expansion,
            // as WindowsUserFileRootResolver does; a value of another registry type is unusable.
            var expanded = value is not string text ? "%" : Environment.ExpandEnvironmentVariables(
                text.Replace("%USERPROFILE%", profile, StringComparison.OrdinalIgnoreCase)
                    .Replace("%HOMEDRIVE%", Path.GetPathRoot(profile)?.TrimEnd(Path.DirectorySeparatorChar) ?? string.Empty, StringComparison.OrdinalIgnoreCase)
                    .Replace("%HOMEPATH%", profile[(Path.GetPathRoot(profile)?.TrimEnd(Path.DirectorySeparatorChar).Length ?? 0)..], StringComparison.OrdinalIgnoreCase));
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
