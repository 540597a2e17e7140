/*
 * Shows the scheduled tasks from the current app report as a searchable, filterable list and lets
 * the user enable or disable one selected task. Render rebuilds every row from
 * AppRuntime.Current.Report when the page loads, when the report changes, when search or filter
 * input changes, and after a scan. On selection, TaskSafetyPolicy.CanChange decides whether the
 * toggle button is usable. The click handler checks the policy again, asks for confirmation, calls
 * SystemActionService, shows its journal result, then rescans.
 */
using System.Linq;
using System;
using ZENDADOR.PCSteward.Core.Services;
using EvleVex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvleVex.Pages;

public sealed partial class ScheduledTasksPage : Page
{
    private readonly SystemActionService _actions = new();

    public ScheduledTasksPage()
    {
        InitializeComponent();
        // Subscribing on Loaded and removing on Unloaded ties the runtime event to the page's
        // visible lifetime; the first Render fills the list at once.
        Loaded += (_, _) => { AppRuntime.Current.ReportChanged += OnReportChanged; Render(); };
        Unloaded += (_, _) => AppRuntime.Current.ReportChanged -= OnReportChanged;
    }

    /// <summary>
    /// Render sets controls, so it is queued on the page's dispatcher queue instead of running
    /// inside the event raiser.
    /// </summary>
    private void OnReportChanged(object? sender, EventArgs e) => DispatcherQueue.TryEnqueue(Render);

    private void Render()
    {
        // With no report yet, the list and both counts are empty or zero.
        var tasks = AppRuntime.Current.Report?.ScheduledTasks ?? [];
        var search = SearchBox.Text?.Trim() ?? string.Empty;
        var selected = FilterBox.SelectedItem as ComboBoxItem;
        var filter = selected?.Tag?.ToString() ?? "all";
        // A blank search keeps every task; otherwise the text may appear in any of the four joined
        // fields, ignoring case.
        var filtered = tasks.Where(item => string.IsNullOrWhiteSpace(search) ||
            string.Join(' ', item.Name, item.Path, item.Principal, item.TriggerSummary)
            .Contains(search, StringComparison.OrdinalIgnoreCase));
        // A missing or unknown tag falls through to no filtering. "frequent" is only a text test
        // on the trigger summary.
        filtered = filter switch
        {
            "enabled" => filtered.Where(item => item.Enabled),
            "frequent" => filtered.Where(item => item.TriggerSummary.Contains("minute", StringComparison.OrdinalIgnoreCase)),
            "thirdparty" => filtered.Where(item => !item.IsMicrosoftTask),
            _ => filtered
        };
        // LastResult 0 gives "Last run OK"; 1 gives "Result 0x00000001".
        var rows = filtered.Select(item => new TaskRow(item.Name, item.Path, item.Enabled, item.TriggerSummary,
            item.Principal, item.State, item.LastResult == 0 ? "Last run OK" : $"Result 0x{item.LastResult:X8}")).ToArray();
        TaskList.ItemsSource = rows;
        SubtitleText.Text = $"{rows.Length:N0} shown · {tasks.Count:N0} total · changes require review and Windows approval";
    }

    /// <summary>
    /// Before Loaded, changes are ignored because the Loaded handler renders anyway.
    /// </summary>
    private void FilterChanged(object sender, object e) { if (IsLoaded) Render(); }

    private void TaskList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Closing the bar first stops a warning from a protected task staying over a newly
        // selected one.
        SafetyBar.IsOpen = false;
        if (TaskList.SelectedItem is not TaskRow task) { ToggleButton.IsEnabled = false; return; }
        if (!TaskSafetyPolicy.CanChange(task.Path, out var reason))
        {
            ToggleButton.IsEnabled = false;
            SelectionText.Text = "Protected system or ZENDADOR task";
            SafetyBar.Title = "PC Steward will not change this task";
            SafetyBar.Message = reason;
            SafetyBar.IsOpen = true;
            return;
        }
        ToggleButton.IsEnabled = true;
        ToggleButton.Content = task.Enabled ? "Disable selected task" : "Enable selected task";
        SelectionText.Text = task.Path;
    }

    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        => await PageOperationService.RunAsync(this, "Task refresh could not finish", async () =>
        {
            await AppRuntime.Current.ScanAsync();
            Render();
        });

    private async void ToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // The policy is checked again here rather than relying on the button's enabled state.
        if (TaskList.SelectedItem is not TaskRow task || !TaskSafetyPolicy.CanChange(task.Path, out _)) return;
        var target = !task.Enabled;
        // Close is the default button, so pressing Enter cancels.
        var confirm = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = target ? $"Enable {task.Name}?" : $"Disable {task.Name}?",
            Content = $"Exact Windows task: {task.Path}\n\nTrigger: {task.TriggerSummary}\nOwner: {task.Principal}\n\nThis changes only the enabled state. It does not delete the task, and PC Steward records the result.",
            PrimaryButtonText = target ? "Enable task" : "Disable task",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close
        };
        if ((await confirm.ShowAsync()) != ContentDialogResult.Primary) return;
        ToggleButton.IsEnabled = false;
        var journal = await _actions.SetScheduledTaskEnabledAsync(task.Path, target);
        var result = new ContentDialog
        {
            XamlRoot = XamlRoot,
            Title = journal.Succeeded ? "Task changed and verified" : "Task action — review result",
            Content = journal.Result,
            CloseButtonText = "OK"
        };
        await result.ShowAsync();
        // The rescan after the result dialog shows the task's new enabled state; a scan failure is
        // reported with this message.
        await PageOperationService.RunAsync(this, "The task changed, but results could not refresh", async () =>
        {
            await AppRuntime.Current.ScanAsync();
            Render();
        });
    }

    private sealed record TaskRow(string Name, string Path, bool Enabled, string TriggerSummary,
        string Principal, string StateText, string LastResultText);
}
