// Stand-in for an Azure Service Bus namespace: the AMQP side. It authorizes every put-token on
// $cbs, takes messages from senders to queues and topics, hands them to peek-lock receivers
// (and session receivers, one session each) with the lock token as delivery tag, settles the
// complete, abandon and dead-letter dispositions, and answers the lock renewals sent to an
// entity's $management node. Messages live in memory.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Azure.Amqp;
using Microsoft.Azure.Amqp.Encoding;
using Microsoft.Azure.Amqp.Framing;
using Microsoft.Azure.Amqp.Transport;

namespace ServiceBusNamespace
{
    /// <summary>
    /// Keeps every entity and message in memory, so all of them are lost when the process ends,
    /// unlike Azure Service Bus, which stores them durably.
    /// </summary>
    public sealed class Broker : IRuntimeProvider
    {
        private const string SessionFilter = "com.microsoft:session-filter";
        private const string Management = "/$management";
        private static readonly TimeSpan SessionWait = TimeSpan.FromSeconds(10);

        private readonly object _sync = new();
        private readonly Dictionary<string, Entity> _queues = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Topic> _topics = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, SendingAmqpLink> _replyLinks = new();
        private readonly List<AmqpConnection> _connections = new();
        private readonly Timer _sweep;
        private long _sequence;

        public Broker()
        {
            _sweep = new Timer(_ => Sweep(), null, 1000, 1000);
        }

        internal AmqpSettings Settings { get; set; }

        // ---- entities, as the administration API creates and reads them ----

        internal T Locked<T>(Func<Dictionary<string, Entity>, Dictionary<string, Topic>, T> action)
        {
            lock (_sync)
            {
                return action(_queues, _topics);
            }
        }

        internal static Topic GetOrAddTopic(Dictionary<string, Topic> topics, string name)
        {
            if (!topics.TryGetValue(name, out var topic))
            {
                topics[name] = topic = new Topic();
            }

            return topic;
        }

        /// <summary>The entity at a path: a queue, TOPIC/Subscriptions/NAME, or either's $DeadLetterQueue.</summary>
        private Entity Find(string path)
        {
            var parts = path.Trim('/').Split('/');
            var deadLetter = parts.Length > 1 && parts[^1].Equals(Names.DeadLetterQueue, StringComparison.OrdinalIgnoreCase);
            if (deadLetter)
            {
                parts = parts[..^1];
            }

            Entity entity = null;
            if (parts.Length == 1)
            {
                _queues.TryGetValue(parts[0], out entity);
            }
            else if (parts.Length == 3 && parts[1].Equals("Subscriptions", StringComparison.OrdinalIgnoreCase)
                     && _topics.TryGetValue(parts[0], out var topic))
            {
                topic.Subscriptions.TryGetValue(parts[2], out entity);
            }

            return deadLetter ? entity?.DeadLetter : entity;
        }

        private static AmqpException NotFound(string path) =>
            new(AmqpErrorCode.NotFound, $"The messaging entity '{path}' could not be found.");

        // ---- connections and links ----

        internal void OnAcceptTransport(TransportListener listener, TransportAsyncCallbackArgs args)
        {
            var connection = new AmqpConnection(args.Transport, (ProtocolHeader)args.UserToken, false, Settings,
                new AmqpConnectionSettings { ContainerId = "ServiceBusStandIn", MaxFrameSize = 64 * 1024 });
            lock (_sync)
            {
                _connections.Add(connection);
            }

            connection.Closed += (_, _) =>
            {
                lock (_sync)
                {
                    _connections.Remove(connection);
                }
            };
            connection.OpenAsync(TimeSpan.FromSeconds(30)).ContinueWith(t => connection.SafeClose(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
        }

        internal void CloseConnections()
        {
            _sweep.Dispose();
            AmqpConnection[] connections;
            lock (_sync)
            {
                connections = _connections.ToArray();
            }

            foreach (var connection in connections)
            {
                connection.SafeClose();
            }
        }

        public AmqpConnection CreateConnection(TransportBase transport, ProtocolHeader protocolHeader, bool isInitiator,
            AmqpSettings amqpSettings, AmqpConnectionSettings connectionSettings) =>
            new(transport, protocolHeader, isInitiator, amqpSettings, connectionSettings);

        public AmqpSession CreateSession(AmqpConnection connection, AmqpSessionSettings settings) => new(connection, settings, this);

        public AmqpLink CreateLink(AmqpSession session, AmqpLinkSettings settings)
        {
            // Every link here allows messages of up to 1 MB, where the Azure Service Bus Standard
            // tier limits them to 256 KB.
            settings.MaxMessageSize = 1024 * 1024;
            return settings.Role == true ? new ReceivingAmqpLink(session, settings) : new SendingAmqpLink(session, settings);
        }

        public IAsyncResult BeginOpenLink(AmqpLink link, TimeSpan timeout, AsyncCallback callback, object state)
        {
            return Apm(OpenLink(link), callback, state);
        }

        public void EndOpenLink(IAsyncResult result) => ((Task)result).GetAwaiter().GetResult();

        private static IAsyncResult Apm(Task task, AsyncCallback callback, object state)
        {
            var completion = new TaskCompletionSource(state);
            task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                    completion.TrySetException(t.Exception!.InnerExceptions);
                else
                    completion.TrySetResult();
                callback?.Invoke(completion.Task);
            }, TaskScheduler.Default);
            return completion.Task;
        }

        private Task OpenLink(AmqpLink link)
        {
            var address = (link.IsReceiver ? ((Target)link.Settings.Target).Address : ((Source)link.Settings.Source).Address)?.ToString()?.Trim('/') ?? "";
            var node = address == "$cbs" || address.EndsWith(Management, StringComparison.OrdinalIgnoreCase);
            if (node && link is ReceivingAmqpLink requests)
            {
                requests.RegisterMessageListener(message => OnRequest(requests, address, message));
                return Task.CompletedTask;
            }

            if (node)
            {
                var replyTo = ((Target)link.Settings.Target).Address.ToString();
                lock (_sync)
                {
                    _replyLinks[replyTo] = (SendingAmqpLink)link;
                }

                link.Closed += (_, _) =>
                {
                    lock (_sync)
                    {
                        _replyLinks.Remove(replyTo);
                    }
                };
                return Task.CompletedTask;
            }

            if (link is ReceivingAmqpLink publisher)
            {
                publisher.RegisterMessageListener(message => OnPublish(publisher, address, message));
                return Task.CompletedTask;
            }

            return OpenConsumer((SendingAmqpLink)link, address);
        }

        private Task OpenConsumer(SendingAmqpLink link, string address)
        {
            lock (_sync)
            {
                var entity = Find(address) ?? throw NotFound(address);
                link.RegisterCreditListener((_, _, _) => Pump(entity));
                link.RegisterDispositionListener(delivery => OnDisposition(entity, link, delivery));
                link.Closed += (_, _) => OnConsumerClosed(entity, link);
                if (!entity.RequiresSession)
                {
                    entity.Consumers.Add(new Consumer(link, null));
                    return Task.CompletedTask;
                }

                var filters = ((Source)link.Settings.Source).FilterSet;
                if (filters != null && filters.TryGetValue<string>(new AmqpSymbol(SessionFilter), out var sessionId) && sessionId != null)
                {
                    if (entity.Consumers.Any(c => c.SessionId == sessionId))
                    {
                        throw new AmqpException(new AmqpSymbol("com.microsoft:session-cannot-be-locked"), $"The session '{sessionId}' is locked by another receiver.");
                    }

                    AcceptSession(entity, link, sessionId);
                    return Task.CompletedTask;
                }

                var pending = new PendingSession(link, DateTime.UtcNow + SessionWait);
                entity.PendingSessions.Add(pending);
                Pump(entity);
                return pending.Opened.Task;
            }
        }

        /// <summary>Gives the session to the link: its attach names the session and how long the lock lasts.</summary>
        private static void AcceptSession(Entity entity, SendingAmqpLink link, string sessionId)
        {
            var source = (Source)link.Settings.Source;
            source.FilterSet ??= new FilterSet();
            source.FilterSet[new AmqpSymbol(SessionFilter)] = sessionId;
            link.Settings.Properties ??= new Fields();
            link.Settings.Properties[new AmqpSymbol("com.microsoft:locked-until-utc")] = (DateTime.UtcNow + entity.LockDuration).Ticks;
            entity.Consumers.Add(new Consumer(link, sessionId));
        }

        private void OnConsumerClosed(Entity entity, SendingAmqpLink link)
        {
            lock (_sync)
            {
                entity.Consumers.RemoveAll(c => c.Link == link);
                entity.PendingSessions.RemoveAll(p => p.Link == link);
                foreach (var message in entity.Messages.Where(m => m.LockedBy?.Link == link))
                {
                    message.LockedBy = null;
                }

                Pump(entity);
            }
        }

        // ---- messages ----

        private void OnPublish(ReceivingAmqpLink link, string address, AmqpMessage message)
        {
            try
            {
                var stored = StoredMessage.From(message);
                lock (_sync)
                {
                    // Sending to a name that was never created succeeds here, where Azure Service
                    // Bus rejects it as not found.
                    if (_queues.TryGetValue(address, out var queue))
                    {
                        Enqueue(queue, stored);
                    }
                    else
                    {
                        // A name that is no queue is a topic; one that nobody subscribes to keeps nothing.
                        foreach (var subscription in GetOrAddTopic(_topics, address).Subscriptions.Values.Where(s => s.Matches(stored)))
                        {
                            Enqueue(subscription, stored.Copy());
                        }
                    }
                }

                link.AcceptMessage(message, false);
            }
            catch (Exception e)
            {
                link.RejectMessage(message, e);
            }
        }

        private void Enqueue(Entity entity, StoredMessage message)
        {
            message.SequenceNumber = ++_sequence;
            message.EnqueuedTime = DateTime.UtcNow;
            entity.Messages.Add(message);
            Pump(entity);
        }

        /// <summary>Hands waiting session receivers a free session, then available messages to receivers with credit.</summary>
        private void Pump(Entity entity)
        {
            lock (_sync)
            {
                foreach (var pending in entity.PendingSessions.ToList())
                {
                    var free = entity.Messages.Where(m => m.Available).Select(m => m.SessionId)
                        .FirstOrDefault(s => entity.Consumers.All(c => c.SessionId != s));
                    if (free == null)
                    {
                        break;
                    }

                    entity.PendingSessions.Remove(pending);
                    AcceptSession(entity, pending.Link, free);
                    pending.Opened.TrySetResult();
                }

                foreach (var message in entity.Messages.Where(m => m.Available).ToList())
                {
                    var consumer = entity.Consumers.FirstOrDefault(c =>
                        c.Link.LinkCredit > 0 && c.Link.State == AmqpObjectState.Opened && (!entity.RequiresSession || c.SessionId == message.SessionId));
                    if (consumer == null)
                    {
                        continue;
                    }

                    message.LockToken = Guid.NewGuid();
                    message.LockedUntil = DateTime.UtcNow + entity.LockDuration;
                    message.LockedBy = consumer;
                    consumer.Link.SendMessageNoWait(message.ToAmqpMessage(), new ArraySegment<byte>(message.LockToken.ToByteArray()), new ArraySegment<byte>());
                }
            }
        }

        private void OnDisposition(Entity entity, SendingAmqpLink link, Delivery delivery)
        {
            lock (_sync)
            {
                var token = new Guid(delivery.DeliveryTag.ToArray());
                var message = entity.Messages.FirstOrDefault(m => m.LockToken == token && m.LockedBy != null);
                if (message != null)
                {
                    message.LockedBy = null;
                    switch (delivery.State)
                    {
                        case Accepted:
                            entity.Messages.Remove(message);
                            break;
                        case Rejected rejected:
                            foreach (var pair in rejected.Error?.Info ?? new Fields())
                            {
                                message.ApplicationProperties[pair.Key.Key.ToString()] = pair.Value;
                            }

                            DeadLetter(entity, message);
                            break;
                        case Modified modified:
                            foreach (var pair in modified.MessageAnnotations ?? new Fields())
                            {
                                message.ApplicationProperties[pair.Key.Key.ToString()] = pair.Value;
                            }

                            Abandon(entity, message);
                            break;
                    }
                }

                if (!delivery.Settled)
                {
                    // The outcome goes back without the error that carried the dead-letter details.
                    link.DisposeDelivery(delivery, true, delivery.State is Rejected ? new Rejected() : delivery.State);
                }

                Pump(entity);
            }
        }

        /// <summary>Makes the message available again, one delivery further; past the entity's limit it is dead-lettered.</summary>
        private void Abandon(Entity entity, StoredMessage message)
        {
            message.LockedBy = null;
            if (++message.DeliveryCount >= entity.MaxDeliveryCount)
            {
                message.ApplicationProperties["DeadLetterReason"] = "MaxDeliveryCountExceeded";
                DeadLetter(entity, message);
            }
        }

        private void DeadLetter(Entity entity, StoredMessage message)
        {
            entity.Messages.Remove(message);
            if (entity.DeadLetter != null)
            {
                message.Annotations["x-opt-deadletter-source"] = entity.Path;
                Enqueue(entity.DeadLetter, message);
            }
        }

        /// <summary>Expired locks are abandoned; session receivers that waited too long are told to try again.</summary>
        private void Sweep()
        {
            lock (_sync)
            {
                var entities = _queues.Values.Concat(_topics.Values.SelectMany(t => t.Subscriptions.Values)).ToList();
                foreach (var entity in entities.Concat(entities.Select(e => e.DeadLetter)))
                {
                    foreach (var message in entity.Messages.Where(m => m.LockedBy != null && m.LockedUntil < DateTime.UtcNow).ToList())
                    {
                        Abandon(entity, message);
                    }

                    foreach (var pending in entity.PendingSessions.Where(p => p.Deadline < DateTime.UtcNow).ToList())
                    {
                        entity.PendingSessions.Remove(pending);
                        pending.Opened.TrySetException(new AmqpException(new AmqpSymbol("com.microsoft:timeout"), "No session is available."));
                    }

                    Pump(entity);
                }
            }
        }

        // ---- $cbs and $management ----

        private void OnRequest(ReceivingAmqpLink link, string node, AmqpMessage request)
        {
            link.AcceptMessage(request, false);
            // Every put-token on $cbs is answered 202 without the token being read, so any
            // credential or none is accepted, where Azure Service Bus checks the token and refuses
            // a bad one.
            var response = node == "$cbs" ? Response(202, null) : Manage(node[..^Management.Length], request);
            response.Properties.CorrelationId = request.Properties.MessageId;
            SendingAmqpLink replyLink;
            lock (_sync)
            {
                _replyLinks.TryGetValue(request.Properties.ReplyTo?.ToString() ?? "", out replyLink);
            }

            replyLink?.SendMessageNoWait(response, new ArraySegment<byte>(Guid.NewGuid().ToByteArray()), new ArraySegment<byte>());
        }

        private AmqpMessage Manage(string path, AmqpMessage request)
        {
            var operation = request.ApplicationProperties?.Map["operation"]?.ToString();
            var body = request.ValueBody?.Value as AmqpMap;
            lock (_sync)
            {
                var entity = Find(path);
                if (entity == null)
                {
                    return Response(404, null, $"The messaging entity '{path}' could not be found.");
                }

                switch (operation)
                {
                    case "com.microsoft:renew-lock":
                        var tokens = (Guid[])body![new MapKey("lock-tokens")];
                        // A lock token that is unknown or no longer held gets DateTime.MinValue as
                        // its expiration here, where Azure Service Bus fails the renewal with a
                        // lock-lost error.
                        var expirations = tokens.Select(token =>
                        {
                            var message = entity.Messages.FirstOrDefault(m => m.LockToken == token && m.LockedBy != null);
                            return message == null ? DateTime.MinValue : message.LockedUntil = DateTime.UtcNow + entity.LockDuration;
                        }).ToArray();
                        return Response(200, new AmqpMap { [new MapKey("expirations")] = expirations });
                    case "com.microsoft:renew-session-lock":
                        // The session named in the request is not looked up, so any session, held
                        // or not, gets a fresh expiration, where Azure Service Bus renews only a
                        // session lock that the caller still holds.
                        return Response(200, new AmqpMap { [new MapKey("expiration")] = DateTime.UtcNow + entity.LockDuration });
                    default:
                        // Other management operations, such as peek, scheduling and deferred
                        // receive, get 501 here, though Azure Service Bus serves them.
                        Console.Error.WriteLine($"Service Bus stand-in: the management operation {operation} is not supported");
                        return Response(501, null, $"The operation {operation} is not supported by the stand-in.");
                }
            }
        }

        private static AmqpMessage Response(int status, AmqpMap body, string description = null)
        {
            var response = body == null ? AmqpMessage.Create() : AmqpMessage.Create(new AmqpValue { Value = body });
            foreach (var key in new[] { "statusCode", "status-code" })
            {
                response.ApplicationProperties.Map[key] = status;
            }

            foreach (var key in new[] { "statusDescription", "status-description" })
            {
                response.ApplicationProperties.Map[key] = description ?? "OK";
            }

            return response;
        }
    }
}
