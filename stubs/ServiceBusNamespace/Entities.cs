// Stand-in for an Azure Service Bus namespace: the queues, topics, subscriptions and rules it
// keeps in memory, and the messages they hold.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Azure.Amqp;
using Microsoft.Azure.Amqp.Encoding;
using Microsoft.Azure.Amqp.Framing;

namespace ServiceBusNamespace
{
    /// <summary>
    /// Holds the namespace's entities in memory: each queue or subscription Entity reads its
    /// settings from its XML description and owns a dead-letter Entity, its stored messages, its
    /// receivers, its waiting session receivers and its rules, while StoredMessage turns AMQP
    /// messages into stored ones and back.
    /// </summary>
    internal static class Names
    {
        public static readonly XNamespace ServiceBus = "http://schemas.microsoft.com/netservices/2010/10/servicebus/connect";
        public static readonly XNamespace Instance = "http://www.w3.org/2001/XMLSchema-instance";
        public const string DeadLetterQueue = "$DeadLetterQueue";
    }

    /// <summary>A queue, a subscription or the dead-letter queue of either.</summary>
    internal sealed class Entity
    {
        public Entity(string path, XElement description, bool isDeadLetterQueue = false)
        {
            Path = path;
            Description = description;
            RequiresSession = !isDeadLetterQueue && Value("RequiresSession") is { } session && bool.Parse(session);
            MaxDeliveryCount = Value("MaxDeliveryCount") is { } count ? int.Parse(count) : 10;
            LockDuration = Value("LockDuration") is { } duration ? XmlConvert.ToTimeSpan(duration) : TimeSpan.FromMinutes(1);
            DeadLetter = isDeadLetterQueue ? null : new Entity(path + "/" + Names.DeadLetterQueue, null, true);
        }

        public string Path { get; }
        public XElement Description { get; }
        public bool RequiresSession { get; }
        public int MaxDeliveryCount { get; }
        public TimeSpan LockDuration { get; }
        public Entity DeadLetter { get; }
        public List<StoredMessage> Messages { get; } = new();
        public List<Consumer> Consumers { get; } = new();
        public List<PendingSession> PendingSessions { get; } = new();

        /// <summary>Subscription rules by name, as RuleDescription elements.</summary>
        public Dictionary<string, XElement> Rules { get; } = new(StringComparer.OrdinalIgnoreCase);

        private string Value(string name) => Description?.Element(Names.ServiceBus + name)?.Value;

        /// <summary>Whether any rule's filter admits the message: true, or a SQL filter of property equalities.</summary>
        public bool Matches(StoredMessage message)
        {
            // Any filter type other than true and SQL, such as a correlation filter, admits
            // nothing here, whereas Service Bus evaluates correlation filters.
            return Rules.Values.Any(rule =>
            {
                var filter = rule.Element(Names.ServiceBus + "Filter");
                return filter?.Attribute(Names.Instance + "type")?.Value switch
                {
                    "TrueFilter" => true,
                    "SqlFilter" => SqlMatches(filter.Element(Names.ServiceBus + "SqlExpression")?.Value ?? "", message),
                    _ => false
                };
            });
        }

        private static bool SqlMatches(string expression, StoredMessage message)
        {
            // Only AND-joined terms are understood here, each either 1=1 or an application
            // property equal to a quoted string, compared as text. A term with OR, NOT or another
            // operator, or one naming a system property, makes the filter admit nothing, unlike
            // Service Bus, which evaluates its whole SQL filter grammar.
            return Regex.Split(expression.Trim(), @"\s+AND\s+", RegexOptions.IgnoreCase).All(term =>
            {
                if (term.Trim() == "1=1")
                {
                    return true;
                }

                var equality = Regex.Match(term, @"^\s*(?:user\.)?\[?([\w.\-]+)\]?\s*=\s*'((?:[^']|'')*)'\s*$", RegexOptions.IgnoreCase);
                return equality.Success
                       && message.ApplicationProperties.TryGetValue(equality.Groups[1].Value, out var value)
                       && Equals(value?.ToString(), equality.Groups[2].Value.Replace("''", "'"));
            });
        }
    }

    internal sealed class Topic
    {
        public Dictionary<string, Entity> Subscriptions { get; } = new(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A receiver on an entity; a session receiver holds one session.</summary>
    internal sealed class Consumer
    {
        public Consumer(SendingAmqpLink link, string sessionId)
        {
            Link = link;
            SessionId = sessionId;
        }

        public SendingAmqpLink Link { get; }
        public string SessionId { get; }
    }

    /// <summary>A session receiver waiting until a session with messages is free.</summary>
    internal sealed class PendingSession
    {
        public PendingSession(SendingAmqpLink link, DateTime deadline)
        {
            Link = link;
            Deadline = deadline;
        }

        public SendingAmqpLink Link { get; }
        public DateTime Deadline { get; }
        public System.Threading.Tasks.TaskCompletionSource Opened { get; } = new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);
    }

    internal sealed class StoredMessage
    {
        public long SequenceNumber { get; set; }
        public DateTime EnqueuedTime { get; set; }
        public int DeliveryCount { get; set; }
        public List<byte[]> Data { get; private init; }
        public object Value { get; private init; }
        public Properties Properties { get; private init; }
        public Dictionary<string, object> ApplicationProperties { get; private init; } = new();
        public Dictionary<string, object> Annotations { get; private init; } = new();
        public Guid LockToken { get; set; }
        public DateTime LockedUntil { get; set; }
        public Consumer LockedBy { get; set; }
        public bool Available => LockedBy == null;
        public string SessionId => Properties?.GroupId ?? "";

        public static StoredMessage From(AmqpMessage message)
        {
            var stored = new StoredMessage
            {
                Data = (message.BodyType & SectionFlag.Data) != 0 ? message.DataBody.Select(d => ((ArraySegment<byte>)d.Value).ToArray()).ToList() : null,
                Value = (message.BodyType & SectionFlag.AmqpValue) != 0 ? message.ValueBody.Value : null,
                Properties = message.Properties
            };
            foreach (var pair in message.ApplicationProperties?.Map ?? new PropertiesMap())
            {
                stored.ApplicationProperties[pair.Key.Key.ToString()] = pair.Value;
            }

            foreach (var pair in message.MessageAnnotations?.Map ?? new Annotations())
            {
                stored.Annotations[pair.Key.Key.ToString()] = pair.Value;
            }

            return stored;
        }

        public StoredMessage Copy() => new()
        {
            Data = Data, Value = Value, Properties = Properties,
            ApplicationProperties = new Dictionary<string, object>(ApplicationProperties),
            Annotations = new Dictionary<string, object>(Annotations)
        };

        /// <summary>The message as delivered: its sections, the broker's annotations and the delivery count.</summary>
        public AmqpMessage ToAmqpMessage()
        {
            var message = Data != null
                ? AmqpMessage.Create(Data.Select(d => new Data { Value = new ArraySegment<byte>(d) }))
                : AmqpMessage.Create(new AmqpValue { Value = Value });
            if (Properties != null)
            {
                var to = message.Properties;
                (to.MessageId, to.UserId, to.To, to.Subject, to.ReplyTo, to.CorrelationId, to.ContentType, to.ContentEncoding) =
                    (Properties.MessageId, Properties.UserId, Properties.To, Properties.Subject, Properties.ReplyTo, Properties.CorrelationId,
                        Properties.ContentType, Properties.ContentEncoding);
                (to.AbsoluteExpiryTime, to.CreationTime, to.GroupId, to.GroupSequence, to.ReplyToGroupId) =
                    (Properties.AbsoluteExpiryTime, Properties.CreationTime, Properties.GroupId, Properties.GroupSequence, Properties.ReplyToGroupId);
            }

            message.Header.DeliveryCount = (uint)DeliveryCount;
            foreach (var pair in ApplicationProperties)
            {
                message.ApplicationProperties.Map[pair.Key] = pair.Value;
            }

            foreach (var pair in Annotations)
            {
                message.MessageAnnotations.Map[new AmqpSymbol(pair.Key)] = pair.Value;
            }

            message.MessageAnnotations.Map[new AmqpSymbol("x-opt-sequence-number")] = SequenceNumber;
            message.MessageAnnotations.Map[new AmqpSymbol("x-opt-enqueued-time")] = EnqueuedTime;
            if (LockedBy != null)
            {
                message.MessageAnnotations.Map[new AmqpSymbol("x-opt-locked-until")] = LockedUntil;
            }

            return message;
        }
    }
}
