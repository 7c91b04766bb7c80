namespace SylaNor.ResponseService;

/// <summary>Windows boot identity is its immutable last-boot UTC time.</summary>
public interface IBootIdentityProvider
{
    /// <summary>
    /// Changes only across a reboot, so a stored value that differs marks state recorded in an
    /// earlier boot.
    /// </summary>
    string CurrentBootId { get; }
}
