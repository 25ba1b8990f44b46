/*
 * Reads the Application Insights instrumentation key from app settings.
 */
using System.Configuration;
using System.Diagnostics;

namespace PelsaVik.ArcFMConnectivityEvaluator
{
    internal static class ApplicationInsightsApiKey
    {
        public static string GetApiKey()
        {
            // Debug sessions and a missing setting both yield an empty string, never null.
            if (Debugger.IsAttached)
            {
                return string.Empty;
            }

            return ConfigurationManager.AppSettings["ApplicationInsights.InstrumentationKey"] ?? string.Empty;
        }
    }
}
