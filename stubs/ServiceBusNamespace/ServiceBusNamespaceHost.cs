// Stand-in for an Azure Service Bus namespace. One port on 127.0.0.1 takes both what the
// Azure.Messaging.ServiceBus client sends there when its connection string says
// UseDevelopmentEmulator=true: AMQP connections (they open with the bytes "AMQP") and the
// administration REST calls (plain HTTP), told apart by the first byte, and AMQP over WebSockets
// (an HTTP upgrade to the "amqp" subprotocol, which the administration API hands back). AMQP
// connections, and the AMQP bytes in the WebSockets' binary messages, are passed on to the AMQP
// listener on a second, internal port.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Azure.Amqp;
using Microsoft.Azure.Amqp.Sasl;
using Microsoft.Azure.Amqp.Transport;

namespace ServiceBusNamespace
{
    /// <summary>
    /// Builds the Broker and the administration API, then starts the AMQP listener on a free
    /// loopback port before opening the public listener. The public listener's accept loop hands
    /// each socket to DispatchAsync. PipeAsync copies bytes both ways between a client stream and a
    /// new connection to the internal port until either direction ends. Dispose stops both
    /// listeners and closes the broker's connections.
    /// </summary>
    public sealed class ServiceBusNamespaceHost : IDisposable
    {
        private readonly TcpListener _listener;
        private readonly AmqpTransportListener _amqp;
        private readonly int _amqpPort;
        private readonly AdministrationApi _administration;

        private ServiceBusNamespaceHost(int port)
        {
            Broker = new Broker();
            _administration = new AdministrationApi(Broker);
            var settings = new AmqpSettings { RuntimeProvider = Broker };
            var sasl = new SaslTransportProvider();
            sasl.Versions.Add(new AmqpVersion(1, 0, 0));
            sasl.AddHandler(new SaslAnonymousHandler("MSSBCBS"));
            sasl.AddHandler(new SaslAnonymousHandler());
            settings.TransportProviders.Add(sasl);
            var amqp = new AmqpTransportProvider();
            amqp.Versions.Add(new AmqpVersion(1, 0, 0));
            settings.TransportProviders.Add(amqp);
            Broker.Settings = settings;
            _amqpPort = FreePort();
            var tcp = new TcpTransportSettings { Host = IPAddress.Loopback.ToString(), Port = _amqpPort };
            _amqp = new AmqpTransportListener(new[] { tcp.CreateListener() }, settings);
            _amqp.Listen(Broker.OnAcceptTransport);

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        public Broker Broker { get; }

        public int Port { get; }

        public string ConnectionString =>
            $"Endpoint=sb://127.0.0.1:{Port};SharedAccessKeyName=RootManageSharedAccessKey;SharedAccessKey=c3RhbmQtaW4=;UseDevelopmentEmulator=true";

        public static ServiceBusNamespaceHost Start(int port = 0) => new(port);

        private async Task AcceptAsync()
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = await _listener.AcceptSocketAsync();
                }
                catch (Exception)
                {
                    return;
                }

                _ = Task.Run(() => DispatchAsync(socket));
            }
        }

        private async Task DispatchAsync(Socket socket)
        {
            try
            {
                var first = new byte[1];
                if (await socket.ReceiveAsync(first, SocketFlags.Peek) == 0)
                {
                    socket.Dispose();
                }
                else if (first[0] == (byte)'A')
                {
                    await PipeAsync(new NetworkStream(socket, true));
                }
                else
                {
                    await _administration.ServeAsync(new NetworkStream(socket, true), UpgradeAsync);
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"Service Bus stand-in: connection failed: {e.Message}");
                socket.Dispose();
            }
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>Answers a WebSocket upgrade for the "amqp" subprotocol, then carries AMQP in its binary messages.</summary>
        private async Task UpgradeAsync(Stream connection, string key)
        {
            var accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await connection.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nConnection: Upgrade\r\nUpgrade: websocket\r\n" +
                                                                $"Sec-WebSocket-Accept: {accept}\r\nSec-WebSocket-Protocol: amqp\r\n\r\n"));
            var webSocket = WebSocket.CreateFromStream(connection, isServer: true, "amqp", TimeSpan.FromSeconds(30));
            await PipeAsync(WebSocketStream.Create(webSocket, WebSocketMessageType.Binary, ownsWebSocket: true));
        }

        private async Task PipeAsync(Stream client)
        {
            await using var _ = client;
            using var inner = new TcpClient();
            await inner.ConnectAsync(IPAddress.Loopback, _amqpPort);
            var server = inner.GetStream();
            await Task.WhenAny(client.CopyToAsync(server), server.CopyToAsync(client));
        }

        public void Dispose()
        {
            _listener.Stop();
            _amqp.Close();
            Broker.CloseConnections();
        }
    }
}
