/*
 * Decides which user files may be quarantined or restored: a path is authorized only when it
 * normalizes to a local path inside one of the approving user's allowed roots and matches no
 * protected fragment. Preview validation then requires the locked file's snapshot to name that
 * same path and to have a plain shape owned by the approver. Full validation adds the shared
 * startup checks and the denied-hash set, and restore validation binds the arguments, target
 * identity, owner and snapshot to one path before authorizing it again.
 */
using System.Text.Json;

namespace SylaNor.ResponseService;

public sealed class WindowsUserFileNamespacePolicy : IStartupNamespacePolicy
{
    /// <summary>
    /// Each fragment has backslashes on both sides, so it matches only whole directory names, not
    /// parts of longer names.
    /// </summary>
    private static readonly string[] ProtectedPathFragments =
    [
        @"\sylanor\", @"\response service\", @"\response-service\",
        @"\windows defender\", @"\microsoft\windows defender\", @"\windows security\",
        @"\crowdstrike\", @"\sentinelone\", @"\carbonblack\", @"\tanium\", @"\intune\",
        @"\accessibility\", @"\backup\"
    ];

    /// <summary>
    /// Matched as plain substrings of the file name, so any longer name that contains one of these
    /// is also refused.
    /// </summary>
    private static readonly string[] ProtectedFileNameFragments =
    [
        "sylanor", "response-service", "responseservice", "msmpeng", "securityhealth",
        "crowdstrike", "sentinelone", "carbonblack", "tanium", "intune"
    ];

    private readonly IUserFileRootResolver _rootResolver;
    /// <summary>
    /// Ordinal comparison, so a hash listed in a different letter case is a separate entry; a null
    /// list gives an empty set.
    /// </summary>
    private readonly HashSet<string> _deniedSha256;
    /// <summary>
    /// Uses the Windows root resolver unless a test supplies its own.
    /// </summary>
    public WindowsUserFileNamespacePolicy(IEnumerable<string>? deniedSha256 = null)
        : this(new WindowsUserFileRootResolver(), deniedSha256) { }

    internal WindowsUserFileNamespacePolicy(
        IUserFileRootResolver rootResolver, IEnumerable<string>? deniedSha256 = null)
    {
        _rootResolver = rootResolver;
        _deniedSha256 = new HashSet<string>(
            deniedSha256 ?? [], StringComparer.Ordinal);
    }

    public AuthorizedStartupPath AuthorizeDirectChildPath(string path, string approverSid)
    {
        // Anything that does not normalize is refused before roots or fragments are checked.
        if (!LocalPathPolicy.TryNormalize(path, out var fullPath))
            throw new ContainmentException(
                "user_file_namespace_denied",
                "The quarantine target must use a fully qualified local filesystem path.");
        // Trimming the trailing separator keeps a root like "C:\" as "C:", which is still
        // non-empty.
        var directory = Path.GetDirectoryName(fullPath)
            ?.TrimEnd(Path.DirectorySeparatorChar);
        var protectedFileName = Path.GetFileName(fullPath);
        // A path with no directory, no file name, or outside every allowed root of the approving
        // user is refused.
        if (string.IsNullOrWhiteSpace(directory) ||
            string.IsNullOrWhiteSpace(protectedFileName) ||
            !_rootResolver.ResolveAllowedRoots(approverSid).Any(root =>
                WindowsUserFileRootResolver.IsWithin(fullPath, root)))
            throw new ContainmentException(
                "user_file_namespace_denied",
                "This file is outside the user locations that SylaNor can quarantine.");
        DenyProtectedPath(fullPath);
        return new AuthorizedStartupPath(directory, fullPath, protectedFileName);
    }

    public void ValidatePreview(string path, StartupFileSnapshot snapshot, string approverSid)
    {
        var authorized = AuthorizeDirectChildPath(path, approverSid);
        // Both the recorded and the resolved snapshot paths must equal the authorized path, so a
        // snapshot that resolves elsewhere fails even if its recorded path matches.
        if (!string.Equals(
                authorized.FullPath, Path.GetFullPath(snapshot.Path), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(
                authorized.FullPath, Path.GetFullPath(snapshot.ResolvedPath),
                StringComparison.OrdinalIgnoreCase))
            throw new ContainmentException(
                "target_path_mismatch", "The preview no longer identifies the locked file.");
        ValidateFileShape(snapshot, approverSid);
    }

    public void Validate(ActionEnvelope action, StartupFileSnapshot snapshot)
    {
        // GetProperty throws when "approver_sid" is absent, so an envelope without it stops here.
        var approverSid = action.Arguments.GetProperty("approver_sid").GetString()!;
        // Passing the snapshot's own path reruns root authorization against the locked file
        // itself.
        ValidatePreview(snapshot.Path, snapshot, approverSid);
        // Shared startup checks also apply the denied SHA-256 set.
        WindowsStartupNamespacePolicy.ValidateCommon(action, snapshot, approverSid, _deniedSha256);
        ValidateFileShape(snapshot, approverSid);
    }

    public void ValidateRestore(ActionEnvelope action, StartupFileSnapshot snapshot)
    {
        var approverSid = action.Arguments.GetProperty("approver_sid").GetString()!;
        var restorePath = Path.GetFullPath(
            action.Arguments.GetProperty("path").GetString()!);
        // The argument path, target identity and snapshot path must agree, and the approver must
        // own both the snapshot and the action target.
        if (!string.Equals(restorePath, Path.GetFullPath(action.TargetIdentity), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(restorePath, Path.GetFullPath(snapshot.Path), StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(snapshot.OwnerSid, approverSid, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(action.TargetOwner, approverSid, StringComparison.OrdinalIgnoreCase))
            throw new ContainmentException(
                "user_file_namespace_denied",
                "The restore is not bound to the original user-owned file.");
        AuthorizeDirectChildPath(restorePath, approverSid);
        DenyProtectedPath(restorePath);
    }

    private static void ValidateFileShape(StartupFileSnapshot snapshot, string approverSid)
    {
        // Ownership is compared to the approver, not to the action's recorded owner.
        if (!string.Equals(snapshot.OwnerSid, approverSid, StringComparison.OrdinalIgnoreCase))
            throw new ContainmentException(
                "target_owner_mismatch", "The approving user does not own this file.");
        // A file with more than one hard link is refused because other names would still reach the
        // same data.
        if (snapshot.IsReparsePoint ||
            snapshot.HasAlternateDataStreams ||
            snapshot.Attributes.HasFlag(FileAttributes.Directory) ||
            snapshot.LinkCount != 1u)
            throw new ContainmentException(
                "unsupported_file_shape",
                "Directories, links, reparse points, hard-linked files, and alternate streams are not eligible.");
        WindowsStartupNamespacePolicy.ValidateRestorableAttributes(snapshot.Attributes);
        DenyProtectedPath(snapshot.Path);
    }

    private static void DenyProtectedPath(string path)
    {
        // Forward slashes become backslashes so the fragment checks see a single separator form.
        var normalized = Path.GetFullPath(path).Replace('/', '\\');
        var wrapped = @"\" + normalized.Trim('\\') + @"\";
        var name = Path.GetFileName(normalized);
        if (ProtectedPathFragments.Any(fragment =>
                    wrapped.Contains(fragment, StringComparison.OrdinalIgnoreCase)) ||
            ProtectedFileNameFragments.Any(fragment =>
                name.Contains(fragment, StringComparison.OrdinalIgnoreCase)))
            throw new ContainmentException(
                "protected_product_denied",
                "SylaNor will not quarantine protected security, management, backup, or accessibility components.");
    }
}
