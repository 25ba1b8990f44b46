using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.ApplicationInsights.Channel;
using Microsoft.ApplicationInsights.Extensibility;

namespace PelsaVik.Metrics.Application
{
    /// <summary>
    /// Helper class to make it easier to add telemetry properties in a deferred fashion at runtime
    /// Example usage:
    ///             
    ///       var cci = new CachingContentInitializer();
    ///       cci.AddProperty("ReadPreference", () => option == null ? Null : option.Preference ?? Null);
    ///       cci.AddProperty("ReadFrom", () => option == null ? Null : option.From ?? Null);
    /// 
    /// In the above example the delegate provided in the call to `AddProperty` will be executed in response to the `Initialize` member
    /// being called. This can then be hooked up to ApplicationInsights as one of the `ITelemetryInitializer` implementations.
    /// 
    /// Use of the delegate means that TelemetryConfiguration can be setup statically even if the
    /// underlying properties are set dynamically at startup
    /// </summary>
    public class CachingContentInitializer : ITelemetryInitializer
    {
        /// <summary>
        /// Delegates run in the order added, so a later one can overwrite a property set by an
        /// earlier one.
        /// </summary>
        private readonly List<Action<ITelemetry>> _initializers = new List<Action<ITelemetry>>();

        public void Add(Action<ITelemetry> input)
        {
            _initializers.Add(input);
        }

        public void AddProperty(string property, string value)
        {
            // The value is fixed now; the Func overload below reads it anew for each telemetry
            // item.
            _initializers.Add(s => s.Context.Properties[property] = value);
        }

        public void AddProperty(string property, Func<string> value)
        {
            _initializers.Add(s => s.Context.Properties[property] = value());
        }

        public void Initialize(ITelemetry telemetry)
        {
            foreach (var initializer in _initializers)
            {
                // Each delegate is isolated so one failing property cannot stop the rest or break
                // the tracking call that triggered initialization.
                try
                {
                    initializer.Invoke(telemetry);
                }
                catch (Exception e)
                {
                    Trace.WriteLine("Initialize threw error" + e.Message);
                }
            }
        }
    }
}
