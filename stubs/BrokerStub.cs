// Stand-in for the local ZENDADOR broker: a managed memory pool, the leases taken from it and the
// Parallel Work worker's state, all kept here and set by the start arguments. GET /v1/status
// computes each figure from that state; POST /v1/leases?mib=N takes a lease, DELETE /v1/leases/{id}
// returns one.
using System.Net;
using ZENDADOR.PCSteward.Core.Models;

namespace EvleVex.Stubs;

public static class BrokerStub
{
    public static IDisposable Start(string prefix, double poolMiB, IEnumerable<double> leases, string worker, string status)
    {
        var held = new Dictionary<int, double>();
        int next = 0;
        foreach (double lease in leases) held[++next] = lease;
        ParallelWorkState state = Enum.Parse<ParallelWorkState>(worker, true);
        return HttpStub.Serve(prefix, (request, _) =>
        {
            lock (held)
            {
                string path = request.Url!.AbsolutePath;
                double free = poolMiB - held.Values.Sum();
                if (request.HttpMethod == "GET" && path == "/v1/status")
                    return (200, new { status, healthy = status == "Ready" && state != ParallelWorkState.Faulted, activeLeases = held.Count, managedAvailableMiB = free, parallelWork = state.ToString() });
                if (request.HttpMethod == "POST" && path == "/v1/leases" && double.TryParse(request.QueryString["mib"], out double mib))
                {
                    if (mib > free) return (409, new { error = $"Only {free} MiB of the managed pool is free." });
                    held[++next] = mib;
                    return (201, new { id = next, mib });
                }
                if (request.HttpMethod == "DELETE" && path.StartsWith("/v1/leases/") && int.TryParse(path[11..], out int id))
                    return held.Remove(id) ? (200, new { id }) : (404, new { error = "No such lease." });
                return (404, new { error = "Not found." });
            }
        });
    }
}
