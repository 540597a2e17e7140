/*
 * Reads temperatures and fan speeds for the Cooling page, and refreshes them on demand or on a
 * timer. ThermalProbe queries ACPI thermal zones through a PowerShell CIM query and the GPU
 * through nvidia-smi. It turns each source into a result with a status, an access note and its
 * readings, so a refused or missing source appears as its own result. ThermalParsing holds the
 * conversions and texts. ThermalSession wraps any capture function, keeps the latest snapshot or
 * error, and raises Changed around each change of state.
 */
using System.Globalization;
using System.Text.Json;
using ZENDADOR.PCSteward.Core.Models;

namespace ZENDADOR.PCSteward.Core.Services;

/// <summary>
/// Reads the temperature sources Windows exposes without a driver of ours: the ACPI thermal zones
/// and, where NVIDIA's nvidia-smi is installed, the GPU. Each source says what limits its access.
/// </summary>
public sealed class ThermalProbe
{
    public const string AcpiSource = "ACPI thermal zones", NvidiaSource = "NVIDIA GPU (nvidia-smi)";

    public async Task<ThermalSnapshot> CaptureAsync(CancellationToken cancellationToken)
    {
        // Off Windows neither tool is run; both sources come back as unavailable with the same
        // explanation.
        if (!OperatingSystem.IsWindows())
            return new ThermalSnapshot(new[] { AcpiSource, NvidiaSource }.Select(source => new ThermalSourceResult(source, "Unavailable",
                "Sensors are read only on Windows; this PC runs another operating system.", [], DateTimeOffset.Now)).ToArray());
        // The nvidia-smi read is started before the ACPI read is awaited, so the two tools run at
        // the same time; the ACPI result still comes first in the snapshot.
        Task<ThermalSourceResult> gpu = ReadNvidiaAsync(cancellationToken);
        return new ThermalSnapshot([await ReadAcpiAsync(cancellationToken), await gpu]);
    }

    public static ThermalSnapshot Demonstration()
    {
        DateTimeOffset now = DateTimeOffset.Now;
        return new ThermalSnapshot(
        [
            new(AcpiSource, "2 readings", "Firmware-reported zone temperatures; they may lag the processor's own sensors.",
                [new(ThermalKind.Temperature, "CPU zone", 61, "°C"), new(ThermalKind.Temperature, "Chassis zone", 44, "°C")], now),
            new(NvidiaSource, "2 readings", "Read through NVIDIA's nvidia-smi.",
                [new(ThermalKind.Temperature, "NVIDIA GeForce RTX 4070", 67, "°C"), new(ThermalKind.FanSpeed, "NVIDIA GeForce RTX 4070 fan", 48, "%")], now)
        ]);
    }

    private static async Task<ThermalSourceResult> ReadAcpiAsync(CancellationToken cancellationToken)
    {
        var output = await ExternalTool.PowerShellAsync(
            "Get-CimInstance -Namespace root/wmi -ClassName MSAcpi_ThermalZoneTemperature -ErrorAction Stop | ForEach-Object { @{ name = $_.InstanceName; tenthsKelvin = [double]$_.CurrentTemperature } } | ConvertTo-Json -Compress",
            cancellationToken);
        // Any nonzero PowerShell exit code is treated as refused access, and AcpiRefusal words the
        // reason from the error text.
        if (output.ExitCode != 0)
            return new(AcpiSource, "Access refused", ThermalParsing.AcpiRefusal(output.StandardError), [], DateTimeOffset.Now);
        ThermalReading[] readings = ThermalParsing.ParseAcpiZones(output.StandardOutput);
        return new(AcpiSource, readings.Length == 0 ? "No zones reported" : $"{readings.Length} readings",
            "Firmware-reported zone temperatures; they may lag the processor's own sensors, and many PCs expose none.", readings, DateTimeOffset.Now);
    }

    private static async Task<ThermalSourceResult> ReadNvidiaAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Each GPU gives up to two readings, a temperature and a fan speed. Fields that
            // nvidia-smi left null are dropped by OfType rather than shown as zero.
            var readings = (await NvidiaSmi.QueryAsync(cancellationToken)).SelectMany(gpu => new[]
            {
                gpu.TemperatureC is { } temperature ? new ThermalReading(ThermalKind.Temperature, gpu.Name, temperature, "°C") : null,
                gpu.FanPercent is { } fan ? new ThermalReading(ThermalKind.FanSpeed, gpu.Name + " fan", fan, "%") : null
            }).OfType<ThermalReading>().ToArray();
            return new(NvidiaSource, readings.Length == 0 ? "No readings" : $"{readings.Length} readings", "Read through NVIDIA's nvidia-smi; fans a GPU does not expose are left out.", readings, DateTimeOffset.Now);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            return new(NvidiaSource, "Unavailable", $"nvidia-smi could not be read: {exception.Message}", [], DateTimeOffset.Now);
        }
    }
}

public static class ThermalParsing
{
    /// <summary>MSAcpi_ThermalZoneTemperature reports tenths of a kelvin.</summary>
    public static ThermalReading[] ParseAcpiZones(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return [];
        JsonElement root = JsonDocument.Parse(json).RootElement;
        // ConvertTo-Json writes a single zone as an object rather than an array, so both shapes
        // are accepted. The value 3000 is 300.0 K, which is 26.85 °C before rounding to one
        // decimal. Malformed JSON throws out of the capture.
        return (root.ValueKind == JsonValueKind.Array ? root.EnumerateArray().ToArray() : [root])
            .Select(zone => new ThermalReading(ThermalKind.Temperature, zone.GetProperty("name").GetString() ?? "Zone",
                Math.Round(zone.GetProperty("tenthsKelvin").GetDouble() / 10 - 273.15, 1), "°C")).ToArray();
    }

    public static string AcpiRefusal(string error) => error.Contains("denied", StringComparison.OrdinalIgnoreCase)
        ? "Windows refuses access to the thermal zones without administrator rights; run the app as administrator to read them."
        : $"Windows did not expose ACPI thermal zones: {error.Trim()}";

    /// <summary>How old a source's sample is; while monitoring, a sample older than two intervals is called stale.</summary>
    public static string SampleAge(ThermalSourceResult source, TimeProvider time, bool monitoring, int seconds)
    {
        // The age is clamped at zero, so a sample stamped after the provider's current time reads
        // as just now. When monitoring every 5 s, an age of 12 s gives "Sampled 12 s ago · stale:
        // no new sample in 10 s", and an age of 180 s gives "Sampled 3 min ago".
        double age = Math.Max(0, (time.GetUtcNow() - source.SampledAt).TotalSeconds);
        string text = age < 1 ? "Sampled just now" : age < 120 ? $"Sampled {age:0} s ago" : $"Sampled {age / 60:0} min ago";
        return monitoring && age > 2 * seconds ? text + string.Create(CultureInfo.InvariantCulture, $" · stale: no new sample in {seconds * 2} s") : text;
    }
}

/// <summary>The Cooling page's refresh: one capture at a time, and a periodic one while monitoring.</summary>
public sealed class ThermalSession(Func<CancellationToken, Task<ThermalSnapshot>> capture, Func<int> seconds)
{
    private CancellationTokenSource? _monitor;

    public event EventHandler? Changed;
    public ThermalSnapshot? Snapshot { get; private set; }
    public bool Busy { get; private set; }
    public bool Monitoring => _monitor is not null;
    public string? Error { get; private set; }

    public async Task RefreshAsync()
    {
        // An overlapping request is dropped rather than queued, so a timer tick during a manual
        // refresh does nothing. The capture gets no cancellation token, so Stop never aborts a
        // capture that is already running.
        if (Busy) return;
        Busy = true;
        Changed?.Invoke(this, EventArgs.Empty);
        try
        {
            Snapshot = await capture(CancellationToken.None);
            Error = null;
        }
        catch (Exception exception) { Error = exception.Message; }
        finally
        {
            Busy = false;
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Start()
    {
        if (_monitor is not null) return;
        _monitor = new CancellationTokenSource();
        // The loop starts without being awaited and refreshes at once; Monitoring is true as soon
        // as the token source exists.
        _ = MonitorAsync(_monitor.Token);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    public void Stop()
    {
        // Cancelling ends the loop at its next delay or its next loop check. A capture that is in
        // progress still finishes and updates Snapshot.
        _monitor?.Cancel();
        _monitor = null;
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private async Task MonitorAsync(CancellationToken token)
    {
        while (!token.IsCancellationRequested)
        {
            await RefreshAsync();
            // The interval is read anew each round, so a changed setting applies from the next
            // wait.
            try { await Task.Delay(TimeSpan.FromSeconds(seconds()), token); }
            catch (OperationCanceledException) { return; }
        }
    }
}
