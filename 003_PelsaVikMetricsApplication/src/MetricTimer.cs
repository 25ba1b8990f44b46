/*
 * Times work and reports the duration in seconds as an Application Insights metric. A MetricTimer
 * instance measures from construction until Dispose, so it fits a using block. The static Track
 * overloads instead time a single synchronous or asynchronous delegate. Both paths attach the
 * optional session id and properties before calling TrackMetric, and create a TelemetryClient when
 * none is given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.DataContracts;

namespace PelsaVik.Metrics.Application
{
    public class MetricTimer : DisposableTimer
    {
        private readonly string _metricName;
        private readonly Guid? _sessionId;
        private readonly TelemetryClient _telemetryClient;

        public MetricTimer(string metricName, Dictionary<string, string> properties = null, Guid? sessionIdOverride = null, TelemetryClient telemetryClient = null)
        {
            _metricName = metricName;
            _sessionId = sessionIdOverride;
            Properties = properties ?? new Dictionary<string, string>();
            _telemetryClient = telemetryClient ?? new TelemetryClient();
            // A fresh MetricTelemetry is exposed so callers can set other fields before Dispose
            // fills in Name and Value.
            Telemetry = new MetricTelemetry();
        }

        /// <summary>
        /// Read at Dispose time, so entries added after construction are still sent.
        /// </summary>
        public Dictionary<string, string> Properties { get; }
        public MetricTelemetry Telemetry { get; }

        public override void Dispose()
        {
            base.Dispose();

            // ElapsedMilliseconds counts whole milliseconds, so an interval under 1 ms sends
            // nothing; otherwise 1500 ms gives a value of 1.5.
            if (Timer.ElapsedMilliseconds > 0)
            {
                Telemetry.Name = _metricName;
                Telemetry.Value = Timer.ElapsedMilliseconds / 1000.0;

                if (_sessionId.HasValue)
                {
                    // Only an explicit override is written here.
                    Telemetry.Context.Session.Id = _sessionId.ToString();
                }

                foreach (var kvp in Properties)
                {
                    Telemetry.Properties.Add(kvp.Key, kvp.Value);
                }
                _telemetryClient.TrackMetric(Telemetry);
            }
        }

        public static async Task Track(
            string metricName,
            Func<Task> action,
            Dictionary<string, string> properties = null,
            Guid? sessionIdOverride = null,
            TelemetryClient telemetryClient = null
        )
        {
            var sw = new System.Diagnostics.Stopwatch();
            sw.Restart();

            // If the action throws, the exception propagates and no metric is tracked.
            await action();

            sw.Stop();

            var metric = new MetricTelemetry(metricName, sw.ElapsedMilliseconds / 1000.0);
            if (sessionIdOverride.HasValue)
            {
                metric.Context.Session.Id = sessionIdOverride.ToString();
            }
            // A null properties dictionary becomes an empty sequence. Duplicate keys can't arise,
            // since the source is a dictionary and the metric is new.
            foreach (var kvp in properties ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                metric.Properties.Add(kvp.Key, kvp.Value);
            }

            telemetryClient = telemetryClient ?? new TelemetryClient();
            telemetryClient.TrackMetric(metric);
        }

        public static void Track(
            string metricName,
            Action action,
            Dictionary<string, string> properties = null,
            Guid? sessionIdOverride = null,
            TelemetryClient telemetryClient = null
        )
        {
            var sw = new System.Diagnostics.Stopwatch();
            sw.Restart();

            // As in the async overload, a throwing action records nothing.
            action();

            sw.Stop();

            var metric = new MetricTelemetry(metricName, sw.ElapsedMilliseconds / 1000.0);
            if (sessionIdOverride.HasValue)
            {
                metric.Context.Session.Id = sessionIdOverride.ToString();
            }
            foreach (var kvp in properties ?? Enumerable.Empty<KeyValuePair<string, string>>())
            {
                metric.Properties.Add(kvp.Key, kvp.Value);
            }

            telemetryClient = telemetryClient ?? new TelemetryClient();
            telemetryClient.TrackMetric(metric);
        }
    }
}
