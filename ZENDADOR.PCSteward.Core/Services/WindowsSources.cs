/*
 * Fills the Windows-only parts of a diagnostic report, and records a warning labelled with a name
 * from Names for each part it could not read. AddAsync starts the nvidia-smi query first and reads
 * sessions through Windows' session API. It then runs one PowerShell script whose parts each
 * return either an ok value or an error, and merges each successful part into a new copy of the
 * report. The remaining helpers turn the script's JSON into snapshot records, and ParseReliability
 * derives the failure counts the analysis uses.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using ZENDADOR.PCSteward.Core.Models;

namespace ZENDADOR.PCSteward.Core.Services;

/// <summary>
/// The sources read only on Windows, each through Windows' own API or tool. One PowerShell run reads
/// every CIM, registry and task source, each part on its own so that one failure leaves the others.
/// </summary>
internal static class WindowsSources
{
    /// <summary>
    /// Each label is the prefix AddAsync puts before a warning from that source.
    /// </summary>
    public static readonly string[] Names = ["CPU and memory load", "Signatures", "Drive device targets", "Sessions", "Scheduled tasks",
        "Startup items", "Services", "Windows health", "Reliability", "GPU telemetry"];

    /// <summary>
    /// Part runs one block with every error made terminating by the Stop preference, so each key
    /// holds either ok with the block's result or error with its message. Iso gives a UTC
    /// round-trip ISO 8601 string, or nothing when there is no date. The paths to check arrive as a
    /// JSON array in EVLEVEX_PATHS rather than in the script text. A trigger class loses its
    /// MSFT_Task prefix and Trigger suffix, so MSFT_TaskDailyTrigger reads Daily, and a PT15M
    /// repetition adds " every 15 minutes".
    /// </summary>
    private const string Script = """
        $ErrorActionPreference = 'Stop'
        function Part($block) { try { @{ ok = & $block } } catch { @{ error = $_.Exception.Message } } }
        function Iso($date) { if ($date) { ([datetime]$date).ToUniversalTime().ToString('o') } }
        $paths = ConvertFrom-Json $env:EVLEVEX_PATHS
        @{
          perf = Part { $os = Get-CimInstance Win32_OperatingSystem; @{ cpu = [double](Get-CimInstance Win32_Processor | Measure-Object LoadPercentage -Average).Average; total = [double]$os.TotalVisibleMemorySize; free = [double]$os.FreePhysicalMemory } }
          signatures = Part { @($paths | ForEach-Object { $s = Get-AuthenticodeSignature -LiteralPath $_; @{ path = $_; status = "$($s.Status)"; signer = "$($s.SignerCertificate.Subject)" } }) }
          tasks = Part { @(Get-ScheduledTask | ForEach-Object { $info = $_ | Get-ScheduledTaskInfo -ErrorAction SilentlyContinue; @{ name = $_.TaskName; path = $_.TaskPath + $_.TaskName; principal = "$($_.Principal.UserId)$($_.Principal.GroupId)"; author = "$($_.Author)"; enabled = [bool]$_.Settings.Enabled; state = "$($_.State)"; result = [long]$info.LastTaskResult; triggers = (@($_.Triggers | ForEach-Object { ($_.CimClass.CimClassName -replace '^MSFT_Task|Trigger$', '') + $(if ($_.Repetition.Interval) { ' every ' + [Xml.XmlConvert]::ToTimeSpan($_.Repetition.Interval).TotalMinutes + ' minutes' }) }) -join ', ') } }) }
          startup = Part { @(Get-CimInstance Win32_StartupCommand | ForEach-Object { @{ name = "$($_.Name)"; command = "$($_.Command)"; location = "$($_.Location)"; user = "$($_.User)" } }) }
          services = Part { @(Get-CimInstance Win32_Service | ForEach-Object { @{ name = "$($_.Name)"; display = "$($_.DisplayName)"; path = "$($_.PathName)"; state = "$($_.State)"; mode = "$($_.StartMode)"; account = "$($_.StartName)" } }) }
          health = Part {
            $cv = Get-ItemProperty 'HKLM:\SOFTWARE\Microsoft\Windows NT\CurrentVersion'
            $reasons = @(); $warnings = @()
            if (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired') { $reasons += 'Windows Update' }
            if (Test-Path 'HKLM:\SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending') { $reasons += 'Component servicing' }
            if (Get-ItemProperty 'HKLM:\SYSTEM\CurrentControlSet\Control\Session Manager' -Name PendingFileRenameOperations -ErrorAction SilentlyContinue) { $reasons += 'Pending file renames' }
            $update = try { Iso (New-Object -ComObject Microsoft.Update.AutoUpdate).Results.LastInstallationSuccessDate } catch { $warnings += 'Last successful update: ' + $_.Exception.Message }
            $battery = @(Get-CimInstance Win32_Battery) | Select-Object -First 1
            @{ product = "$($cv.ProductName)"; version = "$($cv.DisplayVersion)"; build = "$($cv.CurrentBuildNumber).$($cv.UBR)"; reasons = $reasons; update = $update
               boot = Iso (Get-CimInstance Win32_OperatingSystem).LastBootUpTime; warnings = $warnings
               battery = $(if ($battery) { @{ charge = $battery.EstimatedChargeRemaining; status = [int]$battery.BatteryStatus } })
               devices = @(Get-CimInstance Win32_PnPEntity -Filter 'ConfigManagerErrorCode <> 0' | ForEach-Object { @{ name = "$($_.Name)"; status = "$($_.Status)"; code = [int]$_.ConfigManagerErrorCode } }) }
          }
          reliability = Part {
            $since = [Management.ManagementDateTimeConverter]::ToDmtfDateTime((Get-Date).AddDays(-14))
            @(Get-CimInstance Win32_ReliabilityRecords -Filter "TimeGenerated >= '$since'" | ForEach-Object { @{ time = Iso $_.TimeGenerated; source = "$($_.SourceName)"; id = [int]$_.EventIdentifier; product = "$($_.ProductName)"; message = "$($_.Message)" } })
          }
        } | ConvertTo-Json -Depth 8 -Compress
        """;

    [SupportedOSPlatform("windows")]
    public static async Task<DiagnosticReport> AddAsync(DiagnosticReport report, IReadOnlyList<DiagnosticScanner.ProcessSample> samples, List<string> warnings, CancellationToken cancellationToken)
    {
        // Started first so that nvidia-smi runs while the rest is read; it is awaited only at the
        // end.
        Task<(GpuSnapshot Snapshot, bool Failed)> gpu = ReadGpuAsync(cancellationToken);
        // Any ready drive with an empty device target records a single warning that covers all
        // such drives.
        if (report.System.Drives.Any(drive => drive.IsReady && drive.DeviceTarget.Length == 0)) warnings.Add("Drive device targets: Windows did not resolve every drive's device.");
        // Part turns a failing session enumeration into a "Sessions" warning and an empty list.
        report = report with { Sessions = Part(warnings, "Sessions", () => ReadSessions(samples), []) };
        // Stays undefined if PowerShell fails or prints something other than JSON. Section then
        // returns null for every part, so only the one PowerShell warning is recorded.
        JsonElement parts = default;
        try
        {
            string paths = JsonSerializer.Serialize(report.Processes.Select(group => group.ExecutablePath).Where(path => path.Length > 0).Distinct());
            var output = await ExternalTool.PowerShellAsync(Script, cancellationToken, new Dictionary<string, string> { ["EVLEVEX_PATHS"] = paths });
            parts = JsonDocument.Parse(output.StandardOutput).RootElement;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            warnings.Add($"Windows sources: PowerShell could not read them ({exception.Message}).");
        }
        // Returns a part's ok value, or records its error under the label and returns null. An ok
        // value that is JSON null is still returned, and Items reads it as no items.
        JsonElement? Section(string name, string label)
        {
            if (parts.ValueKind != JsonValueKind.Object) return null;
            if (parts.GetProperty(name).TryGetProperty("ok", out JsonElement value)) return value;
            warnings.Add($"{label}: {parts.GetProperty(name).GetProperty("error").GetString()}");
            return null;
        }
        if (Section("perf", "CPU and memory load") is { } perf)
        {
            // Win32_OperatingSystem reports memory in kilobytes, so a total of 16777216 with
            // 4194304 free gives 75% used and 4.0 GiB available. A zero total gives 0% instead of
            // a division by zero.
            double total = perf.GetProperty("total").GetDouble(), free = perf.GetProperty("free").GetDouble();
            report = report with
            {
                PerformanceAvailable = true,
                System = report.System with { CpuPercent = perf.GetProperty("cpu").GetDouble(), MemoryUsedPercent = total > 0 ? (total - free) * 100 / total : 0, AvailableMemoryGiB = free / 1048576 }
            };
        }
        if (Section("signatures", "Signatures") is { } signatures)
        {
            // Signature results are matched to process groups by path, ignoring case. A group with
            // no result, such as one whose path was empty and so was never sent, is marked as
            // having no executable path.
            var byPath = Items(signatures).ToDictionary(item => Text(item, "path"), StringComparer.OrdinalIgnoreCase);
            report = report with
            {
                Processes = report.Processes.Select(group => byPath.TryGetValue(group.ExecutablePath, out JsonElement item)
                    ? group with { SignatureStatus = Text(item, "status"), SignerSubject = Text(item, "signer") }
                    : group with { SignatureStatus = "Executable path unavailable" }).ToArray()
            };
        }
        // A task is flagged as Microsoft's when its path starts with \Microsoft\ or its author
        // contains Microsoft. The last result arrives as a long and is narrowed without overflow
        // checking, so 4294967295 becomes -1.
        if (Section("tasks", "Scheduled tasks") is { } tasks)
            report = report with
            {
                ScheduledTasks = Items(tasks).Select(item => new ScheduledTaskSnapshot(Text(item, "name"), Text(item, "path"), Text(item, "principal"),
                    Text(item, "triggers") is { Length: > 0 } triggers ? triggers : "No trigger", item.GetProperty("enabled").GetBoolean(),
                    Text(item, "path").StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase) || Text(item, "author").Contains("Microsoft", StringComparison.OrdinalIgnoreCase),
                    Text(item, "state"), unchecked((int)item.GetProperty("result").GetInt64()))).ToArray()
            };
        if (Section("startup", "Startup items") is { } startup)
            report = report with { StartupItems = Items(startup).Select(item => new StartupItemSnapshot(Text(item, "name"), ExecutableName(Text(item, "command")), Text(item, "location"), Text(item, "user"))).ToArray() };
        if (Section("services", "Services") is { } services)
            report = report with
            {
                Services = Items(services).Select(item => new ServiceSnapshot(Text(item, "name"), Text(item, "display"), ExecutableName(Text(item, "path")),
                    Text(item, "state"), Text(item, "mode"), Text(item, "account"))).ToArray()
            };
        if (Section("health", "Windows health") is { } health) report = report with { WindowsHealth = ParseHealth(health) };
        if (Section("reliability", "Reliability") is { } reliability) report = report with { Reliability = ParseReliability(Items(reliability), DateTimeOffset.Now) };
        (GpuSnapshot gpuSnapshot, bool gpuFailed) = await gpu;
        report = report with { Gpu = gpuSnapshot };
        // Only a failing, installed nvidia-smi adds a warning; a missing tool or a PC with no GPU
        // just leaves the error text in the snapshot.
        if (gpuFailed) warnings.Add($"GPU telemetry: {gpuSnapshot.Error}");
        return report;
    }

    /// <summary>
    /// Runs one read in C# and turns any exception, cancellation included, into a labelled warning
    /// plus the given empty value.
    /// </summary>
    private static T Part<T>(List<string> warnings, string label, Func<T> read, T empty)
    {
        try { return read(); }
        catch (Exception exception) { warnings.Add($"{label}: {exception.Message}"); return empty; }
    }

    /// <summary>
    /// PowerShell unrolls a block's output, so a part yielding one item serializes as an object and
    /// one yielding none as null; all three shapes are accepted here.
    /// </summary>
    private static IEnumerable<JsonElement> Items(JsonElement element) =>
        element.ValueKind == JsonValueKind.Array ? element.EnumerateArray() : element.ValueKind == JsonValueKind.Object ? [element] : [];

    /// <summary>
    /// Missing or null properties read as empty text; any other value gives its raw JSON text, so
    /// numbers come back as digits.
    /// </summary>
    private static string Text(JsonElement item, string name) =>
        item.TryGetProperty(name, out JsonElement value) && value.ValueKind != JsonValueKind.Null ? value.ToString() : string.Empty;

    /// <summary>The file name of a command line's program, quoted or not: "C:\A B\x.exe" -k → x.exe.</summary>
    internal static string ExecutableName(string command)
    {
        // An unquoted command is cut after its first .exe so that spaces in folders survive:
        // C:\Program Files\App\app.exe /s gives app.exe. Without .exe the first word is used, so
        // svchost -k gives svchost. Backslashes become slashes so that Path.GetFileName splits on
        // them on any platform, and an empty command gives an empty name.
        string trimmed = command.Trim();
        string program = trimmed.StartsWith('"') ? trimmed[1..].Split('"')[0]
            : trimmed.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) is var end and >= 0 ? trimmed[..(end + 4)] : trimmed.Split(' ')[0];
        return Path.GetFileName(program.Replace('\\', '/'));
    }

    internal static WindowsHealthSnapshot ParseHealth(JsonElement health)
    {
        // A null battery part means Win32_Battery returned nothing, which becomes the no-battery
        // state, and a charge that is not a number becomes null. RestartPending is true as soon as
        // any reason was collected. Status codes 6 to 9 all read as Charging, and unlisted codes
        // read as not reported.
        JsonElement battery = health.GetProperty("battery");
        return new WindowsHealthSnapshot
        {
            ProductName = Text(health, "product"),
            DisplayVersion = Text(health, "version"),
            BuildNumber = Text(health, "build"),
            RestartReasons = Items(health.GetProperty("reasons")).Select(item => item.ToString()).ToArray(),
            RestartPending = Items(health.GetProperty("reasons")).Any(),
            LastSuccessfulUpdate = Date(Text(health, "update")),
            LastBootAt = Date(Text(health, "boot")),
            Battery = battery.ValueKind == JsonValueKind.Object
                ? new BatterySnapshot(true, battery.GetProperty("charge").ValueKind == JsonValueKind.Number ? battery.GetProperty("charge").GetDouble() : null,
                    battery.GetProperty("status").GetInt32() switch { 1 => "Discharging", 2 => "On AC power", 3 => "Fully charged", 4 => "Low", 5 => "Critical", 6 or 7 or 8 or 9 => "Charging", _ => "Status not reported" })
                : new BatterySnapshot(false, null, "No battery reported by Windows"),
            DeviceIssues = Items(health.GetProperty("devices")).Select(item => new DeviceIssueSnapshot(Text(item, "name"), Text(item, "status"), item.GetProperty("code").GetInt32())).ToArray(),
            Warnings = Items(health.GetProperty("warnings")).Select(item => item.ToString()).ToArray()
        };
    }

    /// <summary>
    /// AssumeUniversal covers strings that carry no offset. The result is converted to local time,
    /// and an empty or unreadable string gives null.
    /// </summary>
    private static DateTimeOffset? Date(string text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out DateTimeOffset value) ? value.ToLocalTime() : null;

    /// <summary>
    /// Keeps the records the page and the analysis speak of, last fourteen days. An update failure is
    /// unresolved while no later success of the same product follows it.
    /// </summary>
    internal static ReliabilitySnapshot ParseReliability(IEnumerable<JsonElement> records, DateTimeOffset now)
    {
        // A record without a readable time is dated now, so it always passes the fourteen-day
        // filter. Only the listed source and event id pairs are kept, every other record is
        // dropped, and the rest are sorted newest first.
        var events = records.Select(item => (Time: Date(Text(item, "time")) ?? now, Source: Text(item, "source"), Id: item.GetProperty("id").GetInt32(), Product: Text(item, "product"), Message: Text(item, "message")))
            .Where(item => item.Time >= now.AddDays(-14))
            .Select(item => (item.Source, item.Id) switch
            {
                ("Application Error", 1000) => new ReliabilityEventSnapshot(item.Time, "Application crash", "Failure", item.Product, item.Message),
                ("Application Hang", 1002) => new ReliabilityEventSnapshot(item.Time, "Application hang", "Failure", item.Product, item.Message),
                ("EventLog", 6008) => new ReliabilityEventSnapshot(item.Time, "Unexpected shutdown", "Failure", "Windows", item.Message),
                ("Microsoft-Windows-WindowsUpdateClient", 19) => new ReliabilityEventSnapshot(item.Time, "Update", "Success", item.Product, item.Message),
                ("Microsoft-Windows-WindowsUpdateClient", 20) => new ReliabilityEventSnapshot(item.Time, "Update", "Failure", item.Product, item.Message),
                ("MsiInstaller", 11707) => new ReliabilityEventSnapshot(item.Time, "Installation", "Success", item.Product, item.Message),
                ("MsiInstaller", 11708) => new ReliabilityEventSnapshot(item.Time, "Installation", "Failure", item.Product, item.Message),
                _ => null
            })
            .OfType<ReliabilityEventSnapshot>().OrderByDescending(item => item.OccurredAt).ToArray();
        // ReliabilityCounts counts an update failure only when no success of the same product
        // comes later. A failure followed two days later by a success of that product is resolved;
        // a success followed by a failure is not. Installation events stay in the event list but
        // are in none of the four counts.
        return ReliabilityCounts(events);
    }

    /// <summary>The four counts of a list of reliability events.</summary>
    public static ReliabilitySnapshot ReliabilityCounts(IReadOnlyList<ReliabilityEventSnapshot> events) => new(
        events.Count(item => item.Kind == "Application crash"), events.Count(item => item.Kind == "Application hang"),
        events.Count(item => item.Kind == "Unexpected shutdown"),
        events.Count(item => item is { Kind: "Update", Outcome: "Failure" } && !events.Any(later => later is { Kind: "Update", Outcome: "Success" }
            && later.Product == item.Product && later.OccurredAt > item.OccurredAt)),
        events);

    [SupportedOSPlatform("windows")]
    internal static IReadOnlyList<SessionSnapshot> ReadSessions(IReadOnlyList<DiagnosticScanner.ProcessSample> samples)
    {
        // Lists the sessions on the local server; a failure throws with the Win32 error, which
        // AddAsync turns into a Sessions warning. The returned buffer belongs to Windows and is
        // freed in the finally block.
        if (!WTSEnumerateSessionsW(IntPtr.Zero, 0, 1, out IntPtr buffer, out int count)) throw new InvalidOperationException($"Windows refused to list sessions (error {Marshal.GetLastWin32Error()}).");
        try
        {
            int current = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            var sessions = new List<SessionSnapshot>();
            for (int index = 0; index < count; index++)
            {
                // The buffer holds count structures back to back, so each one is read at its index
                // times the structure's size.
                var info = Marshal.PtrToStructure<WtsSessionInfo>(buffer + index * Marshal.SizeOf<WtsSessionInfo>());
                string user = string.Empty;
                // The queried name is copied before its memory is freed, and a session that yields
                // no name is left out.
                if (WTSQuerySessionInformationW(IntPtr.Zero, info.SessionId, 5, out IntPtr name, out _))
                {
                    user = Marshal.PtrToStringUni(name) ?? string.Empty;
                    WTSFreeMemory(name);
                }
                if (user.Length == 0) continue;
                // The session's process count and working set are summed from the scan's samples
                // with the same session id.
                var own = samples.Where(sample => sample.SessionId == info.SessionId).ToArray();
                string state = info.State switch { 0 => "Active", 1 => "Connected", 4 => "Disconnected", 5 => "Idle", _ => $"State {info.State}" };
                sessions.Add(new SessionSnapshot(info.SessionId, user, info.WinStationName ?? string.Empty, state, info.SessionId == current, info.State == 4, own.Length, own.Sum(sample => sample.WorkingSetMiB)));
            }
            return sessions;
        }
        finally { WTSFreeMemory(buffer); }
    }

    [SupportedOSPlatform("windows")]
    public static string DeviceTarget(string driveName)
    {
        var target = new StringBuilder(1024);
        // The trailing backslash is removed because the lookup takes a bare drive name, so C:\
        // becomes C:. A zero return means the lookup failed and gives an empty target.
        return QueryDosDeviceW(driveName.TrimEnd('\\'), target, target.Capacity) > 0 ? target.ToString() : string.Empty;
    }

    /// <summary>A PC without nvidia-smi, or whose nvidia-smi reports no GPU, has no GPU telemetry to collect; only an installed nvidia-smi that fails leaves a gap.</summary>
    private static async Task<(GpuSnapshot Snapshot, bool Failed)> ReadGpuAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Two GPUs at 40% and 60% load with 1000 and 2000 MiB used give 50% and 3000 MiB. A
            // load or memory value that was not reported counts as 0.
            var gpus = await NvidiaSmi.QueryAsync(cancellationToken);
            if (gpus.Count == 0) return (new GpuSnapshot(Error: "nvidia-smi reported no NVIDIA GPU."), false);
            return (new GpuSnapshot(true, gpus.Average(gpu => gpu.UtilizationPercent ?? 0), gpus.Sum(gpu => gpu.MemoryUsedMiB ?? 0), string.Join(", ", gpus.Select(gpu => gpu.Name))), false);
        }
        catch (Win32Exception)
        {
            // Process.Start throws Win32Exception when the program cannot be found; this is read
            // as nvidia-smi not being installed, not as a gap.
            return (new GpuSnapshot(Error: "No NVIDIA GPU telemetry: nvidia-smi is not installed."), false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Any other failure, such as a nonzero exit code, counts as a gap; cancellation
            // propagates.
            return (new GpuSnapshot(Error: $"No compatible GPU telemetry: {exception.Message}"), true);
        }
    }

    /// <summary>
    /// Mirrors the structure the enumeration returns: an id, a pointer to a UTF-16 station name
    /// that marshalling copies into a string, and a state code.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WtsSessionInfo { public int SessionId; public string? WinStationName; public int State; }

    /// <summary>
    /// SetLastError keeps the error code that ReadSessions puts in its exception message.
    /// </summary>
    [DllImport("wtsapi32.dll", SetLastError = true)]
    private static extern bool WTSEnumerateSessionsW(IntPtr server, int reserved, int version, out IntPtr sessions, out int count);

    [DllImport("wtsapi32.dll")]
    private static extern bool WTSQuerySessionInformationW(IntPtr server, int sessionId, int infoClass, out IntPtr buffer, out int bytes);

    [DllImport("wtsapi32.dll")]
    private static extern void WTSFreeMemory(IntPtr memory);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int QueryDosDeviceW(string deviceName, StringBuilder target, int max);
}
