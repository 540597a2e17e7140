/*
 * Builds one report by starting the broker probe, sampling every process's CPU time twice half a
 * second apart while the probe runs, and reading the drives, then passing the report and process
 * samples to the Windows-only sources or recording why they were skipped. Single property reads go
 * through Read, so one process or drive that refuses a query yields fallback values instead of
 * failing the scan.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using ZENDADOR.PCSteward.Core.Models;

namespace ZENDADOR.PCSteward.Core.Services;

/// <summary>
/// Collects one report of this PC. Processes, drives and the local broker are read on any OS; the
/// other sources only on Windows. A source that cannot be read adds a collection warning and the scan
/// still finishes.
/// </summary>
public sealed class DiagnosticScanner(BrokerProbe broker)
{
    /// <summary>The interval over which each process family's share of the machine's CPU is measured.</summary>
    public static readonly TimeSpan CpuInterval = TimeSpan.FromMilliseconds(500);

    public DiagnosticScanner() : this(new BrokerProbe()) { }

    public async Task<DiagnosticReport> CaptureAsync(CancellationToken cancellationToken = default)
    {
        var warnings = new List<string>();
        // Started before the process sampling and awaited after it, so the probe's wait overlaps
        // the half-second delay.
        Task<BrokerSnapshot> brokerTask = broker.ProbeAsync(cancellationToken);
        var (groups, samples) = await CaptureProcessesAsync(cancellationToken);
        // CapturedAt is fixed here, since the object is constructed after process sampling and
        // before the broker result is awaited; later `with` copies keep it.
        var report = new DiagnosticReport
        {
            System = new SystemSnapshot
            {
                LogicalProcessors = Environment.ProcessorCount,
                ProcessCount = samples.Count,
                Uptime = TimeSpan.FromMilliseconds(Environment.TickCount64),
                Drives = CaptureDrives()
            },
            Processes = groups,
            Broker = await brokerTask
        };
        // The Windows sources receive the report, the process samples and the warnings list, and
        // return a report that replaces this one.
        if (OperatingSystem.IsWindows())
            report = await WindowsSources.AddAsync(report, samples, warnings, cancellationToken);
        else
            warnings.AddRange(WindowsSources.Names.Select(name =>
                $"{name}: not collected; this source is read only on Windows, and this PC runs {RuntimeInformation.OSDescription}."));
        return report with { CollectionWarnings = warnings };
    }

    /// <summary>The signed-in sessions Windows lists now, without their process figures.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static IReadOnlyList<SessionSnapshot> ReadWindowsSessions() => WindowsSources.ReadSessions([]);

    /// <summary>
    /// SessionId is -1 when it could not be read; WorkingSetMiB is bytes divided by 1,048,576.
    /// </summary>
    internal sealed record ProcessSample(int SessionId, string Name, string Path, double WorkingSetMiB);

    private static async Task<(ProcessGroupSnapshot[] Groups, List<ProcessSample> Samples)> CaptureProcessesAsync(CancellationToken cancellationToken)
    {
        Process[] processes = Process.GetProcesses();
        var before = processes.ToDictionary(process => process.Id, process => Read(() => process.TotalProcessorTime, TimeSpan.Zero));
        var clock = Stopwatch.StartNew();
        await Task.Delay(CpuInterval, cancellationToken);
        // Uses the measured elapsed time, not the nominal interval, times the logical processor
        // count: 500 ms on 16 processors gives 8,000 ms, so a process that used 400 ms of CPU
        // scores 5 percent.
        double machineMs = clock.Elapsed.TotalMilliseconds * Environment.ProcessorCount;
        var rows = processes.Select(process =>
        {
            // Drops values the Process object cached, so working set, threads and handles are read
            // after the interval.
            process.Refresh();
            string path = Read(() => process.MainModule?.FileName ?? string.Empty, string.Empty);
            // If the second read fails the first value is reused, giving zero; Math.Max keeps the
            // share from going below zero.
            TimeSpan cpu = Read(() => process.TotalProcessorTime, before[process.Id]) - before[process.Id];
            return (Sample: new ProcessSample(Read(() => process.SessionId, -1), Read(() => process.ProcessName, "Unknown"), path, Read(() => process.WorkingSet64, 0L) / 1048576.0),
                Cpu: Math.Max(0, cpu.TotalMilliseconds) * 100 / machineMs, Threads: Read(() => process.Threads.Count, 0), Handles: Read(() => process.HandleCount, 0));
        }).ToList();
        foreach (Process process in processes) process.Dispose();
        // Grouped by name ignoring case; the group takes the first non-empty path among its
        // members and reads that file's company name once.
        ProcessGroupSnapshot[] groups = rows.GroupBy(row => row.Sample.Name, StringComparer.OrdinalIgnoreCase).Select(group =>
        {
            string path = group.Select(row => row.Sample.Path).FirstOrDefault(item => item.Length > 0) ?? string.Empty;
            string company = path.Length == 0 ? string.Empty : Read(() => FileVersionInfo.GetVersionInfo(path).CompanyName ?? string.Empty, string.Empty);
            return new ProcessGroupSnapshot(group.Key, company, string.Empty, OperatingSystem.IsWindows() ? "Not checked" : "Not checked: signatures are read only on Windows",
                path, group.Count(), group.Sum(row => row.Cpu), group.Sum(row => row.Sample.WorkingSetMiB), group.Sum(row => row.Threads), group.Sum(row => row.Handles));
        }).ToArray();
        return (groups, rows.Select(row => row.Sample).ToList());
    }

    /// <summary>
    /// A drive that is not ready is kept with zero sizes; a ready drive is kept only if its size is
    /// above zero.
    /// </summary>
    private static DriveSnapshot[] CaptureDrives() => DriveInfo.GetDrives()
        .Select(drive => (Drive: drive, Ready: Read(() => drive.IsReady, false), Total: Read(() => drive.TotalSize, 0L)))
        // Pseudo file systems report no size; they are not storage.
        .Where(item => !item.Ready || item.Total > 0)
        .Select(item =>
        {
            DriveInfo drive = item.Drive;
            string target = OperatingSystem.IsWindows() ? WindowsSources.DeviceTarget(drive.Name) : string.Empty;
            // AvailableFreeSpace is the space free to the current user, so quotas lower it; both
            // FreePercent and FreeGiB use it.
            long free = item.Ready ? Read(() => drive.AvailableFreeSpace, 0L) : 0;
            return new DriveSnapshot(drive.Name, item.Ready ? Read(() => drive.VolumeLabel, string.Empty) : string.Empty,
                item.Ready ? Read(() => drive.DriveFormat, string.Empty) : string.Empty, DriveKind(drive.DriveType, target), target,
                item.Total > 0 ? free * 100.0 / item.Total : 0, free / 1073741824.0, item.Total / 1073741824.0, item.Ready);
        }).ToArray();

    /// <summary>
    /// On Windows a fixed drive that is not backed by a disk volume (a cloud provider's or a
    /// substituted drive) is virtual; its size can be a quota, not disk space.
    /// </summary>
    internal static string DriveKind(DriveType type, string deviceTarget) => type switch
    {
        DriveType.Fixed when OperatingSystem.IsWindows() && !deviceTarget.StartsWith(@"\Device\HarddiskVolume", StringComparison.OrdinalIgnoreCase) => "Virtual or cloud drive",
        DriveType.Fixed => "Local storage",
        DriveType.Removable => "Removable storage",
        DriveType.Network => "Network drive",
        DriveType.CDRom => "Optical drive",
        DriveType.Ram => "Memory drive",
        _ => "Virtual or cloud drive"
    };

    /// <summary>
    /// Catches every exception, so any failing read, whether refused access or a process that has
    /// exited, yields the fallback.
    /// </summary>
    internal static T Read<T>(Func<T> read, T fallback)
    {
        try { return read(); }
        catch (Exception) { return fallback; }
    }
}
