// Stand-in for the Serilog.Settings.AppSettings package (not served here), with the member this
// project calls: ReadFrom.AppSettings(), which takes the minimum level from the application
// setting "serilog:minimum-level".
using System;
using System.Configuration;
using Serilog.Configuration;
using Serilog.Events;

namespace Serilog
{
    public static class ConfigurationLoggerConfigurationExtensions
    {
        public static LoggerConfiguration AppSettings(this LoggerSettingsConfiguration settingConfiguration) =>
            settingConfiguration.Settings(new AppSettingsSettings());

        private sealed class AppSettingsSettings : ILoggerSettings
        {
            public void Configure(LoggerConfiguration loggerConfiguration)
            {
                if (Enum.TryParse<LogEventLevel>(ConfigurationManager.AppSettings["serilog:minimum-level"], true, out var level))
                {
                    loggerConfiguration.MinimumLevel.Is(level);
                }
            }
        }
    }
}
