/*
 * Runs FleetStub on a free port with pc-1 controllable, pc-2 with remote control disabled and pc-3
 * silent. Computers report every 100 ms, and each report lives 120 s. The tests drive the stub
 * through FleetControlClient and move its clock with OffsetMs instead of waiting.
 */
using EvleVex.Stubs;
using ZENDADOR.PCSteward.Core.Fleet;

namespace EvleVex.Tests;

public sealed class FleetTests : IDisposable
{
    private const string Key = "test-control-key";
    private readonly string _origin = $"http://127.0.0.1:{TestSupport.FreePort()}/";
    private readonly FleetStub _server;

    /// <summary>
    /// Runs once per test, since xUnit builds a new instance each time, so every test starts with
    /// no commands.
    /// </summary>
    public FleetTests() => _server = FleetStub.Start(_origin, Key, ["pc-1=Workstation", "pc-2=Render:disabled", "pc-3=Lab:silent"], 100, 120);

    public void Dispose() => _server.Dispose();

    [Fact]
    public async Task AReadingListsTheComputersAndWhichCanBeControlled()
    {
        using var client = new FleetControlClient(_origin, Key);
        ControlReading reading = await client.ReadAsync(default);
        Assert.Same(reading, client.Last);
        Assert.Equal(["Workstation", "Render", "Lab"], reading.View.Nodes.Select(node => node.DisplayName));
        // Only Workstation is controllable: Render has remote control off, and Lab never reports,
        // so it stays offline.
        Assert.Equal([true, false, false], reading.View.Nodes.Select(reading.CanControl));
        Assert.False(reading.View.Nodes[2].Online);
        // With no offset, the client's estimate of server time should sit within a second of the
        // local clock.
        Assert.InRange(reading.EstimatedServerTimeMs - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), -1000, 1000);

        _server.OffsetMs += 61_000;
        ControlReading later = await client.ReadAsync(default);
        // A report with only 59 s left is expected to rule the computer out of control, even
        // though it has not expired.
        Assert.False(later.CanControl(later.View.Nodes[0] with { ReportExpiresAtMs = later.EstimatedServerTimeMs + 59_000 }));
    }

    [Fact]
    public async Task APauseIsAcceptedConfirmedByTheComputersReportAndEndsAfterItsSecondsAndAResumeIsConfirmed()
    {
        using var client = new FleetControlClient(_origin, Key);
        ControlNode node = (await client.ReadAsync(default)).View.Nodes[0];
        ControlReading accepted = await client.ChangeAsync(node, true, 900, "cmd-pause", default);
        ControlCommand command = accepted.View.Nodes[0].LastCommand!;
        Assert.Equal(("cmd-pause", true, 900), (command.CommandId, command.Pause, command.Seconds));
        Assert.NotEqual("cmd-pause", accepted.View.Nodes[0].Reported!.LastCommandId);

        // Waiting past the 100 ms report interval lets the next request run that report, which
        // applies the pause.
        await Task.Delay(150);
        ControlReport report = (await client.ReadAsync(default)).View.Nodes[0].Reported!;
        Assert.Equal((true, command.Revision, "cmd-pause"), (report.Paused, report.Revision, report.LastCommandId));
        // Moving 900 s ahead reaches the pause's end, so the report made on the next read shows it
        // lifted.
        _server.OffsetMs += 900_000;
        Assert.False((await client.ReadAsync(default)).View.Nodes[0].Reported!.Paused);

        await client.ChangeAsync(node, false, 0, "cmd-resume", default);
        await Task.Delay(150);
        ControlReport resumed = (await client.ReadAsync(default)).View.Nodes[0].Reported!;
        Assert.Equal((false, "cmd-resume"), (resumed.Paused, resumed.LastCommandId));
    }

    [Fact]
    public async Task AWrongKeyIsRefused()
    {
        using var client = new FleetControlClient(_origin, "wrong");
        var error = await Assert.ThrowsAsync<FleetException>(() => client.ReadAsync(default));
        Assert.True(error.AuthenticationRejected);
        Assert.Null(client.Last);
    }

    [Fact]
    public async Task AnUndeliveredCommandExpires()
    {
        string origin = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        // Reports come every 90 s, so after the first read applies nothing, the next report is not
        // due for 90 s.
        using var slow = FleetStub.Start(origin, Key, ["pc-1=Workstation"], 90_000, 300);
        using var client = new FleetControlClient(origin, Key);
        ControlNode node = (await client.ReadAsync(default)).View.Nodes[0];
        await client.ChangeAsync(node, true, 900, "cmd-late", default);
        // By 91 s, the command's delivery window is expected to have passed, so the report
        // discards it instead of pausing.
        slow.OffsetMs += 91_000;
        ControlReading reading = await client.ReadAsync(default);
        ControlNode after = reading.View.Nodes[0];
        Assert.Equal((false, (string?)null), (after.Reported!.Paused, after.Reported.LastCommandId));
        Assert.True(after.LastCommand!.ExpiresAtMs <= reading.EstimatedServerTimeMs);
    }
}
