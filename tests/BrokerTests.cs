using EvleVex.Services;
using EvleVex.Stubs;
using ZENDADOR.PCSteward.Core.Models;
using ZENDADOR.PCSteward.Core.Services;

namespace EvleVex.Tests;

public class BrokerTests
{
    [Fact]
    public async Task AScanAgainstTheStandInShowsItsLeasesAndFreeMemory()
    {
        string address = $"http://127.0.0.1:{TestSupport.FreePort()}/";
        using (BrokerStub.Start(address, 8192, [2048, 1024, 1000], "Working", "Ready"))
        {
            var runtime = new AppRuntime(new DiagnosticScanner(new BrokerProbe(address)).CaptureAsync);
            await runtime.ScanAsync();

            BrokerSnapshot broker = runtime.Report!.Broker;
            Assert.Equal((true, true, "Ready", 3, 8192 - 2048 - 1024 - 1000.0, ParallelWorkState.Working),
                (broker.Detected, broker.Healthy, broker.Status, broker.ActiveLeases, broker.ManagedAvailableMiB, broker.ParallelWork));
            Assert.True(broker.ResponseTime > TimeSpan.Zero);
        }
        // The using block has closed the listener, so the probe gets no answer; it is expected to
        // report not detected, with the address in the error.
        BrokerSnapshot gone = await new BrokerProbe(address).ProbeAsync();
        Assert.False(gone.Detected);
        Assert.Contains(address, gone.Error);
    }

    [Fact]
    public void EachWorkerStateHasItsOwnLabelAndDetail()
    {
        ParallelWorkState[] states = Enum.GetValues<ParallelWorkState>();
        // Distinct counts equal to the state count mean that no two states share a label or a
        // detail.
        Assert.Equal(states.Length, states.Select(ParallelWorkStatus.Label).Distinct().Count());
        Assert.Equal(states.Length, states.Select(ParallelWorkStatus.Detail).Distinct().Count());
        Assert.Equal("Not reported", ParallelWorkStatus.Label(ParallelWorkState.NotReported));
    }
}
