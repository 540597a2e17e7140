/*
 * Lets an operator connect to a fleet control server with an origin and key, list its computers,
 * and pause or resume new GPU admissions on the selected one. Connect and Refresh read through the
 * single client in _client. Pause and Resume ask for confirmation in a dialog, write the request
 * to the journal before and after sending it, and rebind the node list from the reply. A shared
 * _busy flag and a per-visit cancellation source stop actions from overlapping and drop results
 * once the client changes. Render recomputes the enabled states and status line, and a one-second
 * timer reruns it.
 */
using ZENDADOR.PCSteward.Core.Fleet;
using ZENDADOR.PCSteward.Core.Models;
using EvleVex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Net.Http;
using System.Text.Json;

namespace EvleVex.Pages;

public sealed partial class BrokerControlsPage : Page
{
    /// <summary>
    /// Null until Connect_Click builds a client; set back to null by Disconnect or by an
    /// authentication rejection in Error.
    /// </summary>
    private FleetControlClient? _client;
    /// <summary>
    /// Replaced on each navigation to the page and each connect; Disconnect cancels it so reads and
    /// commands using its token stop.
    /// </summary>
    private CancellationTokenSource _lifetime = new();
    /// <summary>
    /// True while a connect, refresh or change runs; handlers return early when it is set, and
    /// Render disables controls.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Recomputes the status line and enabled states each second while the page is shown.
    /// </summary>
    private readonly Microsoft.UI.Xaml.DispatcherTimer _age = new() { Interval = TimeSpan.FromSeconds(1) };
    public BrokerControlsPage()
    {
        InitializeComponent();
        _age.Tick += (_, _) => Render();
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // Replaces the source that the last OnNavigatedFrom disposed, so this visit gets an
        // uncancelled token.
        _lifetime.Dispose();
        _lifetime = new();
        _age.Start();
        Render();
    }

    protected override void OnNavigatedFrom(NavigationEventArgs e)
    {
        _age.Stop();
        Disconnect();
        _lifetime.Dispose();
        base.OnNavigatedFrom(e);
    }

    private void Disconnect()
    {
        _lifetime.Cancel();
        _client?.Dispose();
        _client = null;
        // Clears any key still typed into the box.
        ControlKeyBox.Password = "";
        NodeBox.ItemsSource = null;
        ResultText.Text = "Disconnected. A previously accepted command may still apply; disconnect does not cancel it. Pauses expire automatically.";
        Render();
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || AppRuntime.Current.IsDemonstration) return;
        _busy = true; Render();
        try
        {
            _client?.Dispose();
            _client = null;
            _lifetime.Dispose();
            _lifetime = new();
            // Once the client is built, the key box is cleared, so a later reconnect needs the key
            // typed again.
            _client = new(OriginBox.Text, ControlKeyBox.Password);
            ControlKeyBox.Password = "";
            await RefreshCoreAsync();
        }
        catch (Exception ex) { Error(ex); }
        finally { _busy = false; Render(); }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _client == null) return;
        _busy = true; Render();
        try { await RefreshCoreAsync(); }
        catch (Exception ex) { Error(ex); }
        finally { _busy = false; Render(); }
    }

    private async Task RefreshCoreAsync()
    {
        // Captures the client and selected node id before the await, so a client change can be
        // detected and the selection restored.
        var client = _client; var selected = (NodeBox.SelectedItem as ControlNode)?.NodeId;
        var reading = await client!.ReadAsync(_lifetime.Token);
        // Discards the reading if the client changed meanwhile, for example when Disconnect set
        // _client to null.
        if (client != _client) return;
        NodeBox.ItemsSource = reading.View.Nodes;
        // Keeps the same computer selected by NodeId when it is still listed; otherwise selects
        // the first node, or none if the list is empty.
        NodeBox.SelectedItem = reading.View.Nodes.FirstOrDefault(n => n.NodeId == selected) ?? reading.View.Nodes.FirstOrDefault();
        ResultText.Text = "Status refreshed. Controls disable when the report is too old to cover another request.";
    }

    private void Disconnect_Click(object sender, RoutedEventArgs e) => Disconnect();
    private void Node_Changed(object sender, SelectionChangedEventArgs e) => Render();

    private void Render()
    {
        // Returns early while named controls are unassigned, as when selection events fire during
        // InitializeComponent.
        if (PauseButton == null) return;
        bool demo = AppRuntime.Current.IsDemonstration;
        ControlNode? node = NodeBox.SelectedItem as ControlNode; ControlReading? reading = _client?.Last;
        ConnectButton.IsEnabled = !_busy && !demo && _client == null;
        OriginBox.IsEnabled = ControlKeyBox.IsEnabled = !_busy && _client == null && !demo;
        RefreshControlButton.IsEnabled = !_busy && _client != null;
        DisconnectButton.IsEnabled = _client != null;
        // Without a reading, or when the reading says the node cannot be controlled, Pause and
        // Resume stay disabled.
        PauseButton.IsEnabled = ResumeButton.IsEnabled = !_busy && !demo && node != null && (reading?.CanControl(node) ?? false);
        NodeBox.IsEnabled = PauseBox.IsEnabled = !_busy;
        if (demo) { NodeStatus.Text = "Demonstration mode: remote connections and actions are disabled."; return; }
        if (node == null || reading == null) { NodeStatus.Text = "No current control report. Connect or refresh before an action."; return; }
        // A report is current only when it has an expiry later than the estimated server time;
        // with an expiry of 10000, a time of 9999 is current and 10000 is stale.
        bool current = node.ReportExpiresAtMs is { } to && reading.EstimatedServerTimeMs < to;
        string state = !node.Online || !current ? "Offline or stale: no current admission state is claimed."
            : !node.Enabled ? "Remote control disabled or not supported on this computer."
            : node.Reported?.Paused == true ? "Last signed report: new GPU admissions paused."
            : "Last signed report: new GPU admissions not paused; local safety checks still apply.";
        var command = node.LastCommand;
        // Confirmed needs a current report that matches both revision and command id; otherwise
        // the command is expired once its expiry is at or before the estimated server time, and
        // only server-accepted before then.
        if (command != null) state += current && node.Reported is { } report && report.Revision == command.Revision && report.LastCommandId == command.CommandId ? " Latest command confirmed in the computer's signed report." : command.ExpiresAtMs <= reading.EstimatedServerTimeMs ? " Latest command delivery expired; application not confirmed by a current report." : " Latest command accepted by server; computer application not yet confirmed.";
        NodeStatus.Text = node.DisplayName + " · " + state;
    }

    private async void Pause_Click(object sender, RoutedEventArgs e) => await ChangeAsync(true);
    private async void Resume_Click(object sender, RoutedEventArgs e) => await ChangeAsync(false);

    private async Task ChangeAsync(bool pause)
    {
        if (_busy || AppRuntime.Current.IsDemonstration || _client == null || NodeBox.SelectedItem is not ControlNode node) return;
        var client = _client; _busy = true; Render();
        // One command id links both journal entries to the server request.
        var commandId = Guid.NewGuid(); var started = DateTimeOffset.Now;
        var actionDetails = new Dictionary<string, string> { ["commandId"] = commandId.ToString("N"), ["outcome"] = "pending" };
        try
        {
            // Pause length comes from the selected PauseBox item's Tag, in seconds; Resume sends
            // 0. The dialog divides by 60 as integers, so a Tag of 90 reads as 1 minute.
            int seconds = pause ? int.Parse((string)((ComboBoxItem)PauseBox.SelectedItem).Tag) : 0;
            var dialog = new ContentDialog { XamlRoot = XamlRoot, Title = pause ? "Pause new GPU admissions?" : "Resume new GPU admissions?", Content = "Computer: " + node.DisplayName + ". " + (pause ? $"Pause new admissions for up to {seconds / 60} minutes. " : "Remove the operator admission pause. ") + "Existing leases and running jobs are unchanged. Local GPU safety checks remain active. The command expires if not delivered within one minute.", PrimaryButtonText = pause ? "Pause new admissions" : "Resume admissions", CloseButtonText = "Cancel", DefaultButton = ContentDialogButton.Close };
            // Cancelling the dialog, or a disconnect or reconnect while it is open, abandons the
            // command before anything is journaled or sent.
            if (await dialog.ShowAsync() != ContentDialogResult.Primary || client != _client || _lifetime.IsCancellationRequested) return;
            // The pending entry is written before sending, so a request that throws still leaves a
            // record.
            await ActionJournal.AppendAsync(new ActionJournalEntry(commandId, started, started, pause ? "remote-admission-pause" : "remote-admission-resume", node.DisplayName, false, false, "Approved request pending; not confirmed by target computer.", null, actionDetails));
            var result = await client.ChangeAsync(node, pause, seconds, commandId.ToString("N"), _lifetime.Token);
            actionDetails["outcome"] = "server-accepted-not-node-confirmed";
            await ActionJournal.AppendAsync(new ActionJournalEntry(commandId, started, DateTimeOffset.Now, pause ? "remote-admission-pause" : "remote-admission-resume", node.DisplayName, false, false, "Server accepted the request. Refresh to verify the computer's signed report; running leases were not targeted.", null, actionDetails));
            // The accepted outcome is journaled even if the client was replaced; only the page
            // update is skipped.
            if (client != _client) return;
            NodeBox.ItemsSource = result.View.Nodes; NodeBox.SelectedItem = result.View.Nodes.FirstOrDefault(n => n.NodeId == node.NodeId);
            ResultText.Text = "Server accepted the request. Refresh shortly to verify application on the computer. No retry was sent.";
        }
        catch (Exception ex) { Error(ex); }
        finally { _busy = false; Render(); }
    }

    private void Error(Exception error)
    {
        // Clearing the list leaves no selected node, so Render disables Pause and Resume until a
        // refresh.
        NodeBox.ItemsSource = null;
        ResultText.Text = error is FleetException ? error.Message : "The operation was not fully confirmed. Review local action history and refresh the target computer; do not assume a change was canceled.";
        // An authentication rejection drops the client, which makes the origin and key fields
        // editable again for a new connect.
        if (error is FleetException { AuthenticationRejected: true }) { _client?.Dispose(); _client = null; ControlKeyBox.Password = ""; }
    }
}
