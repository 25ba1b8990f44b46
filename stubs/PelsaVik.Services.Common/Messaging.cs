// Stand-in for the messaging contracts of the maker's PelsaVik.Services.Common library (not
// available): the message markers, Service Bus entity naming and message conversion.
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Azure.Messaging.ServiceBus;
using Newtonsoft.Json;

namespace PelsaVik.Services.Common
{
    /// <summary>A message that names the tenant it acts on.</summary>
    public interface ITenantAware
    {
        string TenantId { get; }
    }
}

namespace PelsaVik.Services.Common.Messaging
{
    /// <summary>Marks a message published to a topic.</summary>
    public interface IEvent
    {
    }

    /// <summary>Marks a message sent to the queue of its type.</summary>
    public interface ICommand
    {
    }

    /// <summary>
    /// Service Bus entity names derived from message types and application names. The same inputs
    /// always give the same name; names keep to the characters Service Bus allows, and a name too
    /// long for its entity is cut and ends with a hash of the whole name, so it stays unique.
    /// </summary>
    public static class PathFactory
    {
        public const int MaxQueuePathLength = 260;
        public const int MaxSubscriptionNameLength = 50;

        public static (string queuePath, string description) QueuePathWithDescriptionFor(Type commandType)
        {
            return (EntityName(commandType.FullName, MaxQueuePathLength), $"Commands of type {commandType.FullName}");
        }

        public static (string description, string subscriptionName) SubscriptionNameWithDescriptionFor(string applicationName, Type eventType)
        {
            return ($"{applicationName} events of type {eventType.FullName}", SubscriptionNameFor(applicationName, eventType.Name));
        }

        public static string SubscriptionNameFor(string applicationName, string path, Type eventType)
        {
            return SubscriptionNameFor(applicationName, path, eventType.Name);
        }

        public static string SubscriptionNameFor(params string[] parts)
        {
            return EntityName(string.Join(".", parts), MaxSubscriptionNameLength);
        }

        private static string EntityName(string text, int maxLength)
        {
            var name = new string(text.Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '-' or '_' ? c : '_').ToArray())
                .Trim('.', '-', '_').ToLowerInvariant();
            if (name.Length <= maxLength)
            {
                return name;
            }

            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)))[..8].ToLowerInvariant();
            return name[..(maxLength - hash.Length - 1)].TrimEnd('.', '-', '_') + "-" + hash;
        }
    }

    public static class MessagingExtensions
    {
        public const string MessageTypeProperty = "MessageType";

        /// <summary>
        /// The message as JSON, with its full type name in the MessageType property that handlers
        /// and subscription filters match on.
        /// </summary>
        public static ServiceBusMessage ToMessage<T>(T message)
        {
            var serviceBusMessage = new ServiceBusMessage(JsonConvert.SerializeObject(message))
            {
                ContentType = "application/json",
                MessageId = Guid.NewGuid().ToString()
            };
            serviceBusMessage.ApplicationProperties[MessageTypeProperty] = message.GetType().FullName;
            return serviceBusMessage;
        }

        /// <summary>The queue that takes this command, and the command's short name.</summary>
        public static (string StringValue, string ShortSubscriptionName) MessageName(this ICommand command)
        {
            return (PathFactory.QueuePathWithDescriptionFor(command.GetType()).queuePath, command.GetType().Name);
        }
    }
}
