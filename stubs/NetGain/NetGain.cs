// Stands in for StackExchange.NetGain: a small WebSocket server with only the members that webSocketDrv calls.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StackExchange.NetGain.WebSockets;

namespace StackExchange.NetGain
{
    public class TcpServer
    {
        public WebSocketsSelectorProcessor ProtocolFactory { get; set; }
        public int ConnectionTimeoutSeconds { get; set; }
        public event Action<Message> Received;

        public void Start(string name, IPEndPoint endPoint)
        {
            TcpListener listener = new TcpListener(endPoint);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    TcpClient client = await listener.AcceptTcpClientAsync();
                    _ = Task.Run(() => serve(client));
                }
            });
        }

        // Messages of one connection are handled one after another; a connection idle for ConnectionTimeoutSeconds is closed.
        private async Task serve(TcpClient client)
        {
            using (client)
            using (WebSocket socket = await ProtocolFactory.accept(client.GetStream()))
            {
                Connection connection = new Connection(socket);
                NetContext context = new NetContext();
                byte[] buffer = new byte[4096];
                while (socket.State == WebSocketState.Open)
                {
                    using CancellationTokenSource idle = new CancellationTokenSource(TimeSpan.FromSeconds(ConnectionTimeoutSeconds));
                    MemoryStream text = new MemoryStream();
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(buffer, idle.Token);
                        text.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    if (result.MessageType == WebSocketMessageType.Close)
                        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    else if (result.MessageType == WebSocketMessageType.Text)
                        Received?.Invoke(new Message(Encoding.UTF8.GetString(text.ToArray()), connection, context));
                }
            }
        }
    }

    public class Message
    {
        public object Value { get; }
        public Connection Connection { get; }
        public NetContext Context { get; }

        public Message(object value, Connection connection, NetContext context)
        {
            Value = value;
            Connection = connection;
            Context = context;
        }
    }

    public class Connection
    {
        private readonly WebSocket socket;

        public Connection(WebSocket socket)
        {
            this.socket = socket;
        }

        public void Send(NetContext context, string text)
        {
            socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None).GetAwaiter().GetResult();
        }
    }

    // What NetGain hands to a send along with the connection; webSocketDrv only passes it on.
    public class NetContext
    {
    }
}

namespace StackExchange.NetGain.WebSockets
{
    public class WebSocketsSelectorProcessor
    {
        public static readonly WebSocketsSelectorProcessor Default = new WebSocketsSelectorProcessor();

        // Reads the HTTP upgrade request, answers 101, and leaves the frames to the framework's WebSocket.
        internal async Task<WebSocket> accept(NetworkStream stream)
        {
            StringBuilder request = new StringBuilder();
            byte[] one = new byte[1];
            while (!request.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one) == 0)
                    throw new WebSocketException("Connection closed during the handshake");
                request.Append((char)one[0]);
            }

            string key = "";
            foreach (string line in request.ToString().Split("\r\n"))
                if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                    key = line.Substring(18).Trim();

            string accept = Convert.ToBase64String(System.Security.Cryptography.SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
            return WebSocket.CreateFromStream(stream, true, null, TimeSpan.FromSeconds(30));
        }
    }
}
