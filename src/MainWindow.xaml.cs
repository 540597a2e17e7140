/*
 * Sets up the app's main window with a custom dark title bar, a fixed starting size, a one-minute
 * timer that drives cleanup automation, and a NavigationView whose menu tags map to page types
 * through a route table. Choosing a menu item navigates the frame, and each finished navigation
 * writes the matching item back into the menu, with a flag that stops the two handlers from
 * triggering each other. Report, scan and monitor events from the runtime are posted to the UI
 * thread to refresh a status footer. Closing the window unsubscribes those events and stops the
 * timer, the cleanup automation and the active monitor.
 */
using System.Collections.Generic;
using System.Linq;

using EvleVex.Pages;
using EvleVex.Services;

using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace EvleVex
{
    public sealed partial class MainWindow : Window
    {
        /// <summary>
        /// _navigationReady blocks selection handling until the constructor has wired everything.
        /// _synchronizingNavigation is set while NavFrame_Navigated assigns SelectedItem itself.
        /// _closed makes renders that were already queued return after the window closes.
        /// </summary>
        private bool _navigationReady, _synchronizingNavigation, _closed;

        public MainWindow()
        {
            InitializeComponent();
            // DispatcherTimer raises Tick on the UI thread, once a minute while the window is
            // open.
            var cleanupTimer = new DispatcherTimer { Interval = System.TimeSpan.FromMinutes(1) };
            cleanupTimer.Tick += async (_, _) => await AppRuntime.Current.Cleanup.Automation.TickAsync();
            cleanupTimer.Start();
            // The timer is stopped before automation is disabled, so no new tick starts once
            // closing begins.
            Closed += (_, _) => { cleanupTimer.Stop(); AppRuntime.Current.Cleanup.Automation.Disable(); };
            ExtendsContentIntoTitleBar = true;
            SetTitleBar(AppTitleBar);
            AppWindow.TitleBar.PreferredHeightOption = TitleBarHeightOption.Tall;
            AppWindow.TitleBar.BackgroundColor = Windows.UI.Color.FromArgb(255, 5, 9, 15);
            AppWindow.TitleBar.ForegroundColor = Windows.UI.Color.FromArgb(255, 237, 247, 255);
            AppWindow.TitleBar.InactiveBackgroundColor = Windows.UI.Color.FromArgb(255, 5, 9, 15);
            AppWindow.TitleBar.InactiveForegroundColor = Windows.UI.Color.FromArgb(255, 159, 178, 194);
            AppWindow.TitleBar.ButtonBackgroundColor = Windows.UI.Color.FromArgb(255, 5, 9, 15);
            AppWindow.TitleBar.ButtonForegroundColor = Windows.UI.Color.FromArgb(255, 237, 247, 255);
            AppWindow.TitleBar.ButtonHoverBackgroundColor = Windows.UI.Color.FromArgb(255, 16, 31, 46);
            AppWindow.TitleBar.ButtonHoverForegroundColor = Windows.UI.Color.FromArgb(255, 201, 255, 86);
            AppWindow.SetIcon("Assets/AppIcon.ico");
            AppWindow.Resize(new Windows.Graphics.SizeInt32(1220, 820));
            if (AppRuntime.Current.IsDemonstration)
            {
                // In demonstration mode the window fills the display's work area with a 16-pixel
                // margin on each side, capped at 1500x960 and never below 1. For example, a
                // 1920x1040 work area gives 1500x960, and a 1366x728 work area gives 1334x696 at
                // the area's origin plus 16.
                var area = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Primary).WorkArea;
                AppWindow.Resize(new Windows.Graphics.SizeInt32(System.Math.Min(1500, System.Math.Max(1, area.Width - 32)), System.Math.Min(960, System.Math.Max(1, area.Height - 32))));
                AppWindow.Move(new Windows.Graphics.PointInt32(area.X + 16, area.Y + 16));
            }
            Closed += (_, _) =>
            {
                // This flag is set first so that any RenderRuntimeState still in the dispatcher
                // queue returns early.
                _closed = true;
                AppRuntime.Current.ReportChanged -= Runtime_StateChanged;
                AppRuntime.Current.ScanStateChanged -= Runtime_StateChanged;
                AppRuntime.Current.MonitorStateChanged -= Runtime_StateChanged;
                AppRuntime.Current.StopActiveMonitor();
            };
            // In demonstration mode the menu items tagged trends, history and data-controls stay
            // visible but are disabled and get a tooltip.
            if (AppRuntime.Current.IsDemonstration)
                foreach (var item in NavView.MenuItems.OfType<NavigationViewItem>())
                    if (item.Tag as string is "trends" or "history" or "data-controls")
                    {
                        item.IsEnabled = false;
                        ToolTipService.SetToolTip(item, "Real local records are unavailable in demonstration mode.");
                    }
            // All three runtime events share one handler, because each of them only calls for a
            // footer refresh.
            AppRuntime.Current.ReportChanged += Runtime_StateChanged;
            AppRuntime.Current.ScanStateChanged += Runtime_StateChanged;
            AppRuntime.Current.MonitorStateChanged += Runtime_StateChanged;
            _navigationReady = true;
            // FleetPage or HomePage is the first page, and the Navigated handler then selects its
            // menu item.
            NavFrame.Navigate(AppRuntime.Current.StartOnFleet ? typeof(FleetPage) : typeof(HomePage));
            RenderRuntimeState();
        }

        /// <summary>
        /// The keys must match the string Tag of the menu items. A tag missing here makes selecting
        /// it do nothing, and a page missing here leaves no item selected after navigating to it.
        /// The settings page is handled apart from this table.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, System.Type> Routes =
            new Dictionary<string, System.Type>
            {
                ["home"] = typeof(HomePage),
                ["processes"] = typeof(ProcessesPage),
                ["storage"] = typeof(StoragePage),
                ["network"] = typeof(NetworkPage),
                ["cooling"] = typeof(CoolingPage),
                ["fleet"] = typeof(FleetPage),
                ["trends"] = typeof(TrendsPage),
                ["sessions"] = typeof(SessionsPage),
                ["tasks"] = typeof(ScheduledTasksPage),
                ["startup"] = typeof(StartupServicesPage),
                ["windows-health"] = typeof(WindowsHealthPage),
                ["reliability"] = typeof(ReliabilityPage),
                ["sharing"] = typeof(SharingPage),
                ["history"] = typeof(HistoryPage),
                ["data-controls"] = typeof(DataControlsPage),
                ["about"] = typeof(AboutPage),
                ["cleanup"] = typeof(CleanupPage),
                ["broker-controls"] = typeof(BrokerControlsPage)
            };

        private void TitleBar_PaneToggleRequested(TitleBar sender, object args) =>
            NavView.IsPaneOpen = !NavView.IsPaneOpen;

        private void NavView_PaneStateChanged(NavigationView sender, object args)
        {
            // The check guards against the event arriving before the footer element has been
            // assigned.
            if (RuntimeFooter is not null) RuntimeFooter.Visibility = sender.IsPaneOpen ? Visibility.Visible : Visibility.Collapsed;
        }

        private void TitleBar_BackRequested(TitleBar sender, object args)
        {
            if (NavFrame.CanGoBack) NavFrame.GoBack();
        }

        private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
        {
            if (!_navigationReady || _synchronizingNavigation) return;
            // The built-in settings item maps to SettingsPage; otherwise the item's string Tag is
            // looked up in Routes, and any other item yields null.
            var pageType = args.IsSettingsSelected ? typeof(SettingsPage) :
                args.SelectedItem is NavigationViewItem { Tag: string route } && Routes.TryGetValue(route, out var type) ? type : null;
            // Reselecting the current page does not navigate, so no duplicate entry is pushed onto
            // the back stack.
            if (pageType is not null && NavFrame.CurrentSourcePageType != pageType) NavFrame.Navigate(pageType);
        }

        private void NavFrame_Navigated(object sender, NavigationEventArgs e)
        {
            // Back button visibility follows the back stack after every navigation, including
            // GoBack.
            AppTitleBar.IsBackButtonVisible = NavFrame.CanGoBack;
            // The flag keeps the SelectedItem assignment below from re-entering navigation, and
            // finally clears it even if the assignment throws.
            _synchronizingNavigation = true;
            try
            {
                NavView.SelectedItem = e.SourcePageType == typeof(SettingsPage) ? NavView.SettingsItem
                    : NavView.MenuItems.OfType<NavigationViewItem>().FirstOrDefault(item => item.Tag as string is { } route
                        && Routes.TryGetValue(route, out var type) && type == e.SourcePageType);
            }
            finally
            {
                _synchronizingNavigation = false;
            }
        }

        /// <summary>
        /// The runtime events may come from other threads, so rendering is posted to this window's
        /// dispatcher queue.
        /// </summary>
        private void Runtime_StateChanged(object sender, System.EventArgs e) =>
            DispatcherQueue.TryEnqueue(RenderRuntimeState);

        private void RenderRuntimeState()
        {
            if (_closed) return;
            var runtime = AppRuntime.Current;
            RuntimeFooter.Visibility = NavView.IsPaneOpen ? Visibility.Visible : Visibility.Collapsed;
            // Precedence is demonstration mode first, then a running scan, then the monitor
            // setting. For example, with no demonstration and no scan, auto refresh on and
            // RefreshSeconds 5, the text reads "Active Monitor · 5s".
            RuntimeStatusText.Text = runtime.IsDemonstration ? "DEMONSTRATION DATA · Windows actions disabled"
                                   : runtime.IsScanning ? (runtime.AutoRefreshEnabled ? "Active Monitor measuring" : "Scanning this PC")
                                   : runtime.AutoRefreshEnabled ? $"Active Monitor · {runtime.RefreshSeconds}s" : "Active Monitor off";
            // The brush is looked up by key in the application resources, and the ice brush marks
            // an active monitor.
            RuntimeStatusText.Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources[
                runtime.AutoRefreshEnabled ? "ZENDADORIceBrush" : "ZENDADORTextBrush"];
            RuntimeDetailText.Text = runtime.Report is null
                ? "Ready for the first scan"
                : $"Last sample {runtime.Report.CapturedAt:h:mm:ss tt} · manage on Overview";
        }
    }
}
