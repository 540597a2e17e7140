// Stand-in for the fleet control server (a server that commands other machines). It keeps the
// computers named at start ("id=Name", with ":disabled" or ":silent" for one that has remote control
// off or never reports), the control key it accepts, and commands with a revision and an expiry.
// Each reporting computer reports every reportMs: it takes a pending command that has not expired,
// applies it, and reports Paused, Revision and LastCommandId; its report expires after reportTtlS
// unless renewed, and a pause ends after its seconds. Reports are simulated when a request arrives.
using System.Net;
using System.Text.Json;
using ZENDADOR.PCSteward.Core.Fleet;

namespace EvleVex.Stubs;

public sealed class FleetStub : IDisposable
{
    private sealed class Computer(string id, string name, bool enabled, bool reporting)
    {
        public string Id = id, Name = name;
        public bool Enabled = enabled, Reporting = reporting, Paused;
        public long NextReportMs, PausedUntilMs, Revision;
        public long? ReportExpiresAtMs;
        public string? LastCommandId;
        public ControlCommand? Pending, Last;
    }

    private readonly List<Computer> _computers;
    private readonly IDisposable _listener;
    private readonly int _reportMs, _reportTtlMs;

    /// <summary>Added to the real clock: a test moves the stand-in's time forward with it.</summary>
    public long OffsetMs;

    private FleetStub(string prefix, string key, IEnumerable<string> nodes, int reportMs, int reportTtlS)
    {
        (_reportMs, _reportTtlMs) = (reportMs, reportTtlS * 1000);
        _computers = nodes.Select(node =>
        {
            string[] parts = node.Split(':');
            string[] name = parts[0].Split('=', 2);
            return new Computer(name[0], name.Length > 1 ? name[1] : name[0], !parts.Contains("disabled"), !parts.Contains("silent"));
        }).ToList();
        _listener = HttpStub.Serve(prefix, (request, body) =>
        {
            if (request.Headers["Authorization"] != "Bearer " + key) return (401, new { error = "Control key refused." });
            lock (_computers) return Handle(request, body);
        });
    }

    public static FleetStub Start(string prefix, string key, IEnumerable<string> nodes, int reportMs, int reportTtlS) => new(prefix, key, nodes, reportMs, reportTtlS);

    private long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + OffsetMs;

    private (int, object) Handle(HttpListenerRequest request, string body)
    {
        long now = Now;
        foreach (Computer computer in _computers.Where(computer => computer.Reporting && now >= computer.NextReportMs)) Report(computer, now);
        string[] path = request.Url!.AbsolutePath.Trim('/').Split('/');
        if (request.HttpMethod == "POST" && path is ["v1", "control", "nodes", var id, "commands"])
        {
            if (_computers.FirstOrDefault(computer => computer.Id == Uri.UnescapeDataString(id)) is not { } computer) return (404, new { error = "No such computer." });
            if (!computer.Enabled) return (409, new { error = "Remote control is disabled on this computer." });
            JsonElement command = JsonDocument.Parse(body).RootElement;
            computer.Pending = computer.Last = new ControlCommand((computer.Last?.Revision ?? computer.Revision) + 1, command.GetProperty("commandId").GetString()!,
                command.GetProperty("pause").GetBoolean(), command.GetProperty("seconds").GetInt32(), now + command.GetProperty("deliverWithinMs").GetInt64());
        }
        else if (request.HttpMethod != "GET" || path is not ["v1", "control", "nodes"]) return (404, new { error = "Not found." });
        return (200, new ControlView(_computers.Select(computer => new ControlNode(computer.Id, computer.Name, computer.ReportExpiresAtMs > now, computer.Enabled,
            computer.ReportExpiresAtMs, computer.ReportExpiresAtMs is null ? null : new ControlReport(computer.Paused, computer.Revision, computer.LastCommandId), computer.Last)).ToArray(), now));
    }

    private void Report(Computer computer, long now)
    {
        if (computer.Pending is { } command && now < command.ExpiresAtMs)
        {
            (computer.Paused, computer.PausedUntilMs, computer.Revision, computer.LastCommandId) = (command.Pause, now + command.Seconds * 1000L, command.Revision, command.CommandId);
        }
        computer.Pending = null;
        if (computer.Paused && now >= computer.PausedUntilMs) computer.Paused = false;
        computer.ReportExpiresAtMs = now + _reportTtlMs;
        computer.NextReportMs = now + _reportMs;
    }

    public void Dispose() => _listener.Dispose();
}
