/*
 * Startup module, ordered by the Metrics priority, that sets up application metrics through its
 * base class. It passes the key from ApplicationInsightsApiKey, a true flag, and every exported
 * ITelemetryInitializer, imported lazily.
 */
using System;
using PelsaVik.Desktop.Common.Composition;
using PelsaVik.Metrics.Application;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.ApplicationInsights.Extensibility;
using PelsaVik.Client.Common;
using PelsaVik.Desktop.Common;

namespace PelsaVik.ArcFMConnectivityEvaluator.Modules
{
    [Export(typeof(IModule))]
    [Name(nameof(MetricsModule))]
#pragma warning disable 618
    [Order(AppStartup.Priority.Metrics)]
#pragma warning restore 618
    public class MetricsModule : ApplicationMetricsModuleBase
    {
        [ImportingConstructor]
        public MetricsModule([ImportMany]IEnumerable<Lazy<ITelemetryInitializer>> telemetryInitializers)
            : base(ApplicationInsightsApiKey.GetApiKey(), true, telemetryInitializers)
        {
        }
    }
}
