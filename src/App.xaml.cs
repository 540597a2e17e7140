using EvleVex.Pages;
using EvleVex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System;

namespace EvleVex
{
    /// <summary>
    /// Provides application-specific behavior to supplement the default Application class.
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// This field holds a reference to the main window after OnLaunched returns.
        /// </summary>
        private Window _window;

        public App()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Invoked when the application is launched.
        /// </summary>
        /// <param name="args">Details about the launch request and process.</param>
        protected override void OnLaunched(Microsoft.UI.Xaml.LaunchActivatedEventArgs args)
        {
            // Started elevated for a GPU cooling change: make it and exit without a window.
            if (Environment.GetCommandLineArgs().Contains(SystemActionService.CoolingHelperSwitch))
                Environment.Exit(SystemActionService.RunCoolingHelper(Environment.GetCommandLineArgs()));
            // Either source turns the switch on. Matching is by exact, case-sensitive whole token,
            // so "--demo=1" does not count. An empty argument string splits to one empty token and
            // never matches.
            AppRuntime.Current.IsDemonstration = Environment.GetCommandLineArgs().Contains("--demo") || args.Arguments.Split(' ').Contains("--demo");
            AppRuntime.Current.StartOnFleet = Environment.GetCommandLineArgs().Contains("--fleet") || args.Arguments.Split(' ').Contains("--fleet");

            // Both flags are set before the window is built, so MainWindow sees them.
            _window = new MainWindow();
            _window.Activate();
        }
    }
}
