/*
 * Shared test setup. Before any test runs, the app's data folder is pointed at a fresh temporary
 * folder, and tests run one at a time. Also holds helpers for a free port, polling until a
 * condition holds, and a clock set by hand.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace EvleVex.Tests;

internal static class TestSupport
{
    /// <summary>The app's private files (journal, exports) go to a folder of this test run.</summary>
    [ModuleInitializer]
    internal static void UsePrivateDataFolder() =>
        Environment.SetEnvironmentVariable("EVLEVEX_DATA", Directory.CreateTempSubdirectory("evlevex-tests-").FullName);

    public static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port, which is read back and released
        // for the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public static async Task WaitUntil(Func<bool> condition, int seconds = 10)
    {
        // Checks the condition every 20 ms and throws once the deadline has passed.
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition was not met in time.");
            await Task.Delay(20);
        }
    }
}

/// <summary>
/// Reports whatever time the caller last stored in Now.
/// </summary>
internal sealed class ManualClock(DateTimeOffset now) : TimeProvider
{
    public DateTimeOffset Now = now;
    public override DateTimeOffset GetUtcNow() => Now;
}
