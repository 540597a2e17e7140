/*
 * Shows the drives from the shared runtime report as display rows and, on request, measures
 * cleanup candidates through a storage review service. The page listens for report changes only
 * while it is loaded, and it queues rendering on its dispatcher. Render rebuilds the drive list
 * and the virtual-drive note from the current report each time, so it can be called repeatedly.
 * Refresh rescans and then renders, while the review fills a separate cleanup card.
 */
using EvleVex.Services;
using ZENDADOR.PCSteward.Core.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvleVex.Pages;

public sealed partial class StoragePage : Page
{
    private readonly StorageReviewService _storageReview = new();

    public StoragePage()
    {
        InitializeComponent();
        Loaded += StoragePage_Loaded;
        Unloaded += StoragePage_Unloaded;
    }

    private void StoragePage_Loaded(object sender, RoutedEventArgs e)
    {
        AppRuntime.Current.ReportChanged += Runtime_ReportChanged;
        Render();
    }

    /// <summary>
    /// Removing the handler here keeps the shared runtime from calling Render on a page that has
    /// left the view.
    /// </summary>
    private void StoragePage_Unloaded(object sender, RoutedEventArgs e) => AppRuntime.Current.ReportChanged -= Runtime_ReportChanged;

    private void Runtime_ReportChanged(object? sender, EventArgs e)
    {
        // Render sets UI elements, so it is queued on the page's dispatcher rather than run on the
        // thread that raised the event.
        DispatcherQueue.TryEnqueue(Render);
    }

    private void Render()
    {
        ReviewButton.IsEnabled = !AppRuntime.Current.IsDemonstration;
        var report = AppRuntime.Current.Report;
        // Only ready drives are listed, and a missing report yields an empty array. Used percent
        // is 100 minus free, clamped to 0–100, so 8% free becomes 92. Only "Local storage" drives
        // get a grade: below the critical threshold, then below the low threshold, otherwise
        // healthy.
        var drives = report?.System.Drives
            .Where(item => item.IsReady)
            .Select(item => new DriveRow(
                item.Name,
                string.IsNullOrWhiteSpace(item.VolumeLabel) ? "No volume label" : item.VolumeLabel,
                item.FileSystem,
                item.Kind,
                item.DeviceTarget,
                Math.Clamp(100 - item.FreePercent, 0, 100),
                $"{item.FreeGiB:N1} GiB free of {item.TotalGiB:N1} GiB",
                item.Kind == "Local storage"
                    ? item.FreePercent < AnalysisThresholds.CriticalFreePercent ? "Critical space" : item.FreePercent < AnalysisThresholds.LowFreePercent ? "Low space" : "Healthy local space"
                    : "Not scored as local storage"))
            .ToArray() ?? [];
        DriveList.ItemsSource = drives;
        var virtualDrives = drives.Where(item => item.Kind == "Virtual or cloud drive").ToArray();
        StorageNote.IsOpen = virtualDrives.Length > 0;
        // A single virtual drive is named in the title, and several are counted instead.
        StorageNote.Title = virtualDrives.Length == 1
            ? $"{virtualDrives[0].Name} is a virtual or cloud drive"
            : $"{virtualDrives.Length} virtual or cloud drives detected";
        StorageNote.Message = "Their reported capacity can represent a cloud quota rather than physical disk space, so PC Steward displays them but excludes them from local low-space findings.";
    }

    /// <summary>
    /// Failures are handed to PageOperationService with this title, and Render runs only after the
    /// scan completes.
    /// </summary>
    private async void RefreshButton_Click(object sender, RoutedEventArgs e)
        => await PageOperationService.RunAsync(this, "Storage refresh could not finish", async () =>
            { await AppRuntime.Current.ScanAsync(); Render(); });

    private async void ReviewButton_Click(object sender, RoutedEventArgs e)
    {
        if (AppRuntime.Current.IsDemonstration) return;
        ReviewButton.IsEnabled = false;
        ReviewButton.Content = "Measuring…";
        CleanupResult.IsOpen = false;
        try
        {
            // Candidates that carry an Error are still listed and summed, so the total can be
            // partial, and the warning below says so.
            var candidates = await _storageReview.CaptureDefaultAsync();
            CleanupList.ItemsSource = candidates.Select(item => new CleanupRow(
                item.Category, item.Path, FormatBytes(item.SizeBytes), $"{item.FileCount:N0} files")).ToArray();
            CleanupTotalText.Text = FormatBytes(candidates.Sum(item => item.SizeBytes)) + " measured";
            CleanupCard.Visibility = Visibility.Visible;
            var failures = candidates.Where(item => item.Error is not null).ToArray();
            if (failures.Length > 0)
            {
                CleanupResult.Severity = InfoBarSeverity.Warning;
                CleanupResult.Title = "Some totals are partial";
                CleanupResult.Message = string.Join(" ", failures.Select(item => $"{item.Category}: {item.Error}"));
                CleanupResult.IsOpen = true;
            }
        }
        catch (Exception exception)
        {
            CleanupResult.Severity = InfoBarSeverity.Error;
            CleanupResult.Title = "Cleanup review could not finish";
            CleanupResult.Message = exception.Message;
            CleanupResult.IsOpen = true;
        }
        finally
        {
            // The finally block restores the button on success and on error alike.
            ReviewButton.Content = "Review cleanup candidates";
            ReviewButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Picks the largest unit the value reaches, so 1536 bytes gives "1.5 KiB" and 1000 stays in
    /// bytes.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / 1024.0 / 1024.0 / 1024.0:N1} GiB",
        >= 1024L * 1024 => $"{bytes / 1024.0 / 1024.0:N1} MiB",
        >= 1024 => $"{bytes / 1024.0:N1} KiB",
        _ => $"{bytes:N0} bytes"
    };

    private sealed record DriveRow(
        string Name,
        string Label,
        string FileSystem,
        string Kind,
        string DeviceTarget,
        double UsedPercent,
        string CapacityText,
        string HealthText);

    private sealed record CleanupRow(string Category, string Path, string Size, string Count);
}
