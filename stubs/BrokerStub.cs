// Stand-in for the local ZENDADOR broker: a managed memory pool, the leases taken from it and the
// Parallel Work worker's state, all kept here and set by the start arguments. GET /v1/status
// computes each figure from that state.
using ZENDADOR.PCSteward.Core.Models;

namespace EvleVex.Stubs;

public static class BrokerStub
{
    public static IDisposable Start(string prefix, double poolMiB, IEnumerable<double> leases, string worker, string status)
    {
        double[] held = leases.ToArray();
        ParallelWorkState state = Enum.Parse<ParallelWorkState>(worker, true);
        return HttpStub.Serve(prefix, (request, _) => request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/v1/status"
            ? (200, new { status, healthy = status == "Ready" && state != ParallelWorkState.Faulted, activeLeases = held.Length, managedAvailableMiB = poolMiB - held.Sum(), parallelWork = state.ToString() })
            : (404, new { error = "Not found." }));
    }
}
