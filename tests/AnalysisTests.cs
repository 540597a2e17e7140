/*
 * Exercises ReportAnalyzer's findings, score and headline, and the explanation texts. It also
 * checks the status line and the reliability display state. Each test starts from Healthy, a
 * report that yields no findings, and changes one part with a `with` copy, so any finding comes
 * from that part alone.
 */
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;

namespace EvleVex.Tests;

public class AnalysisTests
{
    private static DiagnosticReport Healthy => new() { PerformanceAvailable = true, System = new SystemSnapshot { CpuPercent = 10, MemoryUsedPercent = 40, LogicalProcessors = 8 } };

    /// <summary>
    /// SingleOrDefault throws when two findings share the prefix, so a duplicated finding fails the
    /// test here rather than passing unnoticed.
    /// </summary>
    private static DiagnosticFinding? Find(DiagnosticReport report, string idPrefix) =>
        ReportAnalyzer.Analyze(report).Findings.SingleOrDefault(finding => finding.Id.StartsWith(idPrefix));

    [Theory]
    [InlineData("Local storage", 4.9, FindingSeverity.Critical)]
    [InlineData("Local storage", 5, FindingSeverity.Warning)]
    [InlineData("Local storage", 11.9, FindingSeverity.Warning)]
    [InlineData("Local storage", 12, null)]
    [InlineData("Virtual or cloud drive", 1, null)]
    public void LowLocalSpaceIsCriticalUnderFiveAndLowUnderTwelvePercentOnLocalDrivesOnly(string kind, double freePercent, FindingSeverity? expected)
    {
        // Only the kind and the free percent vary. The rows place the edges: 4.9 is Critical, 5
        // and 11.9 are Warning, and 12 gives nothing. A non-local kind gets no finding even at 1%
        // free.
        var report = Healthy with { System = Healthy.System with { Drives = [new("C:\\", "", "NTFS", kind, "", freePercent, 10, 100, true)] } };
        Assert.Equal(expected, Find(report, "storage-low-")?.Severity);
    }

    [Theory]
    [InlineData(79.9, 74.9, null, null)]
    [InlineData(80, 75, FindingSeverity.Attention, FindingSeverity.Attention)]
    [InlineData(90, 90, FindingSeverity.Warning, FindingSeverity.Warning)]
    public void MemoryAndCpuLoadAreRatedAtTheirThresholds(double memory, double cpu, FindingSeverity? memorySeverity, FindingSeverity? cpuSeverity)
    {
        // Memory at 80 and CPU at 75 are Attention, 90 is Warning, and values just below those
        // give nothing. Turning PerformanceAvailable off drops the memory finding.
        var report = Healthy with { System = Healthy.System with { MemoryUsedPercent = memory, CpuPercent = cpu } };
        Assert.Equal(memorySeverity, Find(report, "memory-pressure")?.Severity);
        Assert.Equal(cpuSeverity, Find(report, "cpu-load")?.Severity);
        Assert.Null(Find(report with { PerformanceAvailable = false }, "memory-pressure"));
    }

    [Fact]
    public void BrokerRestartDevicesReliabilityAndSessionsGiveTheirFindings()
    {
        // Each part triggers its own finding. Session 3 differs from session 2 only in two numbers
        // (2 against 9, 499.9 against 500) and gets no finding; the active console session gets
        // none either.
        var report = Healthy with
        {
            Broker = new BrokerSnapshot(true, false, "Degraded"),
            WindowsHealth = new WindowsHealthSnapshot { RestartPending = true, RestartReasons = ["Windows Update"], DeviceIssues = [new("Serial", "Disabled", 22)] },
            Reliability = new ReliabilitySnapshot(1, 0, 0, 0, []),
            Sessions = [new(2, "guest", "", "Disconnected", false, true, 9, 500), new(3, "other", "", "Disconnected", false, true, 2, 499.9), new(1, "me", "Console", "Active", true, false, 90, 4000)]
        };
        Assert.Equal(FindingSeverity.Warning, Find(report, "broker-unhealthy")!.Severity);
        Assert.Null(Find(report with { Broker = new BrokerSnapshot() }, "broker-unhealthy"));
        Assert.Equal(FindingSeverity.Attention, Find(report, "restart-pending")!.Severity);
        // Code 22 is a disabled device, not an error.
        Assert.Null(Find(report, "device-errors"));
        Assert.Equal(FindingSeverity.Info, Find(report, "device-disabled")!.Severity);
        // A device listed as "Error" with code 43 gives a Warning under device-errors, unlike the
        // disabled code 22.
        Assert.Equal(FindingSeverity.Warning, Find(report with { WindowsHealth = report.WindowsHealth with { DeviceIssues = [new("Bluetooth", "Error", 43)] } }, "device-errors")!.Severity);
        Assert.Equal(FindingSeverity.Attention, Find(report, "reliability-failures")!.Severity);
        // The same count of 1 rates Attention in the first position but Warning in the third.
        Assert.Equal(FindingSeverity.Warning, Find(report with { Reliability = new ReliabilitySnapshot(0, 0, 1, 0, []) }, "reliability-failures")!.Severity);
        // Exactly one Sessions finding is expected, and its id ends in the session number 2.
        Assert.Equal("session-disconnected-2", Assert.Single(ReportAnalyzer.Analyze(report).Findings, finding => finding.Category == "Sessions").Id);
    }

    [Fact]
    public void ScoreHeadlineAndPartialFollowTheFindingsAndWarnings()
    {
        DiagnosticReport clean = ReportAnalyzer.Analyze(Healthy);
        Assert.Equal((100, "No problems found in this sample.", false), (clean.HealthScore, clean.Headline, clean.IsPartial));

        var low = Healthy with { CollectionWarnings = ["Services: access denied"], System = Healthy.System with { MemoryUsedPercent = 95, Drives = [new("C:\\", "", "NTFS", "Local storage", "", 3, 1, 100, true)] } };
        DiagnosticReport analysed = ReportAnalyzer.Analyze(low);
        // Worked score: 100 − 30 for the Critical space finding (3% free) − 15 for memory at 95%,
        // which rates Warning = 55. The headline names the critical drive, and the collection
        // warning marks the report partial.
        Assert.Equal(100 - 30 - 15, analysed.HealthScore);
        Assert.Equal("Act now: critical space on C:\\.", analysed.Headline);
        Assert.True(analysed.IsPartial);
        // Re-analysing an analysed report yields the same finding ids, so findings do not pile up
        // on a second pass.
        Assert.Equal(ReportAnalyzer.Analyze(analysed).Findings.Select(finding => finding.Id), analysed.Findings.Select(finding => finding.Id));
    }

    [Fact]
    public void ExplanationsDifferBySeverityAndConfidence()
    {
        var finding = new DiagnosticFinding("x", FindingSeverity.Info, "Storage", "t", "s", "e", "r", FindingConfidence.Low);
        // All four severities and all three confidences map to distinct explanation texts.
        Assert.Equal(4, Enum.GetValues<FindingSeverity>().Select(severity => FindingExplanationService.Explain(finding with { Severity = severity }).SeverityExplanation).Distinct().Count());
        Assert.Equal(3, Enum.GetValues<FindingConfidence>().Select(confidence => FindingExplanationService.Explain(finding with { Confidence = confidence }).ConfidenceExplanation).Distinct().Count());
        Assert.StartsWith("Critical", FindingExplanationService.Explain(finding with { Severity = FindingSeverity.Critical }).SeverityExplanation);
        // The category "Storage" is expected to appear in lower case in the scope text.
        Assert.Contains("storage", FindingExplanationService.Explain(finding).ScopeClarification);
    }

    [Fact]
    public void StatusLineTellsScanningMonitoringLastSampleAndDemonstration()
    {
        var report = new DiagnosticReport { CapturedAt = new DateTimeOffset(2026, 12, 14, 15, 4, 5, TimeSpan.Zero) };
        // The expected time uses the same "h:mm:ss tt" pattern, so the assertions hold at any
        // clock value.
        string time = report.CapturedAt.ToString("h:mm:ss tt");
        // The arguments, going by these cases, are: the report, scanning, Active Monitor on, the
        // interval in seconds, and demonstration. Scanning with no monitor reads "Scanning this
        // PC…".
        Assert.Equal("Scanning this PC…", ScanStatusText.Format(report, true, false, 5, false));
        Assert.Equal("Active Monitor measuring…", ScanStatusText.Format(report, true, true, 5, false));
        Assert.Equal("Not scanned yet", ScanStatusText.Format(null, false, false, 5, false));
        Assert.Equal($"Active Monitor every 30s · last sample {time}", ScanStatusText.Format(report, false, true, 30, false));
        Assert.Equal($"DEMONSTRATION DATA · Last sample {time} · Active Monitor off", ScanStatusText.Format(report, false, false, 5, true));
    }

    [Fact]
    public void ReliabilityStateTellsNoSampleAPartialSampleAndAFullOne()
    {
        var sample = new ReliabilitySnapshot(0, 0, 0, 0, []);
        // With no sample, a "Reliability:" warning becomes the message. With a sample, only a
        // warning starting "Reliability:" sets Warning; a "Services:" warning is ignored.
        Assert.Equal((false, false), (ReliabilityDisplayState.From(null, null).Available, ReliabilityDisplayState.From(null, null).Warning));
        var missing = ReliabilityDisplayState.From(null, ["Reliability: access denied"]);
        Assert.Equal((false, true, "Reliability: access denied"), (missing.Available, missing.Warning, missing.Message));
        Assert.Equal((true, true), (ReliabilityDisplayState.From(sample, ["Reliability: records cut short"]).Available, ReliabilityDisplayState.From(sample, ["Reliability: records cut short"]).Warning));
        Assert.Equal((true, false), (ReliabilityDisplayState.From(sample, ["Services: denied"]).Available, ReliabilityDisplayState.From(sample, ["Services: denied"]).Warning));
    }
}
