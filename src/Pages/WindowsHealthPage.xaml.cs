/*
 * Shows the Windows health part of the shared scan report: the product and build, whether a
 * restart is pending, the last update, uptime, battery and device errors. While the page is
 * loaded, it listens to the runtime's report-changed event and redraws on the UI thread. The
 * refresh button runs a new scan and then redraws directly. Render reads only the current report
 * and overwrites each control, so calling it repeatedly is harmless.
 */
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;
using EvleVex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System;
using System.Linq;

namespace EvleVex.Pages;

public sealed partial class WindowsHealthPage : Microsoft.UI.Xaml.Controls.Page
{
    public WindowsHealthPage()
    {
        InitializeComponent();
        // The page subscribes on Loaded and unsubscribes on Unloaded, so the long-lived runtime
        // does not keep this page after navigation away. The Render call on load shows any report
        // that was scanned earlier.
        Loaded += delegate
        {
            AppRuntime.Current.ReportChanged += OnReportChanged;
            Render();
        };
        Unloaded += delegate { AppRuntime.Current.ReportChanged -= OnReportChanged; };
    }

    /// <summary>
    /// Controls can only be changed on the UI thread, so the redraw is queued on the page's
    /// dispatcher instead of running in the event handler.
    /// </summary>
    private void OnReportChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(Render);

    private void Render()
    {
        var report = AppRuntime.Current.Report;
        // If there is no report or the snapshot is empty, the controls keep whatever they last
        // showed.
        if (report is null || report.WindowsHealth == WindowsHealthSnapshot.Empty)
        {
            return;
        }

        var windows = report.WindowsHealth;
        WindowsText.Text = string.IsNullOrWhiteSpace(windows.ProductName) ? "Windows" : windows.ProductName;
        BuildText.Text = $"Version {windows.DisplayVersion} · build {windows.BuildNumber}";
        RestartText.Text = windows.RestartPending ? "Pending" : "Not pending";
        RestartText.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[windows.RestartPending ? "ZENDADORAmberBrush" : "ZENDADORGreenBrush"];
        RestartDetailText.Text = windows.RestartPending ? string.Join(", ", windows.RestartReasons) : "No Windows restart signal was found.";
        UpdateText.Text = windows.LastSuccessfulUpdate?.ToString("MMM d, yyyy") ?? "Not reported";
        // Uptime switches units at one day: 36 hours shows as "1.5 days" and 5.5 hours shows as
        // "5.5 hours".
        UptimeText.Text = report.System.Uptime.TotalDays >= 1
            ? $"{report.System.Uptime.TotalDays:0.0} days"
            : $"{report.System.Uptime.TotalHours:0.0} hours";
        BootText.Text = windows.LastBootAt is { } boot ? $"Started {boot:MMM d, h:mm tt}" : "Boot time was not available.";

        BatteryText.Text = windows.Battery.Present
            ? windows.Battery.ChargePercent is { } percent ? $"{percent:0}%" : "Detected"
            : "No battery";
        BatteryDetailText.Text = windows.Battery.Status;

        // Devices with the disabled code are counted separately from real errors. For example,
        // three entries with one disabled show "2" errors and one disabled entry.
        var activeIssues = windows.DeviceIssues.Count(device => device.ErrorCode != AnalysisThresholds.DisabledDeviceCode);
        var disabledDevices = windows.DeviceIssues.Count(device => device.ErrorCode == AnalysisThresholds.DisabledDeviceCode);
        DeviceCountText.Text = activeIssues == 0 ? "No errors" : activeIssues.ToString("N0");
        DeviceDetailText.Text = disabledDevices == 0
            ? "No intentionally disabled devices reported."
            : $"{disabledDevices:N0} additional device entries are disabled (code 22).";
        // The list still shows every entry, including the disabled ones, whose status is replaced
        // by "Disabled".
        DeviceList.ItemsSource = windows.DeviceIssues
            .Select(device => new DeviceRow(
                device.Name,
                device.ErrorCode == AnalysisThresholds.DisabledDeviceCode ? "Disabled" : device.Status,
                $"Code {device.ErrorCode}"))
            .ToArray();
        NoDevicesText.Visibility = windows.DeviceIssues.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // The note is raised to a warning while the scan reports gaps, and set back to its
        // informational state by a later scan that reports none.
        if (windows.Warnings.Count > 0)
        {
            HealthNote.Severity = InfoBarSeverity.Warning;
            HealthNote.Title = "Some Windows health evidence was unavailable";
            HealthNote.Message = string.Join(" ", windows.Warnings);
        }
        else
        {
            HealthNote.Severity = InfoBarSeverity.Informational;
            HealthNote.Title = "Windows health";
            HealthNote.Message = $"Collected {report.CapturedAt:MMM d, h:mm tt}.";
        }
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
    {
        // Render follows the awaited scan, so it draws the new report only after ScanAsync
        // finishes without throwing.
        await PageOperationService.RunAsync(this, "Windows health refresh could not finish", async () =>
        {
            await AppRuntime.Current.ScanAsync();
            Render();
        });
    }

    /// <summary>
    /// Display shape for the device list, with the status already mapped and the error code
    /// formatted as text.
    /// </summary>
    private sealed record DeviceRow(string Name, string Status, string Code);
}
