namespace SylaNor.ResponseService;

/// <summary>
/// Supplies the UTC last-boot time that serves as the Windows boot identity.
/// </summary>
internal interface IWindowsBootTimeSource
{
    DateTimeOffset ReadLastBootTimeUtc();
}
