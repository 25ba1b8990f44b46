/*
 * Health-check test event whose only payload is a session id, serialized as workflowSessionId.
 */
using Newtonsoft.Json;

using PelsaVik.Services.Common.Messaging;

namespace PelsaVik.ServiceBus.Management.Messaging;

internal class HealthCheckEvent : IEvent {
    [JsonProperty("workflowSessionId")]
    public string WorkflowSessionId { get; set; }
}
