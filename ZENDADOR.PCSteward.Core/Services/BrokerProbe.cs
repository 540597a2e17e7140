/*
 * Probes the local broker's status endpoint once per call and turns the answer, or the reason
 * there is none, into a BrokerSnapshot, then maps the reported worker state to display texts. No
 * listener, a timeout, a non-success status or an unreadable body each give a snapshot with only
 * Error set; a cancellation the caller requested is not caught and propagates.
 */
using System.Diagnostics;
using System.Text.Json;
using ZENDADOR.PCSteward.Core.Models;

namespace ZENDADOR.PCSteward.Core.Services;

/// <summary>
/// Asks the local ZENDADOR broker for its status over HTTP, timed. The address comes from the
/// ZENDADOR_BROKER_URL environment variable, else this machine's loopback at DefaultAddress.
/// </summary>
public sealed class BrokerProbe(string? address = null)
{
    /// <summary>
    /// The trailing slash matters because the status path is resolved relative to this address: a
    /// base ending in /api/ keeps api in the path, one ending in /api drops it.
    /// </summary>
    public const string DefaultAddress = "http://127.0.0.1:47600/";
    /// <summary>
    /// One client shared by every probe; its 3-second timeout covers the whole request and is
    /// quoted in the timeout message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    /// <summary>
    /// An explicit address wins, then the environment variable, then the default; a malformed value
    /// surfaces on the first probe as an unreadable answer.
    /// </summary>
    public string Address { get; } = address ?? Environment.GetEnvironmentVariable("ZENDADOR_BROKER_URL") ?? DefaultAddress;

    public async Task<BrokerSnapshot> ProbeAsync(CancellationToken cancellationToken = default)
    {
        var clock = Stopwatch.StartNew();
        try
        {
            using HttpResponseMessage response = await Http.GetAsync(new Uri(new Uri(Address), "v1/status"), cancellationToken);
            // Taken once the buffered response has arrived, so ResponseTime covers the request and
            // body but not JSON parsing.
            TimeSpan elapsed = clock.Elapsed;
            if (!response.IsSuccessStatusCode)
                return new BrokerSnapshot(Error: $"The local broker at {Address} answered HTTP {(int)response.StatusCode}.");
            using JsonDocument document = JsonDocument.Parse(await response.Content.ReadAsStringAsync(cancellationToken));
            JsonElement root = document.RootElement;
            // Each property is required: a missing one throws KeyNotFoundException and a wrong
            // JSON type InvalidOperationException, both reported as an unreadable answer.
            return new BrokerSnapshot(true, root.GetProperty("healthy").GetBoolean(), root.GetProperty("status").GetString() ?? string.Empty,
                root.GetProperty("activeLeases").GetInt32(), root.GetProperty("managedAvailableMiB").GetDouble(), elapsed, null,
                Enum.TryParse(root.GetProperty("parallelWork").GetString(), true, out ParallelWorkState state) ? state : ParallelWorkState.NotReported);
        }
        catch (Exception exception) when (exception is HttpRequestException or TaskCanceledException or JsonException or KeyNotFoundException or InvalidOperationException or UriFormatException
                                          && !cancellationToken.IsCancellationRequested)
        {
            // A timeout not requested by the caller arrives as TaskCanceledException and a failed
            // connection as HttpRequestException; anything else caught means the answer or address
            // could not be used.
            return new BrokerSnapshot(Error: exception switch
            {
                TaskCanceledException => $"The local broker at {Address} did not answer within {Http.Timeout.TotalSeconds:0} seconds.",
                HttpRequestException => $"No local broker answered at {Address}: {exception.Message}",
                _ => $"The local broker at {Address} gave an answer that could not be read: {exception.Message}"
            });
        }
    }
}

/// <summary>The Overview's texts for the Parallel Work worker's state, as the broker reports it.</summary>
public static class ParallelWorkStatus
{
    /// <summary>
    /// Any value not listed, NotReported included, shows as Not reported.
    /// </summary>
    public static string Label(ParallelWorkState state) => state switch
    {
        ParallelWorkState.Idle => "Idle",
        ParallelWorkState.Working => "Working",
        ParallelWorkState.Paused => "Paused",
        ParallelWorkState.Stopped => "Stopped",
        ParallelWorkState.Faulted => "Faulted",
        _ => "Not reported"
    };

    public static string Detail(ParallelWorkState state) => state switch
    {
        ParallelWorkState.Idle => "The worker is running and waiting for work; it holds no GPU lease.",
        ParallelWorkState.Working => "The worker is running jobs under leases from the local broker.",
        ParallelWorkState.Paused => "The worker is running but takes no new work while admissions are paused.",
        ParallelWorkState.Stopped => "The broker reports the worker as stopped; no work runs until it starts again.",
        ParallelWorkState.Faulted => "The broker reports a worker fault. Check the worker's log before relying on it.",
        _ => "The broker answered but did not report the worker's state."
    };
}
