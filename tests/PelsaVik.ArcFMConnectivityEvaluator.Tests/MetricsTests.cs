/*
 * Checks MetricsModule. Setup must install a disk-backed PersistenceChannel as the active
 * telemetry channel. After the test swaps in a capturing channel and a key, TearDown must send one
 * Session Time metric above zero.
 */
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using PelsaVik.ArcFMConnectivityEvaluator.Modules;
using PelsaVik.Metrics.Application.Tests;
using Xunit;

namespace PelsaVik.ArcFMConnectivityEvaluator.Tests;

public class MetricsModuleTests
{
    [Fact]
    public void Setup_keeps_telemetry_on_disk_and_TearDown_sends_the_session_time()
    {
        var module = new MetricsModule([]);

        module.Setup();
        Assert.IsType<PersistenceChannel>(TelemetryConfiguration.Active.TelemetryChannel);
        // The channel that the test reads, and a key, as the installed program's settings give one.
        var channel = new CapturingChannel();
        TelemetryConfiguration.Active.TelemetryChannel = channel;
        TelemetryConfiguration.Active.InstrumentationKey = "00000000-0000-0000-0000-000000000001";
        // The pause gives the session a length that can be measured, so its time comes out above
        // zero.
        Thread.Sleep(20);
        module.TearDown();

        var session = Assert.Single(channel.Items.OfType<MetricTelemetry>(), m => m.Name == "Session Time");
        Assert.True(session.Value > 0);
    }
}
