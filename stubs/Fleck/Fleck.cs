// Stand-in for the Fleck WebSocket server library, which the package registry does not serve.
// Only the members that src/ConsoleApplication1/Program.cs calls, written from that caller: a real
// RFC 6455 server that answers the HTTP upgrade itself and leaves the frames to System.Net.WebSockets.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fleck
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error
    }

    public static class FleckLog
    {
        public static LogLevel Level = LogLevel.Info;

        internal static void Write(LogLevel level, string text)
        {
            if (level >= Level)
                Console.WriteLine(DateTime.Now + " [" + level + "] " + text);
        }
    }

    public interface IWebSocketConnectionInfo
    {
        Guid Id { get; }
        string ClientIpAddress { get; }
        int ClientPort { get; }
    }

    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<string> OnMessage { get; set; }
        Action<byte[]> OnBinary { get; set; }
        IWebSocketConnectionInfo ConnectionInfo { get; }
        Task Send(string message);
        Task Send(byte[] message);
    }

    public class WebSocketServer
    {
        private const string HandshakeGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";
        private readonly Uri location;

        public WebSocketServer(string location)
        {
            this.location = new Uri(location);
        }

        // Listens at once; connections are served on background threads.
        public void Start(Action<IWebSocketConnection> config)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(location.Host), location.Port);
            listener.Start();
            FleckLog.Write(LogLevel.Info, "Server started at " + location);
            Thread accept = new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    Task.Run(() => Serve(client, config));
                }
            });
            accept.IsBackground = true;
            accept.Start();
        }

        private static async Task Serve(TcpClient client, Action<IWebSocketConnection> config)
        {
            WebSocketConnection connection = new WebSocketConnection((IPEndPoint)client.Client.RemoteEndPoint);
            bool opened = false;
            try
            {
                NetworkStream stream = client.GetStream();
                string key = await ReadHandshakeKey(stream);
                if (key == null)
                    return;
                string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + HandshakeGuid)));
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n"));
                connection.Socket = WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = TimeSpan.FromSeconds(30) });
                config(connection);
                opened = true;
                FleckLog.Write(LogLevel.Debug, "Client connected from " + connection.ClientIpAddress + ":" + connection.ClientPort);
                connection.OnOpen();
                await connection.Receive();
                opened = false;
                connection.OnClose();
                connection.AnswerClose();
            }
            catch (Exception e)
            {
                FleckLog.Write(opened ? LogLevel.Error : LogLevel.Debug, "Connection " + connection.Id + " failed: " + e.Message);
            }
            finally
            {
                if (opened)
                    connection.OnClose();
                connection.Socket?.Dispose();
                client.Close();
            }
        }

        // The Sec-WebSocket-Key of the upgrade request, or null when it is not one.
        private static async Task<string> ReadHandshakeKey(NetworkStream stream)
        {
            StringBuilder request = new StringBuilder();
            byte[] one = new byte[1];
            while (request.Length < 16384 && !request.ToString().EndsWith("\r\n\r\n"))
            {
                if (await stream.ReadAsync(one) == 0)
                    return null;
                request.Append((char)one[0]);
            }
            foreach (string line in request.ToString().Split("\r\n"))
            {
                int colon = line.IndexOf(':');
                if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                    return line.Substring(colon + 1).Trim();
            }
            return null;
        }
    }

    internal class WebSocketConnection : IWebSocketConnection, IWebSocketConnectionInfo
    {
        private readonly object sendLock = new object();
        internal WebSocket Socket;

        public WebSocketConnection(IPEndPoint client)
        {
            ClientIpAddress = client.Address.ToString();
            ClientPort = client.Port;
        }

        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<string> OnMessage { get; set; } = message => { };
        public Action<byte[]> OnBinary { get; set; } = data => { };
        public IWebSocketConnectionInfo ConnectionInfo { get { return this; } }
        public Guid Id { get; } = Guid.NewGuid();
        public string ClientIpAddress { get; }
        public int ClientPort { get; }

        public Task Send(string message)
        {
            return Send(Encoding.UTF8.GetBytes(message), WebSocketMessageType.Text);
        }

        public Task Send(byte[] message)
        {
            return Send(message, WebSocketMessageType.Binary);
        }

        // One send at a time on a connection, in the order they were asked for.
        private Task Send(byte[] data, WebSocketMessageType type)
        {
            lock (sendLock)
            {
                try
                {
                    // Each send here blocks the calling thread until the frame is written, and a
                    // failed send is only logged, so the returned task is always already complete;
                    // in Fleck, Send returns a task that completes when the write does.
                    Socket.SendAsync(data, type, true, CancellationToken.None).GetAwaiter().GetResult();
                }
                catch (Exception e)
                {
                    FleckLog.Write(LogLevel.Warn, "Send to " + Id + " failed: " + e.Message);
                }
            }
            return Task.CompletedTask;
        }

        internal void AnswerClose()
        {
            lock (sendLock)
                Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).GetAwaiter().GetResult();
        }

        // Hands each whole message on until the client closes (Serve answers the close once OnClose has run).
        internal async Task Receive()
        {
            byte[] buffer = new byte[65536];
            MemoryStream message = new MemoryStream();
            while (true)
            {
                WebSocketReceiveResult result = await Socket.ReceiveAsync(buffer, CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close)
                    return;
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage)
                    continue;
                byte[] data = message.ToArray();
                message.SetLength(0);
                if (result.MessageType == WebSocketMessageType.Text)
                    OnMessage(Encoding.UTF8.GetString(data));
                else
                    OnBinary(data);
            }
        }
    }
}
