/*
 * Builds the list of folders under a given user's profile where that user's files may be handled,
 * using only the SID passed in. The profile path comes from the machine ProfileList entry, and
 * five standard subfolders are added to it. The user's own shell folder settings from HKEY_USERS
 * are then added, with profile variables replaced by that profile. Every candidate is normalized
 * and kept only if it lies strictly below the profile, and duplicates are removed
 * case-insensitively.
 */
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SylaNor.ResponseService;

/// <summary>
/// Quarantine root resolution that requires an authenticated original user
/// and never consults ambient process ownership/profile as an ownership proof.
/// Redirected Documents/Downloads are expected on modern Windows/OneDrive.
/// </summary>
internal sealed class WindowsUserFileRootResolver : IUserFileRootResolver
{
    private const string UserShellFolders = "Software\\Microsoft\\Windows\\CurrentVersion\\Explorer\\User Shell Folders";

    public IReadOnlyList<string> ResolveAllowedRoots(string sid)
    {
        var profile = ResolveProfile(sid);
        var candidates = new List<string>
        {
            Path.Combine(profile, "Desktop"),
            Path.Combine(profile, "Documents"),
            Path.Combine(profile, "Downloads"),
            Path.Combine(profile, "AppData", "Local"),
            Path.Combine(profile, "AppData", "Roaming")
        };
        // This is null when the user's hive is not loaded; the null-conditional read below then
        // skips every override, and only the default subfolders remain.
        using var shellKey = Microsoft.Win32.Registry.Users.OpenSubKey(sid + "\\" + UserShellFolders, false);
        foreach (var name in new[] { "Desktop", "Personal", "{374DE290-123F-4565-9164-39C4925E467B}", "Local AppData", "AppData" })
        {
            if (shellKey?.GetValue(name, null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) is not string value) continue;
            var expanded = ExpandProfileVariables(value, profile);
            // A leftover percent sign means a variable that neither the profile nor this process
            // could resolve, so the entry is dropped rather than used as a literal path.
            if (expanded.Contains('%') || !LocalPathPolicy.TryNormalize(expanded, out var absolute)) continue;
            candidates.Add(absolute);
        }
        // IsWithin needs the profile plus a separator as a prefix, so a shell folder redirected
        // outside the profile, or to the profile itself, is left out.
        return candidates.Select(Path.GetFullPath)
            .Select(item => item.TrimEnd(Path.DirectorySeparatorChar))
            .Where(item => IsWithin(item, profile))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>The SID's ProfileList profile folder, expanded with this process's variables.</summary>
    internal static string ResolveProfile(string sid)
    {
        // Checking the SID before it is joined into the registry path keeps a malformed value from
        // opening some other ProfileList key.
        try { _ = new SecurityIdentifier(sid); }
        catch (ArgumentException) { throw new ContainmentException("profile_unavailable", "The approving Windows identity is invalid."); }

        using var profileKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
            "SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList\\" + sid, false);
        var profileValue = profileKey?.GetValue("ProfileImagePath", null, Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
        if (string.IsNullOrWhiteSpace(profileValue)
            || !LocalPathPolicy.TryNormalize(Environment.ExpandEnvironmentVariables(profileValue), out var profile))
        {
            throw new ContainmentException("profile_unavailable", "The approving Windows profile is unavailable.");
        }
        return profile;
    }

    internal static string ExpandProfileVariables(string value, string profile)
    {
        var expanded = value.Replace("%USERPROFILE%", profile, StringComparison.OrdinalIgnoreCase)
            .Replace("%HOMEDRIVE%", Path.GetPathRoot(profile)?.TrimEnd(Path.DirectorySeparatorChar) ?? string.Empty, StringComparison.OrdinalIgnoreCase)
            .Replace("%HOMEPATH%", profile[(Path.GetPathRoot(profile)?.TrimEnd(Path.DirectorySeparatorChar).Length ?? 0)..], StringComparison.OrdinalIgnoreCase);
        return Environment.ExpandEnvironmentVariables(expanded);
    }

    internal static bool IsWithin(string path, string root)
    {
        var candidate = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        var allowedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        // Comparing against the root plus a separator means C:\Users\ab\x is not within
        // C:\Users\a, and a root is not within itself.
        return candidate.StartsWith(allowedRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
