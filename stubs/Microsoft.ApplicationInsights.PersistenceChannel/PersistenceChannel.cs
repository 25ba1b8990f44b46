// Stand-in for PersistenceChannel from the old Microsoft.ApplicationInsights.PersistenceChannel
// package (not served here). It hands its work to the served ServerTelemetryChannel, which keeps
// telemetry on disk under StorageFolder until it has been sent.
using System;
using System.IO;
using Microsoft.ApplicationInsights.Extensibility;
using Microsoft.ApplicationInsights.WindowsServer.TelemetryChannel;

namespace Microsoft.ApplicationInsights.Channel
{
    public sealed class PersistenceChannel : ITelemetryChannel
    {
        private readonly ServerTelemetryChannel _channel = new ServerTelemetryChannel();

        public PersistenceChannel()
        {
            _channel.StorageFolder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
                "PelsaVik", "Telemetry");
            Directory.CreateDirectory(_channel.StorageFolder);
            _channel.Initialize(TelemetryConfiguration.Active);
        }

        public bool? DeveloperMode
        {
            get => _channel.DeveloperMode;
            set => _channel.DeveloperMode = value;
        }

        public string EndpointAddress
        {
            get => _channel.EndpointAddress;
            set => _channel.EndpointAddress = value;
        }

        public void Send(ITelemetry item) => _channel.Send(item);

        public void Flush() => _channel.Flush();

        public void Dispose() => _channel.Dispose();
    }
}
