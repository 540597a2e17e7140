/*
 * Lists the sessions from the runtime's current report and lets the user sign out a disconnected
 * session that is not their own. Render rebuilds the list on load, on each report change, and
 * after each manual or post-logoff scan. Selection sets the button and status text, and the click
 * handler checks the same rule again before it confirms.
 */
using  System;
using  System.Linq;
using  System.Threading.Tasks;
using  Microsoft.UI.Dispatching;
using  Microsoft.UI.Xaml;
using  Microsoft.UI.Xaml.Controls;

namespace  EvleVex.Pages;

public  sealed  partial  class  SessionsPage : Page
{
    private  readonly EvleVex.Services.SystemActionService _actions = new();

    public  SessionsPage()
    {
        InitializeComponent();
        // The handler is added on Loaded and removed on Unloaded, so an off-screen page stops
        // re-rendering. Each load adds one handler, and the matching unload removes it.
        Loaded += (_, _) => {
            EvleVex.Services.AppRuntime.Current.ReportChanged += OnReportChanged;
            Render();
        };
        Unloaded += (_, _) => EvleVex.Services.AppRuntime.Current.ReportChanged -= OnReportChanged;
    }
    /// <summary>
    /// Render sets SessionList, so it is queued on the page's dispatcher instead of being called
    /// directly. The bool returned by TryEnqueue is ignored.
    /// </summary>
    private  void  OnReportChanged(object? sender, EventArgs e)  => DispatcherQueue.TryEnqueue(Render);

    /// <summary>
    /// Before any report exists, ItemsSource becomes null and the list is empty. N0 adds digit
    /// grouping, so a count of 1234 shows as "1,234 processes" under an English culture.
    /// </summary>
    private  void  Render() => SessionList.ItemsSource =
        EvleVex.Services.AppRuntime.Current.Report?.Sessions.Select(item => new  SessionRow(item.SessionId, item.UserName, item.SessionName, item.State, item.IsCurrent, item.IsDisconnected, $"{item.ProcessCount:N0} processes", $"{item.WorkingSetMiB:N0} MiB", $"Session {item.SessionId}")).ToArray();
    private  void  SessionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        var selected = SessionList.SelectedItem as  SessionRow;
        // Only a disconnected session other than the user's own qualifies. A null selection also
        // leaves the button disabled.
        SignOutButton.IsEnabled = selected is { IsCurrent: false, IsDisconnected: true };
        SelectionText.Text = selected == null ? "Select a session" : selected.IsCurrent ? "This is your current session" : selected.IsDisconnected ? "Selected: " + selected.UserName : "Only disconnected sessions can be signed out here";
    }
    private  async  void  RefreshButton_Click(object sender, RoutedEventArgs e)
        => await EvleVex.Services.PageOperationService.RunAsync(this, "Session refresh could not finish", async () => { await EvleVex.Services.AppRuntime.Current.ScanAsync(); Render(); });

    private  async  void  SignOutButton_Click(object sender, RoutedEventArgs e)
    {
        // Repeats the selection rule so a session that does not qualify never reaches the logoff
        // call.
        if (SessionList.SelectedItem is not  SessionRow target || target.IsCurrent || !target.IsDisconnected) return;
        // Cancel is the default button, so pressing Enter does not sign the session out.
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = $"Sign out {target.UserName}?", Content = $"Windows session {target.SessionId} is disconnected and currently holds {target.MemoryText} across {target.ProcessText}. Signing it out closes every app in that session. This cannot be undone.", PrimaryButtonText = "Sign out session", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
        if (await dialog.ShowAsync() != ContentDialogResult.Primary) return;
        // Disabling the button blocks a second click while the logoff is still running.
        SignOutButton.IsEnabled = false;
        var result = await _actions.LogoffSessionAsync(target.SessionId, $"{target.UserName} (session {target.SessionId})", target.UserName);
        await ShowResultAsync(result.Succeeded ? "Session signed out" : "Session action — review result", result.Result);
        // A rescan follows whether or not the logoff succeeded, and its returned value is
        // discarded.
        _ = await EvleVex.Services.PageOperationService.RunAsync(this, "The session changed, but results could not refresh", async () => { await EvleVex.Services.AppRuntime.Current.ScanAsync(); Render(); });
    }
    private  async  Task  ShowResultAsync(string title, string message)
    {
        var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = title, Content = message, CloseButtonText = "OK" };
        await dialog.ShowAsync();
    }
    private sealed  record  SessionRow(int SessionId,
                                       string UserName,
                                       string SessionName,
                                       string State,
                                       bool IsCurrent,
                                       bool IsDisconnected,
                                       string ProcessText,
                                       string MemoryText,
                                       string SessionIdText);
}
