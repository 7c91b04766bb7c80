namespace SylaNor.ResponseService;

/// <summary>Authorizes only direct children of the approving user's own Startup folder.</summary>
public sealed class WindowsStartupNamespacePolicy : IStartupNamespacePolicy
{
    public WindowsStartupNamespacePolicy(IEnumerable<string>? deniedSha256 = null) => throw new NotImplementedException("issue 7");

    internal WindowsStartupNamespacePolicy(IStartupDirectoryResolver resolver, IEnumerable<string>? deniedSha256 = null) =>
        throw new NotImplementedException("issue 7");

    public AuthorizedStartupPath AuthorizeDirectChildPath(string path, string approverSid) => throw new NotImplementedException("issue 7");
    public void ValidatePreview(string path, StartupFileSnapshot snapshot, string approverSid) => throw new NotImplementedException("issue 7");
    public void Validate(ActionEnvelope action, StartupFileSnapshot snapshot) => throw new NotImplementedException("issue 7");
    public void ValidateRestore(ActionEnvelope action, StartupFileSnapshot snapshot) => throw new NotImplementedException("issue 7");

    internal static void ValidateCommon(ActionEnvelope action, StartupFileSnapshot snapshot, string approverSid, IReadOnlySet<string> deniedSha256) =>
        throw new NotImplementedException("issue 7");

    internal static void ValidateRestorableAttributes(FileAttributes attributes) => throw new NotImplementedException("issue 7");
}
