/*
 * Exercises ThermalSession refresh and monitoring with counting fake capture delegates. It also
 * covers sample-age text, nvidia-smi and ACPI zone parsing, and the unavailable results fan
 * control and sensors give on this host.
 */
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;

namespace EvleVex.Tests;

public class CoolingTests
{
    /// <summary>
    /// One source with one 50 °C CPU reading, stamped at the given time so sample age can be
    /// measured from it.
    /// </summary>
    private static ThermalSnapshot Snapshot(DateTimeOffset at) =>
        new([new ThermalSourceResult("Zone", "1 reading", "", [new ThermalReading(ThermalKind.Temperature, "CPU", 50, "°C")], at)]);

    [Fact]
    public async Task ARefreshIsOneAtATimeAndAFailureIsReported()
    {
        int captures = 0;
        var gate = new TaskCompletionSource<ThermalSnapshot>();
        // Capture waits on the gate, so the first refresh stays in flight while the second is
        // attempted.
        var session = new ThermalSession(_ => { captures++; return gate.Task; }, () => 2);
        int changes = 0;
        session.Changed += (_, _) => changes++;

        Task first = session.RefreshAsync();
        Assert.True(session.Busy);
        // The second refresh returns while the first is busy without capturing, so captures stays
        // 1; the test expects Changed to be raised twice for the single refresh.
        await session.RefreshAsync();
        gate.SetResult(Snapshot(DateTimeOffset.Now));
        await first;
        Assert.Equal((1, false, 2), (captures, session.Busy, changes));
        Assert.NotNull(session.Snapshot);

        // The capture throws, and the message is expected in Error, with Busy cleared afterwards.
        var failing = new ThermalSession(_ => throw new UnauthorizedAccessException("access denied"), () => 2);
        await failing.RefreshAsync();
        Assert.Equal("access denied", failing.Error);
        Assert.False(failing.Busy);
    }

    [Fact]
    public async Task MonitoringRefreshesAtTheIntervalUntilStopped()
    {
        int captures = 0;
        var session = new ThermalSession(_ => { captures++; return Task.FromResult(Snapshot(DateTimeOffset.Now)); }, () => 1);
        session.Start();
        Assert.True(session.Monitoring);
        await TestSupport.WaitUntil(() => captures >= 2);
        session.Stop();
        Assert.False(session.Monitoring);
        int stopped = captures;
        // Waiting 1.3 s, past the 1-second setting, shows that no capture happens after Stop.
        await Task.Delay(1300);
        Assert.Equal(stopped, captures);
    }

    [Fact]
    public void SampleAgeTellsHowOldAndWhenStale()
    {
        var clock = new ManualClock(DateTimeOffset.UtcNow);
        ThermalSourceResult source = Snapshot(clock.Now).Sources[0];
        Assert.Equal("Sampled just now", ThermalParsing.SampleAge(source, clock, false, 2));
        clock.Now += TimeSpan.FromSeconds(5);
        Assert.Equal("Sampled 5 s ago", ThermalParsing.SampleAge(source, clock, false, 2));
        // The stale note appears only when the third argument is true and the age passes the
        // limit: 5 s exceeds 4 s (twice 2), but not twice 5.
        Assert.Equal("Sampled 5 s ago · stale: no new sample in 4 s", ThermalParsing.SampleAge(source, clock, true, 2));
        Assert.Equal("Sampled 5 s ago", ThermalParsing.SampleAge(source, clock, true, 5));
        // 185 s is shown in whole minutes as 3 min.
        clock.Now += TimeSpan.FromMinutes(3);
        Assert.Equal("Sampled 3 min ago", ThermalParsing.SampleAge(source, clock, false, 2));
    }

    [Fact]
    public void NvidiaSmiAndAcpiOutputIsParsed()
    {
        // Both CRLF and LF line ends are accepted, and a "[N/A]" fan value becomes null.
        var rows = NvidiaSmi.Parse("NVIDIA GeForce RTX 4070, 58, 7420, 67, 48\r\nTesla T4, 0, 1, 40, [N/A]\n");
        Assert.Equal(new NvidiaSmi.GpuRow("NVIDIA GeForce RTX 4070", 58, 7420, 67, 48), rows[0]);
        Assert.Null(rows[1].FanPercent);
        // Tenths of kelvin: 3221.5 / 10 = 322.15 K, and 322.15 − 273.15 = 49 °C.
        ThermalReading zone = Assert.Single(ThermalParsing.ParseAcpiZones("""{"name":"ACPI\\ThermalZone\\TZ00_0","tenthsKelvin":3221.5}"""));
        Assert.Equal(49, zone.Value, 6);
        Assert.Equal("ACPI\\ThermalZone\\TZ00_0: 49 °C", zone.ToString());
    }

    [Fact]
    public async Task FanControlAndSensorsSayWhyTheyAreUnavailableHere()
    {
        // Without the driver, the constructor throws, and every probe source reads Unavailable
        // with no readings.
        var error = Assert.Throws<InvalidOperationException>(() => new NvidiaFanControl());
        Assert.Contains("NVIDIA driver", error.Message);
        ThermalSnapshot snapshot = await new ThermalProbe().CaptureAsync(default);
        Assert.All(snapshot.Sources, source => Assert.Equal(("Unavailable", 0), (source.StateText, source.Readings.Count)));
    }
}
