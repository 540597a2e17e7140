/*
 * Tests AppRuntime scanning through the capture delegate it is built with. One test runs a real
 * DiagnosticScanner on this machine. The others pass delegates that count calls, hold a scan open,
 * throw once, or throw always. Together they cover concurrent scans sharing one capture, monitor
 * warnings that are set and then cleared, and demonstration mode skipping the delegate entirely.
 */
using System.Diagnostics;
using EvleVex.Services;
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;

namespace EvleVex.Tests;

public class ScanTests
{
    [Fact]
    public async Task ScanHereReadsThisMachinesProcessesAndDrivesAndWarnsForEachWindowsSource()
    {
        // The broker probe points at a loopback port that nothing listens on, so no broker
        // answers.
        var runtime = new AppRuntime(new DiagnosticScanner(new BrokerProbe($"http://127.0.0.1:{TestSupport.FreePort()}/")).CaptureAsync);
        await runtime.ScanAsync();

        DiagnosticReport report = runtime.Report!;
        string self = Process.GetCurrentProcess().ProcessName;
        ProcessGroupSnapshot own = Assert.Single(report.Processes, group => group.Name == self);
        Assert.True(own.WorkingSetMiB > 0 && own.ThreadCount > 0);
        Assert.Contains(report.System.Drives, drive => drive.IsReady && drive.TotalGiB > 0);
        // These assertions expect a host other than Windows, where each of these nine sources adds
        // a warning of the form "Source: ... only on Windows".
        foreach (string source in new[] { "CPU and memory load", "Signatures", "Sessions", "Scheduled tasks", "Startup items", "Services", "Windows health", "Reliability", "GPU telemetry" })
            Assert.Contains(report.CollectionWarnings, warning => warning.StartsWith(source + ":") && warning.Contains("only on Windows"));
        Assert.True(report.IsPartial);
        Assert.False(report.PerformanceAvailable);
        Assert.Same(WindowsHealthSnapshot.Empty, report.WindowsHealth);
        Assert.Null(report.Reliability);
        Assert.Empty(report.Sessions);
    }

    [Fact]
    public async Task ASecondScanDuringAScanWaitsForItInsteadOfStartingAnother()
    {
        int calls = 0;
        var release = new TaskCompletionSource<DiagnosticReport>();
        // The delegate counts its calls and returns a task that stays pending until release is
        // completed.
        var runtime = new AppRuntime(_ => { calls++; return release.Task; });
        var states = new List<bool>();
        runtime.ScanStateChanged += (_, _) => states.Add(runtime.IsScanning);

        // Both scans start while the first capture is still pending.
        Task first = runtime.ScanAsync(), second = runtime.ScanAsync();
        Assert.True(runtime.IsScanning);
        Assert.False(second.IsCompleted);
        release.SetResult(new DiagnosticReport());
        await Task.WhenAll(first, second);

        Assert.Equal(1, calls);
        // The two calls shared one capture, so the scan state changed once to true and once to
        // false.
        Assert.Equal([true, false], states);
        Assert.NotNull(runtime.Report);
        // Once the shared scan has finished, a new call captures again.
        await runtime.ScanAsync();
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task AFailedMonitorSampleSetsTheWarningAndALaterGoodOneClearsIt()
    {
        int calls = 0;
        // Only the first call throws, because ++calls makes it 1; later calls return an empty
        // report.
        var runtime = new AppRuntime(_ => ++calls == 1 ? throw new IOException("sensor busy") : Task.FromResult(new DiagnosticReport())) { RefreshSeconds = 2 };
        await Assert.ThrowsAsync<IOException>(runtime.ScanAsync);
        // Resetting the counter makes the monitor's first sample throw again, while its second
        // succeeds.
        calls = 0;

        runtime.StartActiveMonitor();
        Assert.True(runtime.AutoRefreshEnabled);
        // With RefreshSeconds at 2, the failing sample and the following good one should both
        // arrive within the default ten-second wait.
        await TestSupport.WaitUntil(() => runtime.MonitorWarning is not null);
        Assert.Contains("sensor busy", runtime.MonitorWarning);
        await TestSupport.WaitUntil(() => runtime.MonitorWarning is null);
        Assert.NotNull(runtime.Report);
        runtime.StopActiveMonitor();
        Assert.False(runtime.AutoRefreshEnabled);
    }

    [Fact]
    public async Task DemonstrationModeReadsNothingOfThisPc()
    {
        // The delegate throws, so the scan succeeds only if demonstration mode never calls it.
        var runtime = new AppRuntime(_ => throw new InvalidOperationException("this PC was read")) { IsDemonstration = true };
        await runtime.ScanAsync();

        DiagnosticReport report = runtime.Report!;
        Assert.Empty(report.CollectionWarnings);
        Assert.Contains(report.System.Drives, drive => drive.Kind == "Virtual or cloud drive");
        Assert.Contains(report.Sessions, session => session.IsDisconnected);
        Assert.Contains(report.WindowsHealth.DeviceIssues, device => device.ErrorCode == 22);
        Assert.Contains(report.Findings, finding => finding.Id.StartsWith("storage-low-"));
        Assert.DoesNotContain(report.Processes, group => group.Name == Process.GetCurrentProcess().ProcessName);
    }
}
