/*
 * Shows the current report's reliability counts and event list, and redraws when the shared
 * runtime signals a report change, the filter changes or a refresh scan finishes. Each redraw goes
 * through Render, which reads the report afresh, so no page state is cached between calls. The
 * change handler is attached on Loaded and removed on Unloaded, so it is only subscribed while the
 * page is shown.
 */
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;
using EvleVex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
namespace EvleVex.Pages;
public sealed partial class ReliabilityPage : Page
{
    public ReliabilityPage() { InitializeComponent(); Loaded += (_,_) => { AppRuntime.Current.ReportChanged += OnReportChanged; Render(); }; Unloaded += (_,_) => AppRuntime.Current.ReportChanged -= OnReportChanged; }
    /// <summary>
    /// The event may be raised off the UI thread, so Render is queued on the page's dispatcher
    /// rather than called directly.
    /// </summary>
    private void OnReportChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(Render);
    private void Render()
    {
        var report = AppRuntime.Current.Report;
        var snapshot = report?.Reliability; var state = ReliabilityDisplayState.From(snapshot, report?.CollectionWarnings);
        ReliabilityNote.Severity = state.Warning ? InfoBarSeverity.Warning : InfoBarSeverity.Informational; ReliabilityNote.Title = state.Title; ReliabilityNote.Message = state.Message;
        // An unavailable state or a missing snapshot sets every count to a dash and clears the
        // list, so figures from an earlier report are not left on screen.
        if (!state.Available || snapshot == null)
        {
            CrashText.Text = HangText.Text = ShutdownText.Text = UpdateFailureText.Text = "—"; EventList.ItemsSource = null; CountText.Text = "No current reliability sample";
            EmptyText.Text = "Reliability history is unavailable, not a confirmed absence of failures."; EmptyText.Visibility = Visibility.Visible; return;
        }
        CrashText.Text = snapshot.ApplicationCrashCount.ToString("N0"); HangText.Text = snapshot.ApplicationHangCount.ToString("N0");
        ShutdownText.Text = snapshot.UnexpectedShutdownCount.ToString("N0"); UpdateFailureText.Text = snapshot.UnresolvedUpdateFailureCount.ToString("N0");
        // With no selection or no tag, the filter falls back to "all", which matches neither
        // branch below, so every event is kept.
        var filter = (FilterBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "all"; IEnumerable<ReliabilityEventSnapshot> events = snapshot.Events;
        // Both filters compare exact, case-sensitive strings.
        if (filter == "failures") events = events.Where(item => item.Outcome == "Failure"); if (filter == "updates") events = events.Where(item => item.Kind == "Update");
        var rows = events.Select(item => new ReliabilityRow(item.OccurredAt.ToString("MMM d · h:mm tt"), item.Kind, item.Outcome, item.Product, item.Detail)).ToArray();
        // When warnings exist, an empty list is not presented as a clean history.
        EventList.ItemsSource = rows; EmptyText.Text = state.Warning ? "No matching events were collected; review the limitations above." : "Windows did not report any matching events in the retained fourteen-day history.";
        // The count compares filtered rows with all events, e.g. "3 shown · 12 relevant records".
        EmptyText.Visibility = rows.Length == 0 ? Visibility.Visible : Visibility.Collapsed; CountText.Text = $"{rows.Length:N0} shown · {snapshot.Events.Count:N0} relevant records";
    }
    /// <summary>
    /// Skips selection changes raised before the page has loaded; Loaded renders anyway.
    /// </summary>
    private void FilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e) { if (IsLoaded) Render(); }
    /// <summary>
    /// Render runs only after ScanAsync completes, inside the operation handed to RunAsync with its
    /// failure title.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e) => await PageOperationService.RunAsync(this, "Reliability refresh could not finish", async () => { await AppRuntime.Current.ScanAsync(); Render(); });
    private sealed record ReliabilityRow(string When, string Kind, string Outcome, string Product, string Detail);
}
