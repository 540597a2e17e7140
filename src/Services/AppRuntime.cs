using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;

namespace EvleVex.Services;

/// <summary>
/// The app's one runtime: the current report, the scan, the Active Monitor and the settings the
/// pages share. Its events may be raised off the UI thread.
/// </summary>
public sealed class AppRuntime
{
    private readonly Func<CancellationToken, Task<DiagnosticReport>> _collect;
    private readonly object _gate = new();
    private Task? _scan;
    private CancellationTokenSource? _monitor;

    public AppRuntime(Func<CancellationToken, Task<DiagnosticReport>>? collect = null) =>
        _collect = collect ?? new DiagnosticScanner().CaptureAsync;

    public static AppRuntime Current { get; } = new();

    /// <summary>The folder of the app's private files: EVLEVEX_DATA, else the user's local application data.</summary>
    public static string DataFolder => Environment.GetEnvironmentVariable("EVLEVEX_DATA") is { Length: > 0 } folder ? folder
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvleVex");

    public bool IsDemonstration { get; set; }
    public bool StartOnFleet { get; set; }
    public DiagnosticReport? Report { get; private set; }
    public bool IsScanning { get; private set; }
    public bool AutoRefreshEnabled => _monitor is not null;
    public int RefreshSeconds { get; set; } = 10;
    public bool IncludeIdentifiersInExports { get; set; }
    public string? MonitorWarning { get; private set; }
    public CleanupController Cleanup { get; } = new();
    public ThermalProbe ThermalProbe { get; } = new();

    public event EventHandler? ReportChanged, ScanStateChanged, MonitorStateChanged;

    /// <summary>One scan at a time: a call during a scan waits for that scan.</summary>
    public Task ScanAsync()
    {
        lock (_gate)
            return _scan is { IsCompleted: false } ? _scan : _scan = RunScanAsync();
    }

    private async Task RunScanAsync()
    {
        IsScanning = true;
        ScanStateChanged?.Invoke(this, EventArgs.Empty);
        try
        {
            // Demonstration mode reads nothing of this PC.
            DiagnosticReport collected = IsDemonstration ? DemonstrationData.Report() : await _collect(CancellationToken.None);
            Report = ReportAnalyzer.Analyze(collected);
            ReportChanged?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsScanning = false;
            ScanStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void StartActiveMonitor()
    {
        CancellationTokenSource monitor;
        lock (_gate)
        {
            if (_monitor is not null) return;
            _monitor = monitor = new();
        }
        MonitorStateChanged?.Invoke(this, EventArgs.Empty);
        _ = MonitorAsync(monitor.Token);
    }

    public void StopActiveMonitor()
    {
        lock (_gate)
        {
            if (_monitor is null) return;
            _monitor.Cancel();
            _monitor = null;
        }
        MonitorStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>A sample every RefreshSeconds; a failed one is reported and retried at the next interval.</summary>
    private async Task MonitorAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            string? warning = null;
            try { await ScanAsync(); }
            catch (Exception exception) { warning = $"The last sample failed ({exception.Message}); the next is in {RefreshSeconds} seconds."; }
            if (token.IsCancellationRequested) return;
            if (warning != MonitorWarning)
            {
                MonitorWarning = warning;
                MonitorStateChanged?.Invoke(this, EventArgs.Empty);
            }
            try { await Task.Delay(TimeSpan.FromSeconds(RefreshSeconds), token); }
            catch (OperationCanceledException) { return; }
        }
    }
}
