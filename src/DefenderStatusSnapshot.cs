/*
 * Immutable records holding a point-in-time Defender status: computer-wide protection flags and
 * signature age, version and reboot state, plus a list of threats with ids, severity, category,
 * activity flags and affected resource strings.
 */
using System.Management;

namespace SylaNor.ResponseService;

internal sealed record DefenderStatusSnapshot(
    DefenderComputerStatusSnapshot Computer,
    IReadOnlyList<DefenderThreatSnapshot> Threats);

internal sealed record DefenderComputerStatusSnapshot(
    bool ServiceEnabled,
    bool AntivirusEnabled,
    bool RealTimeProtectionEnabled,
    bool BehaviorMonitorEnabled,
    bool OnAccessProtectionEnabled,
    bool IoavProtectionEnabled,
    bool TamperProtected,
    bool SignaturesOutOfDate,
    int SignatureAgeDays,
    string SignatureVersion,
    bool RebootRequired);

internal sealed record DefenderThreatSnapshot(
    long ThreatId,
    string Name,
    int SeverityId,
    int CategoryId,
    bool Active,
    bool Executed,
    IReadOnlyList<string> Resources);
