/*
 * Gives tests a TelemetryClient whose items are kept in a queue instead of being sent, so
 * assertions can read exactly what was tracked. Flush and Dispose do nothing because nothing is
 * buffered or held.
 */
using System.Collections.Concurrent;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;

namespace PelsaVik.Metrics.Application.Tests;

/// <summary>Keeps what a TelemetryClient sends, in place of a network channel.</summary>
public sealed class CapturingChannel : ITelemetryChannel
{
    /// <summary>
    /// A concurrent queue, since items may be sent from threads other than the test's.
    /// </summary>
    public ConcurrentQueue<ITelemetry> Items { get; } = new();
    public bool? DeveloperMode { get; set; }
    public string EndpointAddress { get; set; }
    public void Send(ITelemetry item) => Items.Enqueue(item);
    public void Flush() { }
    public void Dispose() { }

    public static (TelemetryClient client, CapturingChannel channel) CreateClient()
    {
        var channel = new CapturingChannel();
        return (new TelemetryClient(new TelemetryConfiguration { TelemetryChannel = channel, ConnectionString = "InstrumentationKey=00000000-0000-0000-0000-000000000001" }), channel);
    }
}
