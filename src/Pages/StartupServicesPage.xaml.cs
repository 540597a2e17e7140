/*
 * Shows a searchable, read-only list of startup entries and services from the runtime's current
 * report. Render rebuilds both lists when the page loads, when the report changes, when the search
 * text changes and after a refresh scan. Startup entries are matched to running processes by
 * executable name, and the page listens to ReportChanged only while it is loaded.
 */
using ZENDADOR.PCSteward.Core.Models;
using EvleVex.Services;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;
using System.IO;
using System.Linq;
namespace EvleVex.Pages;
public sealed partial class StartupServicesPage : Page
{
    public StartupServicesPage() { InitializeComponent(); Loaded += StartupServicesPage_Loaded; Unloaded += StartupServicesPage_Unloaded; }
    private void StartupServicesPage_Loaded(object sender, RoutedEventArgs e) { AppRuntime.Current.ReportChanged += Runtime_ReportChanged; Render(); }
    /// <summary>
    /// Unsubscribing on unload stops the shared runtime from re-rendering a page that is no longer
    /// shown.
    /// </summary>
    private void StartupServicesPage_Unloaded(object sender, RoutedEventArgs e) => AppRuntime.Current.ReportChanged -= Runtime_ReportChanged;
    /// <summary>
    /// Render is queued on this page's dispatcher so it updates the controls from the UI thread,
    /// whatever thread raises the event.
    /// </summary>
    private void Runtime_ReportChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Normal, Render);
    private void Render()
    {
        var report = AppRuntime.Current.Report;
        // With no report yet, the lists keep what they last showed.
        if (report is null) return;
        var search = SearchBox.Text?.Trim() ?? string.Empty;
        // Only the first process of each normalized name is kept, so names that differ only in
        // case, folder or extension become one entry.
        var processGroups = report.Processes.GroupBy(item => NormalizeExecutable(item.Name), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.First(), StringComparer.OrdinalIgnoreCase);
        // An empty search matches every entry, because Contains with an empty string is true.
        var startupRows = report.StartupItems.Where(item => string.Join(' ', item.Name, item.ExecutableName, item.Location, item.User).Contains(search, StringComparison.OrdinalIgnoreCase))
            .Select(item => {
                processGroups.TryGetValue(NormalizeExecutable(item.ExecutableName), out var process);
                return new StartupRow(item.Name, item.ExecutableName, item.Location, item.User, process is null ? "Not running" : $"{process.Count:N0} proc · {process.WorkingSetMiB:N0} MiB");
            }).ToArray();
        var serviceRows = report.Services.Where(item => string.Join(' ', item.Name, item.DisplayName, item.ExecutableName, item.State, item.StartMode, item.StartAccount).Contains(search, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.State.Equals("Running", StringComparison.OrdinalIgnoreCase)).ThenBy(item => item.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(item => new ServiceRow(item.Name, item.DisplayName, item.ExecutableName, item.State, item.StartMode, item.StartAccount)).ToArray();
        StartupList.ItemsSource = startupRows;
        ServiceList.ItemsSource = serviceRows;
        NoStartupText.Visibility = startupRows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        NoServicesText.Visibility = serviceRows.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The counts come from the whole report, so they do not change with the search.
        SummaryText.Text = $"{report.StartupItems.Count:N0} startup entries · {report.Services.Count(service => service.State.Equals("Running", StringComparison.OrdinalIgnoreCase)):N0} running services · read-only inventory";
    }
    private void SearchBox_TextChanged(object sender, Microsoft.UI.Xaml.Controls.TextChangedEventArgs e) => Render();
    private void Pivot_SelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e) { }
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await PageOperationService.RunAsync(this, "Inventory refresh could not finish", async () => { await AppRuntime.Current.ScanAsync(); Render(); });
    /// <summary>
    /// For example, C:\Tools\Agent.EXE becomes Agent, and null becomes an empty string.
    /// </summary>
    private static string NormalizeExecutable(string value) => Path.GetFileNameWithoutExtension(value ?? string.Empty).Trim();
    private sealed record StartupRow(string Name, string Executable, string Location, string User, string Activity);
    private sealed record ServiceRow(string Name, string DisplayName, string Executable, string State, string StartMode, string Account);
}
