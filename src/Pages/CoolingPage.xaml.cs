/*
 * Shows thermal sensor readings and offers GPU fan actions. On load it builds a ThermalSession
 * whose capture delegate returns demonstration data or a live probe capture. It subscribes to the
 * session's Changed event and starts a one-second timer that refreshes each row's sample age.
 * Render copies session state onto the controls and merges snapshot sources into _rows by name, so
 * rows persist from one snapshot to the next. The fan check and fan changes share the _fanBusy
 * flag, so neither starts while the other runs. Unload stops the timer and the session and clears
 * the rows.
 */
using EvleVex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace EvleVex.Pages;

public sealed partial class CoolingPage : Page
{
    private ThermalSession? _session;
    /// <summary>
    /// Rows are keyed by source name and bound once in the constructor, so later updates change
    /// items in place instead of replacing the list.
    /// </summary>
    private readonly ObservableCollection<ThermalSourceView> _rows = [];
    private Microsoft.UI.Dispatching.DispatcherQueueTimer? _ageTimer;
    /// <summary>
    /// Guards against a repeated Loaded event, and stops stale callbacks from acting after unload.
    /// </summary>
    private bool _loaded;
    private bool _fanBusy;
    /// <summary>
    /// The session reads this through the () =&gt; _seconds delegate, so a new interval takes
    /// effect without rebuilding the session.
    /// </summary>
    private int _seconds = 2;

    public CoolingPage()
    {
        InitializeComponent();
        SourceList.ItemsSource = _rows;
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_loaded) return;
        _loaded = true;
        AppRuntime runtime = AppRuntime.Current;
        DemoBar.IsOpen = runtime.IsDemonstration;
        FanCheckButton.IsEnabled = !runtime.IsDemonstration;
        // IsDemonstration is checked inside the delegate, so the choice between demonstration data
        // and the real probe is made on every capture.
        _session = new ThermalSession(token => runtime.IsDemonstration
            ? Task.FromResult(ThermalProbe.Demonstration())
            : runtime.ThermalProbe.CaptureAsync(token), () => _seconds);
        _session.Changed += Session_Changed;
        _ageTimer = DispatcherQueue.CreateTimer();
        _ageTimer.Interval = TimeSpan.FromSeconds(1);
        _ageTimer.Tick += Age_Tick;
        _ageTimer.Start();
        // Renders the buttons and status before the first capture; with no snapshot yet, Render
        // stops before touching rows.
        Render();
        await _session.RefreshAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Cleared first so that a queued Session_Changed callback or a timer tick that arrives
        // afterwards does nothing.
        _loaded = false;
        if (_ageTimer != null) { _ageTimer.Stop(); _ageTimer.Tick -= Age_Tick; _ageTimer = null; }
        if (_session != null)
        {
            _session.Changed -= Session_Changed;
            _session.Stop();
            _session = null;
        }
        _rows.Clear();
    }

    private void Session_Changed(object? sender, EventArgs e) =>
        DispatcherQueue.TryEnqueue(() => { if (_loaded && sender == _session) Render(); });

    private void Age_Tick(Microsoft.UI.Dispatching.DispatcherQueueTimer sender, object args)
    {
        // Only the age text changes here; readings change only through Render.
        if (!_loaded || _session == null) return;
        foreach (ThermalSourceView row in _rows)
            row.RefreshAge(_session.Monitoring, _seconds);
    }

    private void Render()
    {
        if (!_loaded || _session == null) return;
        MonitorButton.Content = _session.Monitoring ? "Stop temperature monitor" : "Start temperature monitor";
        AutomationProperties.SetName(MonitorButton, (string)MonitorButton.Content);
        string status = _session.Monitoring ? $"Temperature monitor on · {_seconds}s interval" : "Temperature monitor off";
        if (_session.Busy) status += " · reading sensors; previous values remain a snapshot";
        // Assigning only on change avoids needless text updates on every event.
        if (MonitorStatus.Text != status) MonitorStatus.Text = status;
        // Manual refresh is allowed only when no capture is running and monitoring is off.
        RefreshButton.IsEnabled = !_session.Busy && !_session.Monitoring;
        ScanProgress.IsActive = _session.Busy;
        ErrorBar.Message = _session.Error ?? string.Empty;
        ErrorBar.IsOpen = _session.Error != null;
        ThermalSnapshot? snapshot = _session.Snapshot;
        if (snapshot == null) return;
        foreach (ThermalSourceResult source in snapshot.Sources)
        {
            // Matches by source name, so a source seen in an earlier snapshot keeps its row,
            // including its Expanded state.
            ThermalSourceView? row = _rows.FirstOrDefault(r => r.Name == source.Source);
            if (row == null) { row = new ThermalSourceView(source); _rows.Add(row); }
            row.Update(source, _session.Monitoring, _seconds);
        }
        // For example, source A with 3 temperature readings, B with none and C with 1 gives "4
        // readings from 2 of 3 sources". Readings of other kinds are not counted.
        int sensors = snapshot.Sources.Count(s => s.Readings.Any(r => r.Kind == ThermalKind.Temperature));
        int readings = snapshot.Sources.Sum(s => s.Readings.Count(r => r.Kind == ThermalKind.Temperature));
        CoverageText.Text = $"{readings} readings from {sensors} of {snapshot.Sources.Count} sources. Expand each source for readings, access limits and explanations. This is not complete sensor coverage.";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_session != null) await _session.RefreshAsync();
    }

    private void Monitor_Click(object sender, RoutedEventArgs e)
    {
        if (_session == null) return;
        if (_session.Monitoring) _session.Stop(); else _session.Start();
        Render();
    }

    private void Interval_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The null-conditional handles the box not yet being assigned. A missing or non-numeric
        // tag leaves _seconds unchanged but still re-renders.
        string? tag = (IntervalBox?.SelectedItem as ComboBoxItem)?.Tag as string;
        if (tag != null && int.TryParse(tag, out int seconds)) _seconds = seconds;
        Render();
    }

    private void FanDevice_Changed(object sender, SelectionChangedEventArgs e) => RenderFanButtons();

    private void RenderFanButtons()
    {
        // Returns while the buttons are not yet assigned.
        if (BoostButton == null || RestoreFanButton == null) return;
        FanDevice? device = FanDeviceBox.SelectedItem as FanDevice;
        FanCheckButton.IsEnabled = !_fanBusy && !AppRuntime.Current.IsDemonstration;
        // Boost needs a device that exposes control and is currently in automatic mode. Restore
        // needs only exposed control.
        BoostButton.IsEnabled = !_fanBusy && !AppRuntime.Current.IsDemonstration && device is { ControlExposed: true, Automatic: true };
        RestoreFanButton.IsEnabled = !_fanBusy && !AppRuntime.Current.IsDemonstration && device is { ControlExposed: true };
    }

    private async void FanCheck_Click(object sender, RoutedEventArgs e)
    {
        if (_fanBusy || AppRuntime.Current.IsDemonstration) return;
        _fanBusy = true;
        RenderFanButtons();
        try
        {
            // Enumerates devices off the UI thread, and disposes the control before returning the
            // list.
            var devices = await Task.Run(() =>
            {
                using var control = new NvidiaFanControl();
                return control.Devices();
            });
            FanDeviceBox.ItemsSource = devices;
            // Selects the first device, or clears the selection when none is found.
            FanDeviceBox.SelectedIndex = devices.Count > 0 ? 0 : -1;
            FanActionStatus.Text = devices.Count > 0
                ? "Driver capability checked. This does not prove an administrator-approved change will be supported. No fan settings changed."
                : "No NVIDIA GPU found. No fan settings changed.";
        }
        catch (Exception ex)
        {
            // On failure the device list is cleared, so a device from an earlier check cannot be
            // acted on.
            FanDeviceBox.ItemsSource = null;
            FanActionStatus.Text = "Fan control unavailable: " + ex.Message;
        }
        finally
        {
            _fanBusy = false;
            RenderFanButtons();
        }
    }

    private async void Boost_Click(object sender, RoutedEventArgs e) => await ChangeFanAsync(false);

    private async void RestoreFan_Click(object sender, RoutedEventArgs e) => await ChangeFanAsync(true);

    private async Task ChangeFanAsync(bool restore)
    {
        // The pattern match captures the selected device for use in the dialog and the action.
        if (_fanBusy || AppRuntime.Current.IsDemonstration || FanDeviceBox.SelectedItem is not FanDevice device) return;
        _fanBusy = true;
        RenderFanButtons();
        try
        {
            var confirmation = new ContentDialog
            {
                XamlRoot = XamlRoot,
                Title = restore ? "Restore automatic GPU cooling?" : "Run a 60-second cooling boost?",
                Content = restore
                    ? $"Restore the driver's automatic fan policy for {device.Name}. " +
                      "This replaces its current manual fan policy. Close any other fan-control tool first."
                    : $"Run the dedicated fans on {device.Name} at full speed for up to 60 seconds. " +
                      "They will be loud. Steward will attempt to restore automatic control afterward and verify it; " +
                      "a forcibly stopped helper or driver can leave full speed active. Existing GPU jobs are not stopped.",
                PrimaryButtonText = restore ? "Restore automatic" : "Start cooling boost",
                CloseButtonText = "Cancel",
                DefaultButton = ContentDialogButton.Close
            };
            // Close is the default button, so only an explicit primary choice proceeds. It also
            // stops if the page was unloaded while the dialog was open.
            if (await confirmation.ShowAsync() != ContentDialogResult.Primary || !_loaded) return;
            FanActionStatus.Text = "Waiting for Windows approval / cooling action. A boost can take about one minute.";
            ActionJournalEntry result = await new SystemActionService().SetCoolingAsync(device.Id, device.Name, restore);
            FanActionStatus.Text = result.Result;
            // Clears the devices after any completed action, so another change requires a fresh
            // capability check.
            FanDeviceBox.ItemsSource = null;
        }
        catch (Exception ex)
        {
            FanActionStatus.Text = "Cooling action not confirmed: " + ex.Message;
        }
        finally
        {
            // Always released, even after a cancel or a failure, so the buttons become usable
            // again.
            _fanBusy = false;
            RenderFanButtons();
        }
    }
}

/// <summary>
/// Bindable view of one thermal source. It raises change notifications when the page gives it a new
/// result or a new age.
/// </summary>
public sealed class ThermalSourceView(ThermalSourceResult initial) : INotifyPropertyChanged
{
    private ThermalSourceResult _source = initial;
    public string Name => _source.Source;
    public string Status => _source.StateText;
    public string Detail => _source.Detail;
    public string Age { get; private set; } = string.Empty;
    public System.Collections.Generic.IReadOnlyList<ThermalReading> Readings => _source.Readings;
    /// <summary>
    /// Set only from the initial result; later updates do not change it.
    /// </summary>
    public bool Expanded { get; set; } = initial.Readings.Count > 0;
    public event PropertyChangedEventHandler? PropertyChanged;

    public void Update(ThermalSourceResult source, bool monitoring, int seconds)
    {
        // A new result object raises notifications for Status, Detail and Readings. The same
        // object raises none, but the age is still refreshed below.
        if (!ReferenceEquals(_source, source))
        {
            _source = source;
            foreach (string p in new[] { "Status", "Detail", "Readings" })
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));
        }
        RefreshAge(monitoring, seconds);
    }

    public void RefreshAge(bool monitoring, int seconds)
    {
        // The age text is computed from the source, the current system time, the monitoring state
        // and the interval.
        Age = ThermalParsing.SampleAge(_source, TimeProvider.System, monitoring, seconds);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Age)));
    }
}
