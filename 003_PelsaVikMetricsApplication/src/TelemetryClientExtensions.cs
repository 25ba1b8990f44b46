/*
 * Extension methods that time a synchronous or asynchronous delegate and send the elapsed seconds
 * as a metric through the given client. They mirror the static MetricTimer.Track overloads but
 * require an existing client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace PelsaVik.Metrics.Application
{
    public static class TelemetryClientExtensions
    {
        public static void TrackTimedMetric(
            this TelemetryClient telemetryClient,
            string metricName,
            Action action,
            Dictionary<string, string> properties = null,
            Guid? sessionIdOverride = null
        )
        {
            var sw = Stopwatch.StartNew();
            // A throwing action skips the metric, and the exception reaches the caller.
            action();
            sw.Stop();

            // Whole milliseconds are divided by 1000.0, e.g. 250 ms gives 0.25.
            var metric = new MetricTelemetry(metricName, sw.ElapsedMilliseconds / 1000.0);
            if (sessionIdOverride.HasValue)
            {
                metric.Context.Session.Id = sessionIdOverride.ToString();
            }
            foreach (var kvp in properties ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                metric.Properties.Add(kvp.Key, kvp.Value);
            }

            telemetryClient.TrackMetric(metric);
        }

        public static async Task TrackTimedMetric(
            this TelemetryClient telemetryClient,
            string metricName,
            Func<Task> action,
            Dictionary<string, string> properties = null,
            Guid? sessionIdOverride = null
        )
        {
            var sw = Stopwatch.StartNew();
            // The stopwatch spans the whole awaited task, including time spent waiting, not only
            // CPU time.
            await action();
            sw.Stop();

            var metric = new MetricTelemetry(metricName, sw.ElapsedMilliseconds / 1000.0);
            if (sessionIdOverride.HasValue)
            {
                metric.Context.Session.Id = sessionIdOverride.ToString();
            }
            // Null properties are treated as none.
            foreach (var kvp in properties ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                metric.Properties.Add(kvp.Key, kvp.Value);
            }

            telemetryClient.TrackMetric(metric);
        }
    }
}
