/*
 * Configures the process-wide Application Insights setup and records session-level telemetry for a
 * module with a Setup, Initialize and TearDown lifecycle. Setup writes the instrumentation key, an
 * optional persistence channel and the supplied initializers into TelemetryConfiguration.Active.
 * It then hooks unhandled exceptions and starts a session timer. An unhandled exception is sent as
 * critical exception telemetry tagged with the first non-framework assembly on the handler's call
 * stack, then flushed. TearDown must follow Setup: it disposes the session timer, which records
 * the "Session Time" metric, then flushes the shared client and blocks the thread for one second.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.DataContracts;
using Microsoft.ApplicationInsights.Extensibility;
using PelsaVik.Client.Common;

namespace PelsaVik.Metrics.Application
{
    /// <summary>
    /// Helper class that holds settings/configuration for logging application telemetry to ApplicationInsights.
    /// 
    /// It encapsulates the AppInsights logic for sending telemetry to an `InstrumentationKey` supplied as a parameter.
    /// </summary>
    public abstract class ApplicationMetricsModuleBase : IModule
    {
        private readonly string _instrumentationKey;
        private readonly bool _usePersistenceChannel;
        private readonly IEnumerable<Lazy<ITelemetryInitializer>> _contextInitializers;
        private readonly TelemetryClient _telemetryClient = new TelemetryClient();
        private MetricTimer _sessionTimer;

        protected ApplicationMetricsModuleBase(string instrumentationKey, bool usePersistenceChannel, IEnumerable<Lazy<ITelemetryInitializer>> contextInitializers)
        {
            _instrumentationKey = instrumentationKey;
            _usePersistenceChannel = usePersistenceChannel;
            _contextInitializers = contextInitializers;
        }

        /// <summary>
        /// Defaults to using the persistence channel.
        /// </summary>
        protected ApplicationMetricsModuleBase(string instrumentationKey, IEnumerable<Lazy<ITelemetryInitializer>> contextInitializers) : this(instrumentationKey, true, contextInitializers)
        {/* do nothing */}

        public void Setup()
        {
            TelemetryConfiguration.Active.InstrumentationKey = _instrumentationKey;

            if (_usePersistenceChannel)
            {
                TelemetryConfiguration.Active.TelemetryChannel = new PersistenceChannel();
            }
            // Each Lazy is forced here, so the initializers are constructed during Setup. A second
            // Setup call would append them again and subscribe the exception handler a second
            // time.
            foreach (var l in _contextInitializers)
            {
                TelemetryConfiguration.Active.TelemetryInitializers.Add(l.Value);
            }

            AppDomain.CurrentDomain.UnhandledException += CurrentDomainUnhandledException;
            _sessionTimer = new MetricTimer("Session Time", null, null, _telemetryClient);
        }

        private void CurrentDomainUnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            if (_telemetryClient == null) return;
            var telemetry = new ExceptionTelemetry((Exception)e.ExceptionObject)
            {
                SeverityLevel = SeverityLevel.Critical,
                HandledAt = ExceptionHandledAt.Unhandled,
            };
            // The StackTrace is captured inside this handler, so it reflects the thread raising
            // the event, not the exception's own trace.
            telemetry.Properties.Add("CallingAssembly", WalkStackTrace(new StackTrace()));
            _telemetryClient.TrackException(telemetry);
            _telemetryClient.Flush();
        }

        private string WalkStackTrace(StackTrace stackTrace)
        {
            // Index 0 is the handler frame itself, so the walk starts at 1. It returns the first
            // assembly not matching the excluded prefixes, or "Unknown" when every frame matches
            // or has no declaring type.
            for (var index = 1; index < stackTrace.FrameCount; index++)
            {
                var assemblyName = stackTrace.GetFrame(index).GetMethod().DeclaringType?.Assembly.GetName().Name;
                if (!string.IsNullOrWhiteSpace(assemblyName) &&
                    !assemblyName.StartsWith("PelsaVik.Desktop.Common") &&
                    !assemblyName.StartsWith("System.") &&
                    !assemblyName.StartsWith("mscorlib"))
                {
                    return assemblyName;
                }
            }
            return "Unknown";
        }

        public void Initialize()
        {
            //Do nothing
        }

        public void TearDown()
        {
            if (_telemetryClient == null) return;
            _sessionTimer?.Dispose();
            _telemetryClient?.Flush();
            System.Threading.Thread.Sleep(TimeSpan.FromSeconds(1));
        }
    }
}
