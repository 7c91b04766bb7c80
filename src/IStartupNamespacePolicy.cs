namespace SylaNor.ResponseService;

/// <summary>
/// Service-owned policy boundary between child-controlled observations and
/// privileged startup-directory targeting. The server is not an authorization
/// authority for path targeting.
/// </summary>
public interface IStartupNamespacePolicy
{
    /// <summary>
    /// Authorization comes from local policy and the approver; server-supplied paths must pass here
    /// before a direct-child handle is acquired.
    /// </summary>
    AuthorizedStartupPath AuthorizeDirectChildPath(string path, string approverSid);
    void ValidatePreview(string path, StartupFileSnapshot snapshot, string approverSid);
    void Validate(ActionEnvelope action, StartupFileSnapshot snapshot);
    void ValidateRestore(ActionEnvelope action, StartupFileSnapshot snapshot);
}
