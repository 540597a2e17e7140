/*
 * Turns a collected report into findings, a health score and a headline, and returns a copy of the
 * report with these set. Analyze runs a fixed series of checks against the limits in
 * AnalysisThresholds. Each check adds at most one finding, or one per drive or per session. The
 * score and the headline are then derived from the findings alone, and the report is marked
 * partial whenever collection left any warning.
 */
using ZENDADOR.PCSteward.Core.Models;

namespace ZENDADOR.PCSteward.Core.Services;

/// <summary>The thresholds of the analysis, in one place.</summary>
public static class AnalysisThresholds
{
    /// <summary>
    /// Free-space percentages for a ready local drive: below LowFreePercent it is a warning, and
    /// below CriticalFreePercent it is critical.
    /// </summary>
    public const double CriticalFreePercent = 5, LowFreePercent = 12;
    /// <summary>
    /// Use percentages at or above which memory or CPU load is raised, first at attention and then
    /// at warning severity.
    /// </summary>
    public const double MemoryAttentionPercent = 80, MemoryWarningPercent = 90;
    public const double CpuAttentionPercent = 75, CpuWarningPercent = 90;
    /// <summary>
    /// Working set, in MiB, that a disconnected session must hold before it is reported.
    /// </summary>
    public const double DisconnectedSessionMiB = 500;
    /// <summary>Windows' device problem code for a device that was disabled on purpose.</summary>
    public const int DisabledDeviceCode = 22;
}

/// <summary>Derives the findings, the health score and the headline from what a report collected.</summary>
public static class ReportAnalyzer
{
    public static DiagnosticReport Analyze(DiagnosticReport report)
    {
        var findings = new List<DiagnosticFinding>();
        // Only ready drives of kind "Local storage" count, and both limits are strict: 4% free is
        // critical, 8% is a warning, and exactly 12% raises nothing. The drive name in the id
        // keeps one finding per drive distinct.
        foreach (DriveSnapshot drive in report.System.Drives.Where(drive => drive.IsReady && drive.Kind == "Local storage" && drive.FreePercent < AnalysisThresholds.LowFreePercent))
        {
            bool critical = drive.FreePercent < AnalysisThresholds.CriticalFreePercent;
            findings.Add(new($"storage-low-{drive.Name.ToLowerInvariant()}", critical ? FindingSeverity.Critical : FindingSeverity.Warning, "Storage",
                $"{(critical ? "Critical" : "Low")} space on {drive.Name}", $"{drive.Name} has {drive.FreePercent:0.#}% free.",
                $"{drive.FreeGiB:0.0} GiB free of {drive.TotalGiB:0.0} GiB ({drive.FreePercent:0.#}%, {drive.FileSystem}).",
                "Review the Storage page's cleanup candidates and move or remove large files you no longer need.", FindingConfidence.High));
        }
        // Memory and CPU are judged only when PerformanceAvailable is set, which the Windows scan
        // does only after it has read the load. For example, 85% memory gives Attention and 92%
        // gives Warning.
        if (report.PerformanceAvailable && report.System.MemoryUsedPercent >= AnalysisThresholds.MemoryAttentionPercent)
            findings.Add(new("memory-pressure", report.System.MemoryUsedPercent >= AnalysisThresholds.MemoryWarningPercent ? FindingSeverity.Warning : FindingSeverity.Attention,
                "Memory", "Memory pressure", $"{report.System.MemoryUsedPercent:0}% of memory is in use.",
                $"{report.System.MemoryUsedPercent:0.#}% used, {report.System.AvailableMemoryGiB:0.0} GiB available.",
                "Check the Processes page for the families holding the most memory, and close what you do not need.", FindingConfidence.Medium));
        if (report.PerformanceAvailable && report.System.CpuPercent >= AnalysisThresholds.CpuAttentionPercent)
            findings.Add(new("cpu-load", report.System.CpuPercent >= AnalysisThresholds.CpuWarningPercent ? FindingSeverity.Warning : FindingSeverity.Attention,
                "Processor", "High CPU load", $"The processor was {report.System.CpuPercent:0}% busy in this sample.",
                $"{report.System.CpuPercent:0.#}% load across {report.System.LogicalProcessors} logical processors.",
                "Start the Active Monitor to see whether the load lasts, and sort the Processes page by CPU.", FindingConfidence.Low));
        // Only a broker that was detected and reports itself unhealthy yields a finding; an absent
        // broker raises nothing.
        if (report.Broker is { Detected: true, Healthy: false })
            findings.Add(new("broker-unhealthy", FindingSeverity.Warning, "Broker", "Local broker needs attention", $"The local ZENDADOR broker reports \"{report.Broker.Status}\".",
                $"Status {report.Broker.Status}, {report.Broker.ActiveLeases} active leases, {report.Broker.ManagedAvailableMiB:0} MiB managed free.",
                "Check the broker's status and log before starting new GPU work.", FindingConfidence.High));
        if (report.WindowsHealth.RestartPending)
            findings.Add(new("restart-pending", FindingSeverity.Attention, "Windows", "Restart pending", "Windows is waiting for a restart to finish changes.",
                $"Signals: {string.Join(", ", report.WindowsHealth.RestartReasons)}.", "Save your work and restart when convenient.", FindingConfidence.High));
        // Devices with problem code 22 were disabled on purpose, so they are split off into an
        // Info finding instead of counting as errors.
        var errors = report.WindowsHealth.DeviceIssues.Where(device => device.ErrorCode != AnalysisThresholds.DisabledDeviceCode).ToArray();
        var disabled = report.WindowsHealth.DeviceIssues.Where(device => device.ErrorCode == AnalysisThresholds.DisabledDeviceCode).ToArray();
        if (errors.Length > 0)
            findings.Add(new("device-errors", FindingSeverity.Warning, "Devices", "Devices report problems", $"{errors.Length} device(s) report a problem code.",
                string.Join("; ", errors.Select(device => $"{device.Name}: code {device.ErrorCode}")), "Open Device Manager and update or reinstall the named devices' drivers.", FindingConfidence.High));
        if (disabled.Length > 0)
            findings.Add(new("device-disabled", FindingSeverity.Info, "Devices", "Disabled devices", $"{disabled.Length} device(s) are disabled (code 22); this is not an error.",
                string.Join("; ", disabled.Select(device => device.Name)), "No action needed unless you disabled them by mistake.", FindingConfidence.High));
        if (report.Reliability is { } reliability)
        {
            // Every failure kind adds to the total, but only unexpected shutdowns or unresolved
            // update failures raise the finding to Warning. Three crashes alone give Attention,
            // while a single unexpected shutdown gives Warning.
            int failures = reliability.ApplicationCrashCount + reliability.ApplicationHangCount + reliability.UnexpectedShutdownCount + reliability.UnresolvedUpdateFailureCount;
            if (failures > 0)
                findings.Add(new("reliability-failures", reliability.UnexpectedShutdownCount + reliability.UnresolvedUpdateFailureCount > 0 ? FindingSeverity.Warning : FindingSeverity.Attention,
                    "Reliability", "Failures in the last fourteen days", $"Windows recorded {failures} failure(s) in fourteen days.",
                    $"{reliability.ApplicationCrashCount} crashes, {reliability.ApplicationHangCount} hangs, {reliability.UnexpectedShutdownCount} unexpected shutdowns, {reliability.UnresolvedUpdateFailureCount} unresolved update failures.",
                    "Open the Reliability page for the products involved, and retry failed updates.", FindingConfidence.High));
        }
        // One finding is added per disconnected session holding at least DisconnectedSessionMiB;
        // the session id keeps the ids distinct.
        foreach (SessionSnapshot session in report.Sessions.Where(session => session.IsDisconnected && session.WorkingSetMiB >= AnalysisThresholds.DisconnectedSessionMiB))
            findings.Add(new($"session-disconnected-{session.SessionId}", FindingSeverity.Attention, "Sessions", $"Disconnected session of {session.UserName}",
                $"A disconnected session holds {session.WorkingSetMiB:N0} MiB.", $"Session {session.SessionId}: {session.ProcessCount} processes, {session.WorkingSetMiB:N0} MiB working set.",
                "If its apps are not needed, sign the session out from the Sessions page.", FindingConfidence.High));

        // Each Critical costs 30 points, each Warning 15, each Attention 5 and each Info nothing,
        // and the result is floored at 0. One Critical plus one Attention gives 65; four Criticals
        // would give -20, which becomes 0.
        int score = Math.Max(0, 100 - findings.Sum(finding => finding.Severity switch { FindingSeverity.Critical => 30, FindingSeverity.Warning => 15, FindingSeverity.Attention => 5, _ => 0 }));
        // Severity is ordered by its enum values, and the sort is stable, so among findings of
        // equal severity the one added first becomes the headline. For example, a low drive wins
        // over memory pressure.
        DiagnosticFinding? worst = findings.OrderByDescending(finding => finding.Severity).FirstOrDefault();
        // Only the first letter is lower-cased, so names such as C:\ keep their case.
        string worstTitle = worst is null ? string.Empty : $"{worst.Title[..1].ToLowerInvariant()}{worst.Title[1..]}";
        // Critical and Warning name the worst finding, so "Low space on D:" becomes "Needs
        // attention: low space on D:.". Attention counts only the Attention findings. A report
        // with no findings, or with Info findings only, is called free of problems.
        string headline = worst?.Severity switch
        {
            FindingSeverity.Critical => $"Act now: {worstTitle}.",
            FindingSeverity.Warning => $"Needs attention: {worstTitle}.",
            FindingSeverity.Attention => $"Mostly healthy; {findings.Count(finding => finding.Severity == FindingSeverity.Attention)} item(s) worth a look.",
            _ => "No problems found in this sample."
        };
        return report with { Findings = findings, HealthScore = score, Headline = headline, IsPartial = report.CollectionWarnings.Count > 0 };
    }
}
