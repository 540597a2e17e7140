/*
 * Lets the user preview which files are eligible for cleanup, permanently remove exactly that
 * previewed set after a confirmation dialog, and turn a recurring automatic cleanup on or off.
 * ReadRule turns the checkboxes and age choice into the rule used by both preview and scheduling.
 * While a preview or removal runs, _operation is non-null, and while a dialog is open, _confirming
 * is set; the handlers return early if either is set. A one-second timer redraws the schedule
 * status only while the page is shown.
 */
using System.Linq;
using ZENDADOR.PCSteward.Core.Services;
using EvleVex.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace EvleVex.Pages;

public sealed partial class CleanupPage:Page {
    /// <summary>
    /// The controller is looked up on every access from the shared runtime, so the page keeps no
    /// controller reference of its own.
    /// </summary>
    CleanupController Controller => AppRuntime.Current.Cleanup;
    readonly DispatcherTimer _statusTimer=new() { Interval=System.TimeSpan.FromSeconds(1) };
    /// <summary>
    /// _plan holds the latest preview, and removal acts only on that plan.
    /// </summary>
    CleanupPlan _plan; bool _confirming; System.Threading.CancellationTokenSource _operation;

    public CleanupPage() {
        InitializeComponent();
        _statusTimer.Tick+=(_,_)=>RenderSchedule();
    }
    /// <summary>
    /// The timer is started here and stopped when the page is left, so ticks only happen while the
    /// page is visible. Demonstration mode disables preview and scheduling, and the clean button is
    /// only enabled after a preview, so nothing can be removed.
    /// </summary>
    protected override void OnNavigatedTo(NavigationEventArgs e) { base.OnNavigatedTo(e); _statusTimer.Start(); RenderSchedule(); if(AppRuntime.Current.IsDemonstration){PreviewButton.IsEnabled=EnableButton.IsEnabled=false; StatusText.Text="DEMONSTRATION DATA: cleanup is disabled. No real files are scanned or removed.";} }
    /// <summary>
    /// Leaving the page cancels any running preview or removal and drops the plan, so a return
    /// visit needs a fresh preview before cleaning.
    /// </summary>
    protected override void OnNavigatedFrom(NavigationEventArgs e) { _statusTimer.Stop(); _operation?.Cancel(); _plan=null; FileList.ItemsSource=null; base.OnNavigatedFrom(e); }

    CleanupRule ReadRule() {
        var categories=new System.Collections.Generic.List<CleanupCategory>();
        if(TempBox.IsChecked == true) categories.Add(CleanupCategory.WindowsTemporaryFiles);
        if(DumpsBox.IsChecked == true) categories.Add(CleanupCategory.UserCrashDumps);
        // The minimum age in days is parsed from the Tag string of the selected AgeBox item; a
        // missing selection or a non-numeric tag throws, and the callers' catch blocks show the
        // error in StatusText.
        var rule=new CleanupRule(categories.ToArray(),int.Parse((string)((ComboBoxItem)AgeBox.SelectedItem).Tag),CleanupRule.FileLimit,CleanupRule.ByteLimit);
        rule.Validate(); return rule;
    }

    async void Preview_Click(object sender, RoutedEventArgs e) {
        if(_operation != null) return;
        // The clean button is disabled before awaiting, so an older plan cannot be removed while a
        // new preview is computed.
        _operation=new(); CleanButton.IsEnabled=false;
        try {
            _plan=await Controller.Engine.PreviewAsync(ReadRule(),_operation.Token);
            FileList.ItemsSource=_plan.Files.Select(file=>$"{System.IO.Path.GetFileName(file.Path)} · {file.Bytes:N0} bytes · {file.Category}").ToArray();
            // Dividing bytes by 1048576 gives MiB, e.g. 5,242,880 bytes shows as 5.0 MiB.
            StatusText.Text=$"{_plan.Files.Count:N0} eligible files · {_plan.Bytes / 1048576.0:N1} MiB.{(_plan.Partial ? " Bounded/partial scan; not all files were inspected." : "")} Nothing removed. Preview expires in five minutes.";
            CleanButton.IsEnabled=_plan.Files.Count > 0;
        } catch(System.OperationCanceledException) { StatusText.Text="Preview stopped. Nothing removed."; } catch(System.Exception error) { StatusText.Text=error.Message; }
        finally { _operation.Dispose(); _operation=null; }
    }

    async void Clean_Click(object sender, RoutedEventArgs e) {
        if(_operation != null || _plan == null || _confirming) return;
        // Copying the plan into a local lets the check after the dialog detect whether _plan was
        // cleared in the meantime, for example by navigating away.
        var plan=_plan; _operation=new(); _confirming=true; CleanButton.IsEnabled=false;
        try {
            var dialog=new ContentDialog {
                XamlRoot=XamlRoot, Title="Permanently remove these temporary files?",
                Content=$"Remove up to {plan.Files.Count} previewed files ({plan.Bytes / 1048576.0:N1} MiB) from {string.Join(", ",plan.Rule.Categories)}. Files must still match the preview and be at least {plan.Rule.MinimumAgeDays} days old. This cannot be undone through Steward or the Recycle Bin.",
                PrimaryButtonText="Permanently remove", CloseButtonText="Cancel", DefaultButton=ContentDialogButton.Close
            };
            // Removal runs only if the primary button was chosen, the same plan is still current,
            // and nothing cancelled the token while the dialog was open.
            if(await dialog.ShowAsync() == ContentDialogResult.Primary && _plan == plan && !_operation.IsCancellationRequested) {
                var result=await Controller.ExecuteAsync(plan,_operation.Token);
                StatusText.Text=$"Removed {result.RemovedFiles} files ({result.RemovedBytes / 1048576.0:N1} MiB); skipped {result.SkippedFiles}.{(result.Canceled ? " Stopped; completed removals remain permanent." : "")} Action summary saved locally.";
            }
        } catch(System.Exception error) { StatusText.Text="Cleanup did not complete: "+error.Message; }
        finally { _plan=null; FileList.ItemsSource=null; _operation.Dispose(); _operation=null; _confirming=false; }
    }

    async void Enable_Click(object sender, RoutedEventArgs e) {
        // The flag is set before the demonstration check, so the early return still passes through
        // finally and clears it.
        if(_confirming || _operation != null) return; _confirming=true;
        try {
            if(AppRuntime.Current.IsDemonstration) return;
            var rule=ReadRule(); var hours=int.Parse((string)((ComboBoxItem)ScheduleBox.SelectedItem).Tag);
            var dialog=new ContentDialog {
                XamlRoot=XamlRoot, Title="Authorize automatic permanent cleanup?",
                Content=$"While Steward remains open, every {hours} hours permanently remove eligible files from {string.Join(", ",rule.Categories)} that are at least {rule.MinimumAgeDays} days old. Limit: 500 files / 512 MiB per run. There is no per-file prompt or recovery through Steward. First run is in {hours} hours. Closing Steward disables this schedule.",
                PrimaryButtonText="Enable this rule", CloseButtonText="Cancel", DefaultButton=ContentDialogButton.Close
            };
            // Choosing Cancel leaves any existing schedule unchanged.
            if(await dialog.ShowAsync() == ContentDialogResult.Primary) { Controller.Automation.Enable(rule,System.TimeSpan.FromHours(hours)); RenderSchedule(); }
        } catch(System.Exception error) { StatusText.Text=error.Message; }
        finally { _confirming=false; }
    }
    /// <summary>
    /// Stop also cancels the page's own running operation, while Disable only turns off the
    /// automation.
    /// </summary>
    void Stop_Click(object sender, RoutedEventArgs e) { _operation?.Cancel(); Controller.Automation.Disable(); RenderSchedule(); }
    void Disable_Click(object sender, RoutedEventArgs e) { Controller.Automation.Disable(); RenderSchedule(); }
    void RenderSchedule() {
        var status=Controller.Automation;
        // TotalMinutes is rounded by the N0 format, e.g. 90.4 minutes shows as 90.
        ScheduleText.Text=status.Running ? "Automatic cleanup running; Disable or Stop cancels remaining files." : status.Enabled ? $"Automatic cleanup on · next run in {status.Remaining?.TotalMinutes:N0} minutes while Steward stays open.":"Automatic cleanup off";
        if(status.LastError != null) ScheduleText.Text+=" · "+status.LastError;
        if(status.LastResult != null) ScheduleText.Text+=$" · Last automatic run: {status.LastResult.RemovedFiles} removed, {status.LastResult.SkippedFiles} skipped.";
    }
}
