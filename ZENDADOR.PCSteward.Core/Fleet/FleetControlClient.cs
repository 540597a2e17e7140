using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace ZENDADOR.PCSteward.Core.Fleet;

/// <summary>A computer's last signed report: whether new GPU admissions are paused, and the last command it applied.</summary>
public sealed record ControlReport(bool Paused, long Revision, string? LastCommandId);

/// <summary>A pause (for Seconds) or a resume, which expires if no report takes it by ExpiresAtMs.</summary>
public sealed record ControlCommand(long Revision, string CommandId, bool Pause, int Seconds, long ExpiresAtMs);

public sealed record ControlNode(string NodeId, string DisplayName, bool Online, bool Enabled, long? ReportExpiresAtMs,
    ControlReport? Reported, ControlCommand? LastCommand);

public sealed record ControlView(IReadOnlyList<ControlNode> Nodes, long ServerTimeMs);

/// <summary>What the fleet server answered, with its clock carried forward by the time since the answer.</summary>
public sealed class ControlReading(ControlView view)
{
    /// <summary>A command must be delivered within this window, so a report must stay current at least as long.</summary>
    public const long DeliveryWindowMs = 60_000;
    private readonly Stopwatch _sinceAnswer = Stopwatch.StartNew();

    public ControlView View { get; } = view;
    public long EstimatedServerTimeMs => View.ServerTimeMs + _sinceAnswer.ElapsedMilliseconds;

    public bool CanControl(ControlNode node) =>
        node is { Online: true, Enabled: true, ReportExpiresAtMs: { } expires } && expires - EstimatedServerTimeMs >= DeliveryWindowMs;
}

public sealed class FleetException(string message, bool authenticationRejected = false, Exception? inner = null) : Exception(message, inner)
{
    public bool AuthenticationRejected { get; } = authenticationRejected;
}

/// <summary>The fleet server's control API: each request carries the control key; a refused key throws with AuthenticationRejected.</summary>
public sealed class FleetControlClient : IDisposable
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public FleetControlClient(string origin, string controlKey)
    {
        if (!Uri.TryCreate(origin.Trim(), UriKind.Absolute, out Uri? address) || address.Scheme is not ("http" or "https"))
            throw new FleetException("Enter the fleet server's address, such as https://fleet.example:8443.");
        if (string.IsNullOrWhiteSpace(controlKey)) throw new FleetException("Enter the control key.");
        _http = new HttpClient { BaseAddress = address, Timeout = TimeSpan.FromSeconds(15) };
        _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", controlKey);
    }

    public ControlReading? Last { get; private set; }

    public Task<ControlReading> ReadAsync(CancellationToken cancellationToken) =>
        SendAsync(() => _http.GetAsync("v1/control/nodes", cancellationToken), cancellationToken);

    /// <summary>Sends a pause of the given seconds, or a resume; the server keeps it for one minute's delivery.</summary>
    public Task<ControlReading> ChangeAsync(ControlNode node, bool pause, int seconds, string commandId, CancellationToken cancellationToken) =>
        SendAsync(() => _http.PostAsJsonAsync($"v1/control/nodes/{Uri.EscapeDataString(node.NodeId)}/commands",
            new { commandId, pause, seconds = pause ? seconds : 0, deliverWithinMs = ControlReading.DeliveryWindowMs }, Json, cancellationToken), cancellationToken);

    private async Task<ControlReading> SendAsync(Func<Task<HttpResponseMessage>> send, CancellationToken cancellationToken)
    {
        try
        {
            using HttpResponseMessage response = await send();
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new FleetException("The fleet server refused the control key. Connect again with a valid key.", true);
            string body = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
                throw new FleetException($"The fleet server answered HTTP {(int)response.StatusCode}: {body.Trim()}");
            ControlView view = JsonSerializer.Deserialize<ControlView>(body, Json) ?? throw new JsonException("empty answer");
            return Last = new ControlReading(view);
        }
        catch (HttpRequestException exception) { throw new FleetException($"The fleet server could not be reached: {exception.Message}", inner: exception); }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested) { throw new FleetException("The fleet server did not answer in time.", inner: exception); }
        catch (JsonException exception) { throw new FleetException($"The fleet server's answer could not be read: {exception.Message}", inner: exception); }
    }

    public void Dispose() => _http.Dispose();
}
