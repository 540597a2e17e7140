/*
 * Immutable shape of one scan: a top-level report with init-only properties and a nested snapshot
 * record per source. Every collection and nested snapshot defaults to an empty value rather than
 * null, Reliability excepted, so a report built from only some sources can still be read in full.
 */
namespace ZENDADOR.PCSteward.Core.Models;

/// <summary>
/// One scan of a PC: what each source collected, the warnings of the sources that could not be
/// read, and the findings, score and headline the analysis derived from them.
/// </summary>
public sealed record DiagnosticReport
{
    /// <summary>
    /// The initializer runs when the record is constructed; a copy made with `with` keeps this
    /// value, so later additions do not move the capture time.
    /// </summary>
    public DateTimeOffset CapturedAt { get; init; } = DateTimeOffset.Now;
    public bool IsPartial { get; init; }
    public int HealthScore { get; init; }
    public string Headline { get; init; } = string.Empty;
    /// <summary>
    /// The scanner sets this last, from the list its source steps append to; off Windows it holds
    /// one line per Windows-only source skipped.
    /// </summary>
    public IReadOnlyList<string> CollectionWarnings { get; init; } = [];
    public bool PerformanceAvailable { get; init; }
    public SystemSnapshot System { get; init; } = new();
    public GpuSnapshot Gpu { get; init; } = new();
    /// <summary>
    /// One entry per process name, grouped without regard to case, with counts and figures summed
    /// over the group.
    /// </summary>
    public IReadOnlyList<ProcessGroupSnapshot> Processes { get; init; } = [];
    public BrokerSnapshot Broker { get; init; } = new();
    public IReadOnlyList<DiagnosticFinding> Findings { get; init; } = [];
    public IReadOnlyList<SessionSnapshot> Sessions { get; init; } = [];
    public IReadOnlyList<ScheduledTaskSnapshot> ScheduledTasks { get; init; } = [];
    public IReadOnlyList<StartupItemSnapshot> StartupItems { get; init; } = [];
    public IReadOnlyList<ServiceSnapshot> Services { get; init; } = [];
    public WindowsHealthSnapshot WindowsHealth { get; init; } = WindowsHealthSnapshot.Empty;
    /// <summary>Null when no reliability sample was collected.</summary>
    public ReliabilitySnapshot? Reliability { get; init; }
}

/// <summary>
/// The scanner's own first step fills processor count, process count, uptime and drives; the other
/// figures keep their zero defaults there.
/// </summary>
public sealed record SystemSnapshot
{
    public double CpuPercent { get; init; }
    public int LogicalProcessors { get; init; }
    public double MemoryUsedPercent { get; init; }
    public double AvailableMemoryGiB { get; init; }
    public int ProcessCount { get; init; }
    /// <summary>
    /// The scanner derives this from Environment.TickCount64, the milliseconds since the system
    /// started.
    /// </summary>
    public TimeSpan Uptime { get; init; }
    public IReadOnlyList<DriveSnapshot> Drives { get; init; } = [];
}

/// <summary>
/// FreePercent is free over total space in percent, so 39.1 GiB free of 476.3 GiB gives 8.2; a
/// drive that is not ready carries zero sizes and an empty label and file system.
/// </summary>
public sealed record DriveSnapshot(string Name, string VolumeLabel, string FileSystem, string Kind, string DeviceTarget,
    double FreePercent, double FreeGiB, double TotalGiB, bool IsReady);

public sealed record GpuSnapshot(bool Available = false, double UtilizationPercent = 0, double MemoryUsedMiB = 0,
    string Name = "", string? Error = null);

/// <summary>
/// MachineCpuPercent is the group's CPU time over the sample interval, as a share of all logical
/// processors' time.
/// </summary>
public sealed record ProcessGroupSnapshot(string Name, string CompanyName, string SignerSubject, string SignatureStatus,
    string ExecutablePath, int Count, double MachineCpuPercent, double WorkingSetMiB, int ThreadCount, int HandleCount);

/// <summary>
/// The broker's text is matched to these names ignoring case; a null value or an unmatched name
/// becomes NotReported.
/// </summary>
public enum ParallelWorkState { NotReported, Idle, Working, Paused, Stopped, Faulted }

/// <summary>
/// The defaults are the shape of a failed probe: only Error is set, and Detected stays false.
/// </summary>
public sealed record BrokerSnapshot(bool Detected = false, bool Healthy = false, string Status = "", int ActiveLeases = 0,
    double ManagedAvailableMiB = 0, TimeSpan ResponseTime = default, string? Error = null,
    ParallelWorkState ParallelWork = ParallelWorkState.NotReported);

public sealed record SessionSnapshot(int SessionId, string UserName, string SessionName, string State, bool IsCurrent,
    bool IsDisconnected, int ProcessCount, double WorkingSetMiB);

public sealed record ScheduledTaskSnapshot(string Name, string Path, string Principal, string TriggerSummary, bool Enabled,
    bool IsMicrosoftTask, string State, int LastResult);

public sealed record StartupItemSnapshot(string Name, string ExecutableName, string Location, string User);

public sealed record ServiceSnapshot(string Name, string DisplayName, string ExecutableName, string State, string StartMode,
    string StartAccount);

public sealed record WindowsHealthSnapshot
{
    /// <summary>The snapshot of a scan that did not collect Windows health.</summary>
    public static WindowsHealthSnapshot Empty { get; } = new();
    public string ProductName { get; init; } = string.Empty;
    public string DisplayVersion { get; init; } = string.Empty;
    public string BuildNumber { get; init; } = string.Empty;
    public bool RestartPending { get; init; }
    public IReadOnlyList<string> RestartReasons { get; init; } = [];
    public DateTimeOffset? LastSuccessfulUpdate { get; init; }
    public DateTimeOffset? LastBootAt { get; init; }
    public BatterySnapshot Battery { get; init; } = new(false, null, "No battery reported");
    public IReadOnlyList<DeviceIssueSnapshot> DeviceIssues { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}

public sealed record BatterySnapshot(bool Present, double? ChargePercent, string Status);

public sealed record DeviceIssueSnapshot(string Name, string Status, int ErrorCode);

/// <summary>Windows' reliability records of the last fourteen days.</summary>
public sealed record ReliabilitySnapshot(int ApplicationCrashCount, int ApplicationHangCount, int UnexpectedShutdownCount,
    int UnresolvedUpdateFailureCount, IReadOnlyList<ReliabilityEventSnapshot> Events);

public sealed record ReliabilityEventSnapshot(DateTimeOffset OccurredAt, string Kind, string Outcome, string Product, string Detail);
