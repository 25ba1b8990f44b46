/*
 * Tenant list read from JSON, where the "tenants" array defaults to empty.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace PelsaVik.ServiceBus.Management.Messaging;

public class ConfiguredTenants
{
    [JsonProperty("tenants")]
    public ICollection<string> Tenants { get; set; } =  [];
}
