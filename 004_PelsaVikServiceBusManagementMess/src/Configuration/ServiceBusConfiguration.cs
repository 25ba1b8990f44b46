/*
 * Holds optional Service Bus settings: a connection string override and a transport type.
 */
using Azure.Messaging.ServiceBus;

namespace PelsaVik.ServiceBus.Management.Messaging.Configuration;

public class ServiceBusConfiguration
{
    public string? ConnectionStringOverride { get; set; }

    public ServiceBusTransportType? TransportType { get; set; }
}
