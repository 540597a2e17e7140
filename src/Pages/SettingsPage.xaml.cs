/*
 * Links the settings controls to the shared AppRuntime settings and writes each change the user
 * makes straight back to the runtime.
 */
using  Microsoft.UI.Xaml;
using  Microsoft.UI.Xaml.Controls;

namespace  EvleVex.Pages;

public  sealed  partial  class  SettingsPage : Page
{
    /// <summary>
    /// Starts as true so change events that fire while the controls are first set up are not
    /// written back.
    /// </summary>
    private  bool  _applyingSettings = true;

    public  SettingsPage()
    {
        InitializeComponent();
        Loaded += (_, _) => {
            _applyingSettings = true;
            try {
                IdentifiersToggle.IsOn = EvleVex.Services.AppRuntime.Current.IncludeIdentifiersInExports;
                AutoRefreshToggle.IsOn = EvleVex.Services.AppRuntime.Current.AutoRefreshEnabled;
                // Maps stored seconds to list positions. Any value not listed, such as 10, selects
                // index 2.
                RefreshBox.SelectedIndex = EvleVex.Services.AppRuntime.Current.RefreshSeconds switch { 2 => 0, 5 => 1, 30 => 3, 60 => 4, _ => 2 };
            } finally { _applyingSettings = false; }
        };
        // After the page unloads, any change events are ignored.
        Unloaded += (_, _) => _applyingSettings = true;
    }
    private  void  IdentifiersToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (!_applyingSettings) EvleVex.Services.AppRuntime.Current.IncludeIdentifiersInExports = IdentifiersToggle.IsOn;
    }

    private  void  AutoRefreshToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_applyingSettings) return;
        // Starts or stops the monitor instead of assigning AutoRefreshEnabled directly.
        if (AutoRefreshToggle.IsOn) EvleVex.Services.AppRuntime.Current.StartActiveMonitor(); else EvleVex.Services.AppRuntime.Current.StopActiveMonitor();
    }

    private  void  RefreshBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_applyingSettings) return;
        // The interval is read from the item's Tag text. A missing or non-numeric Tag leaves
        // RefreshSeconds unchanged.
        if (RefreshBox.SelectedItem is ComboBoxItem { Tag: string value } && int.TryParse(value, out var seconds)) EvleVex.Services.AppRuntime.Current.RefreshSeconds = seconds;
    }
}
