// Stand-ins for the two servers the app talks to, for running and testing the app without them:
//   broker: the local ZENDADOR broker's status endpoint (BrokerStub.cs)
//   fleet:  the fleet control server with simulated computers (FleetStub.cs)
// Usage: dotnet run --project stubs -- broker|fleet [options]; see README.md.
using EvleVex.Stubs;

if (args.Length == 0 || args[0] is not ("broker" or "fleet"))
{
    Console.Error.WriteLine("usage: Stubs broker|fleet [--port N] [options]");
    return 2;
}
string Option(string name, string fallback) => Array.IndexOf(args, name) is var at and >= 0 && at + 1 < args.Length ? args[at + 1] : fallback;
IEnumerable<string> Options(string name) => args.Select((value, at) => (value, at)).Where(item => item.value == name && item.at + 1 < args.Length).Select(item => args[item.at + 1]);
string prefix = $"http://127.0.0.1:{Option("--port", args[0] == "broker" ? "47600" : "47700")}/";
using IDisposable server = args[0] == "broker"
    ? BrokerStub.Start(prefix, double.Parse(Option("--pool-mib", "8192")), Options("--lease").Select(double.Parse), Option("--worker", "Idle"), Option("--status", "Ready"))
    : FleetStub.Start(prefix, Option("--key", "local-control-key"), Options("--node"), int.Parse(Option("--report-ms", "5000")), int.Parse(Option("--report-ttl-s", "120")));
Console.WriteLine($"{args[0]} stand-in listening on {prefix}; press Ctrl+C to stop.");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
return 0;
