/*
 * Reads Defender's computer status and its threat list over WMI and returns them as one snapshot.
 * It runs three queries in order: the single status instance, the detection events, and the
 * threats. Detection resources are grouped by threat ID and merged into each threat's own
 * resources. Missing properties read as false, zero or empty through the small helpers at the end.
 * WMI, COM and access failures all become one unavailable code.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace SylaNor.ResponseService;

/// <summary>Reads Defender's computer status and threats from root\Microsoft\Windows\Defender.</summary>
[SupportedOSPlatform("windows")]
internal sealed class WindowsDefenderWmiSource : IDefenderStatusSource
{
    private const string Scope = @"root\Microsoft\Windows\Defender";

    public DefenderStatusSnapshot Read()
    {
        try
        {
            // Exactly one status instance is expected; none means Defender reported no status, and
            // the threat queries are never run.
            var status = Query("SELECT * FROM MSFT_MpComputerStatus").SingleOrDefault()
                ?? throw new NativeStatusUnavailableException("defender_status_missing");
            var computer = new DefenderComputerStatusSnapshot(
                Flag(status, "AMServiceEnabled"), Flag(status, "AntivirusEnabled"),
                Flag(status, "RealTimeProtectionEnabled"), Flag(status, "BehaviorMonitorEnabled"),
                Flag(status, "OnAccessProtectionEnabled"), Flag(status, "IoavProtectionEnabled"),
                Flag(status, "IsTamperProtected"), Flag(status, "DefenderSignaturesOutOfDate"),
                // An age of uint.MaxValue means "never updated"; it is capped rather than overflowing.
                (int)Math.Min(Number(status, "AntivirusSignatureAge"), int.MaxValue),
                Value(status, "AntivirusSignatureVersion") as string ?? "unknown",
                Flag(status, "RebootRequired"));
            // Detections carry the resources seen per event; they are merged into their threat.
            var detected = Query("SELECT ThreatID, Resources FROM MSFT_MpThreatDetection")
                .ToLookup(item => Number(item, "ThreatID"), Resources);
            // A lookup returns an empty sequence for an unknown key, so a threat with no detection
            // events keeps only its own resources.
            var threats = Query("SELECT * FROM MSFT_MpThreat").Select(item =>
            {
                var id = Number(item, "ThreatID");
                // Distinct keeps the first spelling it meets: own resources ["C:\a.exe"] plus
                // detections ["c:\A.EXE", "C:\b.exe"] give ["C:\a.exe", "C:\b.exe"].
                return new DefenderThreatSnapshot(id, Value(item, "ThreatName") as string ?? "unknown",
                    (int)Number(item, "SeverityID"), (int)Number(item, "CategoryID"),
                    Flag(item, "IsActive"), Flag(item, "DidThreatExecute"),
                    Resources(item).Concat(detected[id].SelectMany(list => list))
                        .Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
            }).ToArray();
            return new DefenderStatusSnapshot(computer, threats);
        }
        catch (Exception error) when (error is ManagementException or COMException or UnauthorizedAccessException)
        {
            // The three failure kinds collapse into one code, so callers cannot tell them apart.
            throw new NativeStatusUnavailableException("defender_wmi_unavailable");
        }
    }

    /// <summary>
    /// The results are copied into a list before the searcher and its collection are disposed, so
    /// callers can enumerate them afterwards.
    /// </summary>
    private static List<ManagementBaseObject> Query(string query)
    {
        using var searcher = new ManagementObjectSearcher(Scope, query);
        using var results = searcher.Get();
        return results.Cast<ManagementBaseObject>().ToList();
    }

    // Older platforms lack some properties; a missing one reads as false or zero, never as enabled.
    private static object? Value(ManagementBaseObject item, string name) =>
        item.Properties.Cast<PropertyData>().FirstOrDefault(property => property.Name == name)?.Value;

    /// <summary>
    /// Only a boxed true counts; null, false or a value of any other type reads as false.
    /// </summary>
    private static bool Flag(ManagementBaseObject item, string name) => Value(item, name) is true;

    /// <summary>
    /// Convert.ToInt64 accepts the unsigned WMI integer types, so a uint.MaxValue signature age
    /// arrives as 4294967295 and is capped by the caller.
    /// </summary>
    private static long Number(ManagementBaseObject item, string name) => Convert.ToInt64(Value(item, name) ?? 0L);

    /// <summary>
    /// A missing property, or one that is not a string array, yields no resources.
    /// </summary>
    private static string[] Resources(ManagementBaseObject item) => Value(item, "Resources") as string[] ?? [];
}
