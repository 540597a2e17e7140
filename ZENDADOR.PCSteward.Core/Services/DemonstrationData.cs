/*
 * Builds a fixed, invented report for demonstration mode, filling every section a scan can fill.
 * All times are offsets from one moment taken per call, so each call looks freshly captured, and
 * the reliability counts are computed from the same event list the report carries.
 */
using ZENDADOR.PCSteward.Core.Models;

namespace ZENDADOR.PCSteward.Core.Services;

/// <summary>A made-up PC for demonstration mode (--demo): every part filled, nothing of this PC read.</summary>
public static class DemonstrationData
{
    /// <summary>
    /// Returns a new report on each call; only the times differ between calls.
    /// </summary>
    public static DiagnosticReport Report()
    {
        // Read once so related times agree: LastBootAt 6.4 days back matches the 6.4-day Uptime,
        // and LastSuccessfulUpdate 9 days back matches the successful update event.
        DateTimeOffset now = DateTimeOffset.Now;
        // Three failures and one success across crash, hang and update kinds, all within the
        // fourteen days the reliability snapshot covers.
        ReliabilityEventSnapshot[] events =
        [
            new(now.AddDays(-1), "Application crash", "Failure", "PhotoStudio", "Faulting application PhotoStudio.exe, module gfxcore.dll."),
            new(now.AddDays(-3), "Update", "Failure", "Cumulative Update for Windows 11", "Installation failed with error 0x800f0922."),
            new(now.AddDays(-6), "Application hang", "Failure", "Mail", "The program stopped interacting with Windows."),
            new(now.AddDays(-9), "Update", "Success", "Security Intelligence Update", "Installation succeeded.")
        ];
        // The figures agree with how the scanner derives them: each drive's FreePercent is free
        // over total space, as 39.1 of 476.3 GiB gives 8.2 and 0.3 of 15.0 gives 2.0, and the G
        // drive's device target is not a disk volume, so DriveKind would call it virtual. The data
        // includes an unsigned process, a disconnected session, a disabled task and a pending
        // restart, so those cases have something to show. HealthScore, Headline, Findings,
        // IsPartial and CollectionWarnings are left at their defaults here.
        return new DiagnosticReport
        {
            CapturedAt = now,
            PerformanceAvailable = true,
            System = new SystemSnapshot
            {
                CpuPercent = 37, LogicalProcessors = 16, MemoryUsedPercent = 84, AvailableMemoryGiB = 5.1, ProcessCount = 241, Uptime = TimeSpan.FromDays(6.4),
                Drives =
                [
                    new("C:\\", "Windows", "NTFS", "Local storage", @"\Device\HarddiskVolume3", 8.2, 39.1, 476.3, true),
                    new("D:\\", "Data", "NTFS", "Local storage", @"\Device\HarddiskVolume5", 61.5, 1145.8, 1863.0, true),
                    new("G:\\", "Cloud Drive", "FAT32", "Virtual or cloud drive", @"\Device\CloudDrive", 2.0, 0.3, 15.0, true)
                ]
            },
            Gpu = new GpuSnapshot(true, 58, 7420, "NVIDIA GeForce RTX 4070"),
            Processes =
            [
                new("chrome", "Google LLC", "CN=Google LLC, O=Google LLC", "Valid", @"C:\Program Files\Google\Chrome\Application\chrome.exe", 32, 6.4, 3120, 640, 9800),
                new("PhotoStudio", "Example Imaging Ltd.", "CN=Example Imaging Ltd.", "Valid", @"C:\Program Files\PhotoStudio\PhotoStudio.exe", 1, 12.8, 2240, 96, 1400),
                new("ParallelWorker", "ZENDADOR", "CN=ZENDADOR", "Valid", @"C:\Program Files\ZENDADOR\ParallelWorker.exe", 2, 9.1, 1510, 58, 820),
                new("svchost", "Microsoft Corporation", "CN=Microsoft Windows Publisher", "Valid", @"C:\Windows\System32\svchost.exe", 84, 2.2, 1290, 1100, 31000),
                new("helperupdater", "", "", "NotSigned", @"C:\Users\Demo\AppData\Local\Helper\helperupdater.exe", 1, 0.3, 48, 9, 210)
            ],
            Broker = new BrokerSnapshot(true, true, "Ready", 2, 6144, TimeSpan.FromMilliseconds(4), null, ParallelWorkState.Working),
            Sessions =
            [
                new(1, "Demo", "Console", "Active", true, false, 198, 9800),
                new(2, "Guest", "", "Disconnected", false, true, 37, 1240)
            ],
            ScheduledTasks =
            [
                new("ScheduledDefrag", @"\Microsoft\Windows\Defrag\ScheduledDefrag", "SYSTEM", "Weekly", true, true, "Ready", 0),
                new("HelperUpdaterTaskMachineUA", @"\HelperUpdaterTaskMachineUA", "SYSTEM", "Daily every 60 minutes", true, false, "Ready", 0),
                new("PhotoStudio Sync", @"\PhotoStudio Sync", "Demo", "Logon", false, false, "Disabled", unchecked((int)0x8004131F))
            ],
            StartupItems =
            [
                new("PhotoStudio Tray", "PhotoStudioTray.exe", @"HKU\...\Run", "Demo"),
                new("Helper Updater", "helperupdater.exe", "Startup", "Public")
            ],
            Services =
            [
                new("Spooler", "Print Spooler", "spoolsv.exe", "Running", "Auto", "LocalSystem"),
                new("ZendadorBroker", "ZENDADOR Broker", "ZendadorBroker.exe", "Running", "Auto", "LocalSystem"),
                new("HelperUpdateSvc", "Helper Update Service", "helperupdater.exe", "Stopped", "Manual", "LocalSystem")
            ],
            WindowsHealth = new WindowsHealthSnapshot
            {
                ProductName = "Windows 11 Pro", DisplayVersion = "24H2", BuildNumber = "26100.2894", RestartPending = true, RestartReasons = ["Windows Update"],
                LastSuccessfulUpdate = now.AddDays(-9), LastBootAt = now.AddDays(-6.4), Battery = new BatterySnapshot(true, 76, "On AC power"),
                DeviceIssues = [new("Bluetooth LE Enumerator", "Error", 43), new("Legacy Serial Port", "Disabled", 22)]
            },
            Reliability = WindowsSources.ReliabilityCounts(events)
        };
    }
}
