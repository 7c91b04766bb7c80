// Stands in for WindowsDefenderWmiSource (Defender over WMI): answers the status it is given.
namespace SylaNor.ResponseService.Stubs;

/// <summary>A Defender source that answers the status it was built with.</summary>
internal sealed class StubDefenderStatusSource(DefenderStatusSnapshot status) : IDefenderStatusSource
{
    public DefenderStatusSnapshot Read() => status;
}
