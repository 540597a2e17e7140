/*
 * Drives the home dashboard page, which shows the shared runtime's latest diagnostic report and
 * lets the user scan, toggle the active monitor and export the report. While the page is loaded it
 * listens to the runtime's report, scan and monitor events and re-renders on the dispatcher
 * thread. Render fills the metric, broker and findings areas from one report. FindingRow objects
 * are kept across renders by finding Id, so a row the user expanded stays expanded when the same
 * finding comes back in a newer report.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;
using EvleVex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvleVex.Pages;

public sealed partial class HomePage
{
    /// <summary>
    /// Holds the rows from the last render, keyed by finding Id with case ignored. Each render
    /// replaces this dictionary, so rows for findings that are no longer shown are dropped along
    /// with their expanded state.
    /// </summary>
    private Dictionary<string, FindingRow> _findingRows = new(StringComparer.OrdinalIgnoreCase);

    public HomePage()
    {
        InitializeComponent();
        Loaded += HomePage_Loaded;
        Unloaded += HomePage_Unloaded;
    }

    private async void HomePage_Loaded(object sender, RoutedEventArgs e)
    {
        // Subscriptions are made on Loaded and removed on Unloaded so that each load/unload cycle
        // stays balanced. The runtime keeps no handlers pointing at a page that is off screen.
        AppRuntime.Current.ReportChanged += Runtime_ReportChanged;
        AppRuntime.Current.ScanStateChanged += Runtime_ScanStateChanged;
        AppRuntime.Current.MonitorStateChanged += Runtime_MonitorStateChanged;
        Render(AppRuntime.Current.Report);

        // A first scan starts on its own only when there is no report yet and none is running.
        // Returning to the page later just shows the existing report.
        if (AppRuntime.Current.Report is null && !AppRuntime.Current.IsScanning)
        {
            await ScanAsync();
        }
    }

    private void HomePage_Unloaded(object sender, RoutedEventArgs e)
    {
        AppRuntime.Current.ReportChanged -= Runtime_ReportChanged;
        AppRuntime.Current.ScanStateChanged -= Runtime_ScanStateChanged;
        AppRuntime.Current.MonitorStateChanged -= Runtime_MonitorStateChanged;
    }

    private void Runtime_ReportChanged(object? sender, EventArgs e)
    {
        // Work is queued to the page's dispatcher so controls are touched on the UI thread,
        // whichever thread raised the event. The report is read when the queued work runs, so the
        // newest report is the one rendered.
        DispatcherQueue.TryEnqueue(() => Render(AppRuntime.Current.Report));
    }

    private void Runtime_ScanStateChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(RenderScanState);
    }

    private void Runtime_MonitorStateChanged(object? sender, EventArgs e)
    {
        DispatcherQueue.TryEnqueue(RenderMonitorState);
    }

    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        await ScanAsync();
    }

    private void MonitorButton_Click(object sender, RoutedEventArgs e)
    {
        if (AppRuntime.Current.AutoRefreshEnabled)
        {
            AppRuntime.Current.StopActiveMonitor();
        }
        else
        {
            AppRuntime.Current.StartActiveMonitor();
        }

        // The button is refreshed right after the toggle, without waiting for the runtime's
        // MonitorStateChanged event.
        RenderMonitorState();
    }

    private void RenderMonitorState()
    {
        bool enabled = AppRuntime.Current.AutoRefreshEnabled;
        MonitorButton.Content = enabled ? "Stop active monitor" : "Start active monitor";
        MonitorButton.BorderBrush = enabled
            ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["StewardAccentBrush"]
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ZENDADORLineBrush"];
        MonitorButton.Foreground = enabled
            ? (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ZENDADORIceBrush"]
            : (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["ZENDADORTextBrush"];
        RenderSampleStatus();
        // The monitor warning is shown only while the monitor is on. Turning the monitor off does
        // not close a warning that is already open.
        if (enabled && AppRuntime.Current.MonitorWarning is { } warning)
        {
            ResultBar.Severity = InfoBarSeverity.Warning;
            ResultBar.Title = "Active Monitor will retry";
            ResultBar.Message = warning;
            ResultBar.IsOpen = true;
        }
    }

    private async Task ScanAsync()
    {
        // The bar is closed first so an old message is not left on screen during a new scan.
        ResultBar.IsOpen = false;
        // The exception is caught because this runs inside async void handlers, where an escaping
        // exception could not be caught by any caller.
        try
        {
            await AppRuntime.Current.ScanAsync();
        }
        catch (Exception exception)
        {
            ResultBar.Severity = InfoBarSeverity.Error;
            ResultBar.Title = "Scan could not finish";
            ResultBar.Message = exception.Message;
            ResultBar.IsOpen = true;
        }
    }

    private async void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        DiagnosticReport? report = AppRuntime.Current.Report;
        // Without a report there is nothing to save, so the click does nothing and no message
        // appears.
        if (report is null)
        {
            return;
        }

        try
        {
            string path = await ReportFileService.SaveAsync(
                report,
                AppRuntime.Current.IncludeIdentifiersInExports);
            ResultBar.Severity = InfoBarSeverity.Success;
            ResultBar.Title = "Private report saved";
            ResultBar.Message = path;
        }
        catch (Exception exception)
        {
            ResultBar.Severity = InfoBarSeverity.Error;
            ResultBar.Title = "Report was not saved";
            ResultBar.Message = exception.Message;
        }

        // The bar is opened once for both outcomes; the branches above only set its content.
        ResultBar.IsOpen = true;
    }

    private async void BundleButton_Click(object sender, RoutedEventArgs e)
    {
        DiagnosticReport? report = AppRuntime.Current.Report;
        if (report is null)
        {
            return;
        }

        try
        {
            string path = await ReportFileService.SaveSupportBundleAsync(
                report,
                AppRuntime.Current.IncludeIdentifiersInExports);
            ResultBar.Severity = InfoBarSeverity.Success;
            ResultBar.Title = "Private support bundle saved";
            ResultBar.Message =
                $"{path} · includes only the current diagnostic report, " +
                "inclusion notice, and integrity manifest";
        }
        catch (Exception exception)
        {
            ResultBar.Severity = InfoBarSeverity.Error;
            ResultBar.Title = "Support bundle was not saved";
            ResultBar.Message = exception.Message;
        }

        ResultBar.IsOpen = true;
    }

    private void RenderScanState()
    {
        bool scanning = AppRuntime.Current.IsScanning;
        RenderMonitorState();
        ScanButton.IsEnabled = !scanning;
        ScanButton.Content = scanning ? "Scanning…" : "Scan this PC";
        ScanProgress.Visibility = scanning ? Visibility.Visible : Visibility.Collapsed;
        // RenderSampleStatus writes the TextBlock only when the text differs, so calling it more
        // than once leaves the text unchanged.
        RenderSampleStatus();
    }

    private void RenderSampleStatus()
    {
        AppRuntime runtime = AppRuntime.Current;
        string text = ScanStatusText.Format(
            runtime.Report,
            runtime.IsScanning,
            runtime.AutoRefreshEnabled,
            runtime.RefreshSeconds,
            runtime.IsDemonstration);
        if (UpdatedText.Text != text)
        {
            UpdatedText.Text = text;
        }
    }

    private void Render(DiagnosticReport? report)
    {
        // Scan and monitor controls are updated even when there is no report yet, and only then
        // does the method return early.
        RenderScanState();
        if (report is null)
        {
            return;
        }

        // A partial report shows "N/A" in place of a score. Its summary joins only the first three
        // collection warnings with spaces: warnings "A.", "B.", "C." and "D." give "PARTIAL SCAN —
        // A. B. C.".
        ScoreText.Text = report.IsPartial ? "N/A" : report.HealthScore.ToString();
        HeadlineText.Text = report.Headline;
        RenderSampleStatus();
        SummaryText.Text = report.IsPartial
            ? "PARTIAL SCAN — " + string.Join(" ", report.CollectionWarnings.Take(3))
            : "Current evidence, not a performance guarantee. Select an issue below for its meaning, exact evidence, confidence, and next step.";
        // The "0" format rounds to a whole number, so a CPU value of 37.6 is shown as "38%".
        CpuText.Text = report.PerformanceAvailable ? $"{report.System.CpuPercent:0}%" : "N/A";
        CpuDetailText.Text = $"{report.System.LogicalProcessors} logical processors";
        MemoryText.Text = report.PerformanceAvailable ? $"{report.System.MemoryUsedPercent:0}%" : "N/A";
        MemoryDetailText.Text = report.PerformanceAvailable
            ? $"{report.System.AvailableMemoryGiB:0.0} GiB available"
            : "Collection unavailable";
        GpuText.Text = report.Gpu.Available ? $"{report.Gpu.UtilizationPercent:0}%" : "N/A";
        GpuDetailText.Text = report.Gpu.Available
            ? $"{report.Gpu.MemoryUsedMiB:0} MiB in use · {report.Gpu.Name}"
            : report.Gpu.Error ?? "No compatible GPU telemetry";
        // "N0" adds group separators in the current culture; under en-US, 1234 processes show as
        // "1,234".
        ProcessText.Text = report.PerformanceAvailable ? report.System.ProcessCount.ToString("N0") : "N/A";
        ProcessDetailText.Text = $"{report.Processes.Count:N0} process families";

        // There are three states: not detected, then healthy, then needs attention. The detail
        // lines below use broker fields only when the broker was detected.
        BrokerStatusText.Text = !report.Broker.Detected
            ? "Not detected"
            : report.Broker.Healthy ? "Healthy" : "Needs attention";
        BrokerDetailText.Text = report.Broker.Detected
            ? $"{report.Broker.Status} · {report.Broker.ActiveLeases} active leases · {report.Broker.ManagedAvailableMiB:0} MiB managed free · {report.Broker.ResponseTime.TotalMilliseconds:0} ms"
            : report.Broker.Error ?? "No local ZENDADOR broker endpoint responded.";
        ParallelStatusText.Text = report.Broker.Detected
            ? ParallelWorkStatus.Label(report.Broker.ParallelWork)
            : "Not checked — broker unavailable";
        ParallelDetailText.Text = report.Broker.Detected
            ? ParallelWorkStatus.Detail(report.Broker.ParallelWork)
            : "Parallel Work could not be checked through the local broker. This does not establish whether the worker service itself is running.";

        // Only findings at Attention severity or above are shown, highest severity first, capped
        // at 12. OrderByDescending is stable, so findings with equal severity keep their report
        // order.
        DiagnosticFinding[] visibleFindings = report.Findings
            .Where(finding => finding.Severity >= FindingSeverity.Attention)
            .OrderByDescending(finding => finding.Severity)
            .Take(12)
            .ToArray();
        var currentRows = new Dictionary<string, FindingRow>(StringComparer.OrdinalIgnoreCase);
        // ToArray runs the Select at once, so every lookup in the old _findingRows happens before
        // that field is replaced below. If two visible findings share an Id, both list positions
        // get the same row object, and it ends up holding the later finding's content.
        FindingRow[] rows = visibleFindings
            .Select(finding =>
            {
                if (!_findingRows.TryGetValue(finding.Id, out FindingRow? row))
                {
                    row = new FindingRow(finding);
                }
                else
                {
                    row.Update(finding);
                }

                currentRows[finding.Id] = row;
                return row;
            })
            .ToArray();
        _findingRows = currentRows;
        FindingsList.ItemsSource = rows;
        FindingsList.Visibility = visibleFindings.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        NoFindingsText.Visibility = visibleFindings.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty-state wording depends on whether the report is partial. When findings are
        // shown, the text is cleared.
        NoFindingsText.Text = visibleFindings.Length == 0
            ? report.IsPartial
                ? "No additional findings in available evidence. Some sources could not be collected."
                : "No attention findings in this sample; this does not rule out intermittent issues."
            : string.Empty;
        // The count compares the filtered list with the full report, for example "3 shown · 20
        // total".
        FindingCountText.Text = $"{visibleFindings.Length} shown · {report.Findings.Count} total";
        // The export buttons are enabled only once a report has been rendered.
        ExportButton.IsEnabled = true;
        BundleButton.IsEnabled = true;
    }

    /// <summary>
    /// Acts as a bindable view model for one finding in the list. Its Id is fixed at construction,
    /// while Update can swap in all the displayed text from a newer copy of the same finding.
    /// </summary>
    private sealed class FindingRow : INotifyPropertyChanged
    {
        private bool _isExpanded;

        public FindingRow(DiagnosticFinding finding)
        {
            Id = finding.Id;
            Update(finding);
        }

        public string Id { get; }

        public bool IsExpanded
        {
            get => _isExpanded;
            set
            {
                // Notifying only on a real change keeps bindings from reacting to writes of the
                // same value.
                if (_isExpanded == value)
                {
                    return;
                }

                _isExpanded = value;
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        public string Severity { get; private set; } = string.Empty;
        public string Category { get; private set; } = string.Empty;
        public string Title { get; private set; } = string.Empty;
        public string Summary { get; private set; } = string.Empty;
        public string Evidence { get; private set; } = string.Empty;
        public string Recommendation { get; private set; } = string.Empty;
        public string SeverityExplanation { get; private set; } = string.Empty;
        public string ConfidenceExplanation { get; private set; } = string.Empty;
        public string ScopeClarification { get; private set; } = string.Empty;
        public string TechnicalReference { get; private set; } = string.Empty;

        public void Update(DiagnosticFinding finding)
        {
            // Explanation text comes from FindingExplanationService, based on the finding's
            // details.
            FindingExplanation explanation = FindingExplanationService.Explain(finding);
            Severity = finding.Severity.ToString();
            // Upper-invariant casing makes the category label look the same in every culture.
            Category = finding.Category.ToUpperInvariant();
            Title = finding.Title;
            Summary = finding.Summary;
            Evidence = finding.Evidence;
            Recommendation = finding.Recommendation;
            SeverityExplanation = explanation.SeverityExplanation;
            ConfidenceExplanation = explanation.ConfidenceExplanation;
            ScopeClarification = explanation.ScopeClarification;
            // An Id of "cpu-high" with High confidence gives "Finding reference: cpu-high · High
            // confidence".
            TechnicalReference =
                $"Finding reference: {finding.Id} · {finding.Confidence} confidence";
            // An empty property name tells bindings that every property may have changed, so one
            // notification refreshes all the text fields at once.
            OnPropertyChanged(string.Empty);
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling member's name when no name is passed; both calls
        /// here pass one explicitly.
        /// </summary>
        private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
