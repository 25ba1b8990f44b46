// Stand-in for an Azure Service Bus namespace: the administration REST API, in plain HTTP with
// ATOM XML bodies, for the calls that the code here makes: get and create queues and
// subscriptions, and list, create and delete a subscription's rules. A new subscription gets
// the $Default rule that admits every message, unless its description brings its own. A WebSocket
// upgrade is handed back to the host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using System.Xml.Linq;

namespace ServiceBusNamespace
{
    /// <summary>
    /// Serves the administration calls over plain HTTP and never checks an Authorization header,
    /// where Azure Service Bus takes these calls only over HTTPS with an authorization token; a
    /// request's body is read by its Content-Length alone.
    /// </summary>
    internal sealed class AdministrationApi
    {
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private readonly Broker _broker;

        public AdministrationApi(Broker broker)
        {
            _broker = broker;
        }

        public async Task ServeAsync(Stream connection, Func<Stream, string, Task> upgrade)
        {
            await using var stream = new BufferedStream(connection);
            while (await ReadRequestAsync(stream) is var (method, target, body, webSocketKey))
            {
                if (webSocketKey != null)
                {
                    // The client sends nothing more until it is answered, so nothing is left in the buffer.
                    await upgrade(connection, webSocketKey);
                    return;
                }

                int status;
                XElement response;
                try
                {
                    (status, response) = Handle(method, target, body);
                }
                catch (Exception e)
                {
                    (status, response) = Error(400, e.Message);
                }

                var bytes = Encoding.UTF8.GetBytes(response.ToString(SaveOptions.DisableFormatting));
                var head = $"HTTP/1.1 {status} {(status < 300 ? "OK" : "Error")}\r\nContent-Type: application/atom+xml;type=entry;charset=utf-8\r\n" +
                           $"Content-Length: {bytes.Length}\r\n\r\n";
                await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
                await stream.WriteAsync(bytes);
                await stream.FlushAsync();
            }
        }

        private static async Task<(string method, string target, string body, string webSocketKey)?> ReadRequestAsync(Stream stream)
        {
            var head = new List<byte>();
            var one = new byte[1];
            while (head.Count < 4 || head[^4] != '\r' || head[^3] != '\n' || head[^2] != '\r' || head[^1] != '\n')
            {
                if (await stream.ReadAsync(one) == 0)
                {
                    return null;
                }

                head.Add(one[0]);
            }

            var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
            string Header(string name) => lines.Where(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                .Select(l => l[(name.Length + 1)..].Trim()).FirstOrDefault();
            var body = new byte[int.Parse(Header("Content-Length") ?? "0")];
            await stream.ReadExactlyAsync(body);
            var requestLine = lines[0].Split(' ');
            return (requestLine[0], requestLine[1], Encoding.UTF8.GetString(body), Header("Sec-WebSocket-Key"));
        }

        private (int, XElement) Handle(string method, string target, string body)
        {
            var uri = new Uri(new Uri("http://localhost"), target);
            var query = HttpUtility.ParseQueryString(uri.Query);
            var path = uri.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var subscriptions = path.Length >= 3 && path[1].Equals("Subscriptions", StringComparison.OrdinalIgnoreCase);

            return _broker.Locked((queues, topics) =>
            {
                // A one-part path is always a queue here. A topic cannot be created, since a PUT
                // body without a QueueDescription fails with 400, and a GET of a topic's name
                // gives 404, while Azure Service Bus creates and returns topics at that same path.
                if (path.Length == 1)
                {
                    return Entry(method, path[0], queues, "QueueDescription", body, (name, description) =>
                    {
                        queues[name] = new Entity(name, description);
                        return queues[name];
                    });
                }

                if (!subscriptions)
                {
                    return NotFound(uri.AbsolutePath);
                }

                if (path.Length == 3)
                {
                    var existing = topics.TryGetValue(path[0], out var found) ? found.Subscriptions : new Dictionary<string, Entity>();
                    return Entry(method, path[2], existing, "SubscriptionDescription", body, (name, description) =>
                    {
                        var subscription = new Entity($"{path[0]}/Subscriptions/{name}", description);
                        var rule = description.Element(Names.ServiceBus + "DefaultRuleDescription");
                        rule = rule == null ? DefaultRule() : new XElement(Names.ServiceBus + "RuleDescription", rule.Nodes());
                        subscription.Rules[rule.Element(Names.ServiceBus + "Name")?.Value ?? "$Default"] = rule;
                        // A subscription to a topic that does not exist creates that topic here,
                        // where Azure Service Bus answers 404.
                        Broker.GetOrAddTopic(topics, path[0]).Subscriptions[name] = subscription;
                        return subscription;
                    });
                }

                if (!topics.TryGetValue(path[0], out var topic) || !topic.Subscriptions.TryGetValue(path[2], out var owner)
                    || !path[3].Equals("Rules", StringComparison.OrdinalIgnoreCase) || path.Length > 5)
                {
                    return NotFound(uri.AbsolutePath);
                }

                if (path.Length == 4)
                {
                    var skip = int.TryParse(query["$skip"], out var s) ? s : 0;
                    var top = int.TryParse(query["$top"], out var t) ? t : 100;
                    return (200, new XElement(Atom + "feed", new XElement(Atom + "title", "Rules"),
                        owner.Rules.Skip(skip).Take(top).Select(r => EntryOf(r.Key, r.Value))));
                }

                var ruleName = path[4];
                switch (method)
                {
                    case "PUT":
                        if (owner.Rules.ContainsKey(ruleName))
                        {
                            return Error(409, $"The rule '{ruleName}' already exists.");
                        }

                        owner.Rules[ruleName] = Description(body, "RuleDescription");
                        return (201, EntryOf(ruleName, owner.Rules[ruleName]));
                    case "DELETE":
                        return owner.Rules.Remove(ruleName) ? (200, new XElement(Atom + "entry")) : NotFound(ruleName);
                    default:
                        return Error(405, method);
                }
            });
        }

        /// <summary>Get or create a queue or subscription, answering with its description as it was created.</summary>
        private static (int, XElement) Entry(string method, string name, Dictionary<string, Entity> entities, string kind, string body,
            Func<string, XElement, Entity> create)
        {
            // Only GET and PUT are served. A DELETE of a queue or subscription gets 405 here,
            // though Azure Service Bus deletes it.
            switch (method)
            {
                case "GET":
                    return entities.TryGetValue(name, out var entity) ? (200, EntryOf(name, entity.Description)) : NotFound(name);
                case "PUT":
                    return entities.ContainsKey(name)
                        ? Error(409, $"The messaging entity '{name}' already exists.")
                        : (201, EntryOf(name, create(name, Description(body, kind)).Description));
                default:
                    return Error(405, method);
            }
        }

        private static XElement Description(string body, string kind)
        {
            return XElement.Parse(body).Descendants(Names.ServiceBus + kind).FirstOrDefault()
                   ?? throw new InvalidDataException($"The request has no {kind}.");
        }

        private static XElement EntryOf(string name, XElement description) =>
            new(Atom + "entry",
                new XElement(Atom + "title", new XAttribute("type", "text"), name),
                new XElement(Atom + "content", new XAttribute("type", "application/xml"), description));

        private static XElement DefaultRule() =>
            new(Names.ServiceBus + "RuleDescription",
                new XAttribute(XNamespace.Xmlns + "i", Names.Instance),
                new XElement(Names.ServiceBus + "Filter", new XAttribute(Names.Instance + "type", "TrueFilter"),
                    new XElement(Names.ServiceBus + "SqlExpression", "1=1")),
                new XElement(Names.ServiceBus + "Action", new XAttribute(Names.Instance + "type", "EmptyRuleAction")),
                new XElement(Names.ServiceBus + "Name", "$Default"));

        private static (int, XElement) NotFound(string name) => Error(404, $"The messaging entity '{name}' could not be found.");

        private static (int, XElement) Error(int status, string detail) =>
            (status, new XElement("Error", new XElement("Code", status), new XElement("Detail", detail)));
    }
}
