/*
 * Decides which Startup-folder files the service may act on and checks file snapshots against
 * approved actions. AuthorizeDirectChildPath normalizes a path, requires its parent to equal the
 * approver's resolved Startup folder, and requires a catalogued extension. ValidatePreview adds
 * path and file-shape checks on a snapshot. Validate runs ValidatePreview, then compares the
 * action's path, identity, hashes, approver and the deny list with the snapshot. ValidateRestore
 * only binds a restore path to the recorded target. Each rejection throws ContainmentException
 * with a short code.
 */
namespace SylaNor.ResponseService;

/// <summary>Authorizes only direct children of the approving user's own Startup folder.</summary>
public sealed class WindowsStartupNamespacePolicy : IStartupNamespacePolicy
{
    // The restore puts back only these attributes; a file carrying any other could not be
    // returned exactly as it was taken.
    private const FileAttributes RestorableAttributes = FileAttributes.ReadOnly | FileAttributes.Hidden
        | FileAttributes.System | FileAttributes.Archive | FileAttributes.Normal | FileAttributes.NotContentIndexed;

    private readonly IStartupDirectoryResolver _resolver;
    /// <summary>
    /// Hashes are matched ordinally, so entries must use the lower-case hex form that snapshot
    /// hashes carry.
    /// </summary>
    private readonly HashSet<string> _deniedSha256;

    public WindowsStartupNamespacePolicy(IEnumerable<string>? deniedSha256 = null)
        : this(new WindowsStartupDirectoryResolver(), deniedSha256) { }

    internal WindowsStartupNamespacePolicy(IStartupDirectoryResolver resolver, IEnumerable<string>? deniedSha256 = null)
    {
        _resolver = resolver;
        // A null list becomes an empty set, and duplicate entries collapse.
        _deniedSha256 = new HashSet<string>(deniedSha256 ?? [], StringComparer.Ordinal);
    }

    public AuthorizedStartupPath AuthorizeDirectChildPath(string path, string approverSid)
    {
        if (!LocalPathPolicy.TryNormalize(path, out var fullPath))
            throw new ContainmentException(
                "startup_namespace_denied", "The Startup target must use a fully qualified local filesystem path.");
        // Example: "...\Startup\run.bat" gives directory "...\Startup" and name "run.bat";
        // "...\Startup\sub\x.bat" gives "...\Startup\sub" and fails the comparison below.
        var directory = Path.GetDirectoryName(fullPath)?.TrimEnd(Path.DirectorySeparatorChar);
        var fileName = Path.GetFileName(fullPath);
        // The Startup folder is resolved again on every call and compared case-insensitively, both
        // sides without a trailing separator.
        if (string.IsNullOrWhiteSpace(directory) || string.IsNullOrWhiteSpace(fileName) ||
            !string.Equals(directory, Path.GetFullPath(_resolver.Resolve(approverSid)).TrimEnd(Path.DirectorySeparatorChar),
                StringComparison.OrdinalIgnoreCase))
            throw new ContainmentException(
                "startup_namespace_denied", "The file is not directly inside the approving user's Startup folder.");
        // Extensions are lowercased, so "RUN.BAT" checks ".bat"; a name without an extension
        // checks the empty string.
        if (!Catalog.StartupFileTypes.Contains(Path.GetExtension(fileName).ToLowerInvariant()))
            throw new ContainmentException(
                "startup_file_type_denied", "Startup file type is outside the closed beta catalog.");
        return new AuthorizedStartupPath(directory, fullPath, fileName);
    }

    public void ValidatePreview(string path, StartupFileSnapshot snapshot, string approverSid)
    {
        var authorized = AuthorizeDirectChildPath(path, approverSid);
        // The opened path and the final path read from the handle must both match, so a file
        // reached through another name is refused.
        if (!SamePath(authorized.FullPath, snapshot.Path) || !SamePath(authorized.FullPath, snapshot.ResolvedPath))
            throw new ContainmentException(
                "target_path_mismatch", "The preview no longer identifies the locked file.");
        // A link count of one excludes hard-linked files.
        if (snapshot.IsReparsePoint ||
            snapshot.HasAlternateDataStreams ||
            snapshot.Attributes.HasFlag(FileAttributes.Directory) ||
            snapshot.LinkCount != 1u)
            throw new ContainmentException(
                "unsupported_file_shape",
                "Directories, links, reparse points, hard-linked files, and alternate streams are not eligible.");
        ValidateRestorableAttributes(snapshot.Attributes);
    }

    public void Validate(ActionEnvelope action, StartupFileSnapshot snapshot)
    {
        // GetProperty throws when the argument is absent; the null-forgiving operator hides a JSON
        // null from the compiler.
        var approverSid = action.Arguments.GetProperty("approver_sid").GetString()!;
        // The snapshot's own path is authorized here; ValidateCommon then ties the action's path
        // to it.
        ValidatePreview(snapshot.Path, snapshot, approverSid);
        ValidateCommon(action, snapshot, approverSid, _deniedSha256);
    }

    public void ValidateRestore(ActionEnvelope action, StartupFileSnapshot snapshot)
    {
        var approverSid = action.Arguments.GetProperty("approver_sid").GetString()!;
        // Authorizing first normalizes the path and proves it is still a direct child of this
        // approver's Startup folder before it is compared with the recorded identity.
        var restorePath = AuthorizeDirectChildPath(action.Arguments.GetProperty("path").GetString()!, approverSid).FullPath;
        // The authorized path must match both the action's recorded target and the snapshot's
        // path.
        if (!SamePath(restorePath, action.TargetIdentity) || !SamePath(restorePath, snapshot.Path))
            throw new ContainmentException(
                "target_path_mismatch", "The restore is not bound to the original Startup path.");
    }

    internal static void ValidateCommon(ActionEnvelope action, StartupFileSnapshot snapshot, string approverSid, IReadOnlySet<string> deniedSha256)
    {
        var arguments = action.Arguments;
        // A missing string or a non-path value never matches, because SamePath refuses anything it
        // cannot normalize.
        if (!SamePath(arguments.GetProperty("path").GetString(), snapshot.Path) || !SamePath(action.TargetIdentity, snapshot.Path))
            throw new ContainmentException(
                "target_path_mismatch", "The action does not name the locked file's path.");
        // Volume serial and file ID are compared case-insensitively.
        if (!string.Equals(arguments.GetProperty("volume_serial").GetString(), snapshot.VolumeSerial, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(arguments.GetProperty("file_id").GetString(), snapshot.FileId, StringComparison.OrdinalIgnoreCase))
            throw new ContainmentException(
                "target_identity_mismatch", "The action does not name the locked file object.");
        // The state digest covers content, metadata, owner and security descriptor, so any change
        // since approval is caught here even when the bytes are the same.
        if (!string.Equals(arguments.GetProperty("sha256").GetString(), snapshot.Sha256, StringComparison.Ordinal) ||
            !string.Equals(action.TargetStateSha256, snapshot.StateDigest(), StringComparison.Ordinal))
            throw new ContainmentException(
                "target_state_changed", "The file no longer has the approved content or state.");
        // When called from Validate, approverSid came from this same argument, so the check only
        // constrains other callers.
        if (!string.Equals(arguments.GetProperty("approver_sid").GetString(), approverSid, StringComparison.OrdinalIgnoreCase))
            throw new ContainmentException(
                "approver_mismatch", "The action is not bound to the approving user.");
        // The deny list is checked last, after the snapshot is known to be the approved file.
        if (deniedSha256.Contains(snapshot.Sha256))
            throw new ContainmentException(
                "target_hash_denied", "This file's hash is on the service's deny list.");
    }

    internal static void ValidateRestorableAttributes(FileAttributes attributes)
    {
        // Example: Hidden | Archive passes, while Temporary or Compressed is rejected.
        if ((attributes & ~RestorableAttributes) != 0)
            throw new ContainmentException(
                "unsupported_file_shape", "The file carries attributes the restore cannot put back.");
    }

    // Both sides must be fully qualified local paths; anything else never matches.
    private static bool SamePath(string? left, string? right) =>
        LocalPathPolicy.TryNormalize(left ?? string.Empty, out var leftPath) &&
        LocalPathPolicy.TryNormalize(right ?? string.Empty, out var rightPath) &&
        string.Equals(leftPath, rightPath, StringComparison.OrdinalIgnoreCase);
}
