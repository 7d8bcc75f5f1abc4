// Stand-in for the Fleck package, which no registry here serves: a WebSocket server with only what
// the bridge calls. The opening handshake (RFC 6455) is its own; the framing is handed on to the
// package System.Net.WebSockets.WebSocketProtocol.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Fleck
{
    public interface IWebSocketConnection
    {
        Action OnOpen { get; set; }
        Action OnClose { get; set; }
        Action<String> OnMessage { get; set; }
        WebSocketConnectionInfo ConnectionInfo { get; }
        /// <summary>
        /// Send returns nothing here and blocks until the frame is written, while Fleck's Send
        /// returns a Task.
        /// </summary>
        void Send(String message);
        void Close();
    }

    /// <summary>
    /// Only Origin is filled in here; Fleck's class also carries the request's headers, path and
    /// client address, among others.
    /// </summary>
    public class WebSocketConnectionInfo
    {
        // The request's Origin header, null when it has none.
        public String Origin { get; internal set; }
    }

    public class WebSocketServer
    {
        private readonly Uri Location;

        public WebSocketServer(String location)
        {
            Location = new Uri(location);
        }

        public void Start(Action<IWebSocketConnection> config)
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(Location.Host), Location.Port);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    WebSocketConnection connection = new WebSocketConnection();
                    config(connection);
                    new Thread(() => connection.Run(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }
    }

    class WebSocketConnection : IWebSocketConnection
    {
        public Action OnOpen { get; set; } = () => { };
        public Action OnClose { get; set; } = () => { };
        public Action<String> OnMessage { get; set; } = message => { };
        public WebSocketConnectionInfo ConnectionInfo { get; } = new WebSocketConnectionInfo();
        private WebSocket Socket;
        private readonly Object SendLock = new Object();

        public void Run(TcpClient client)
        {
            try
            {
                Socket = Handshake(client.GetStream());
            }
            catch (IOException)
            {
            }
            if (Socket == null)
            {
                client.Close();
                return;
            }

            OnOpen();
            Byte[] buffer = new Byte[4096];
            MemoryStream message = new MemoryStream();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = Socket.ReceiveAsync(new ArraySegment<Byte>(buffer), CancellationToken.None).Result;
                    if (result.MessageType == WebSocketMessageType.Close)
                    {
                        break;
                    }
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage)
                    {
                        // Binary messages are dropped here, while Fleck hands them to OnBinary.
                        if (result.MessageType == WebSocketMessageType.Text)
                        {
                            OnMessage(Encoding.UTF8.GetString(message.ToArray()));
                        }
                        message.SetLength(0);
                    }
                }
                // Replies to the page's close frame, unless Close already sent one.
                lock (SendLock)
                {
                    if (Socket.State == WebSocketState.CloseReceived)
                    {
                        Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                    }
                }
            }
            catch (Exception)
            {
                // The page dropped without a close frame.
            }
            client.Close();
            OnClose();
        }

        // Answers the opening handshake; null when the request is no WebSocket request.
        private WebSocket Handshake(NetworkStream stream)
        {
            String key = null;
            for (String line = ReadLine(stream); line.Length > 0; line = ReadLine(stream))
            {
                int colon = line.IndexOf(':');
                String name = colon > 0 ? line.Substring(0, colon).Trim() : "";
                if (name.Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
                {
                    key = line.Substring(colon + 1).Trim();
                }
                else if (name.Equals("Origin", StringComparison.OrdinalIgnoreCase))
                {
                    ConnectionInfo.Origin = line.Substring(colon + 1).Trim();
                }
            }
            if (key == null)
            {
                return null;
            }
            String accept = Convert.ToBase64String(SHA1.Create().ComputeHash(
                Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
            Byte[] response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\n"
                + "Connection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
            stream.Write(response, 0, response.Length);
            return WebSocketProtocol.CreateFromStream(stream, true, null, Timeout.InfiniteTimeSpan);
        }

        private static String ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            for (int b = stream.ReadByte(); b != '\n'; b = stream.ReadByte())
            {
                if (b < 0)
                {
                    throw new IOException("The connection closed during the handshake.");
                }
                if (b != '\r')
                {
                    line.Append((char)b);
                }
            }
            return line.ToString();
        }

        public void Send(String message)
        {
            Byte[] bytes = Encoding.UTF8.GetBytes(message);
            lock (SendLock)
            {
                // A connection that is closing or closed takes nothing.
                if (Socket == null || Socket.State != WebSocketState.Open)
                {
                    return;
                }
                try
                {
                    Socket.SendAsync(new ArraySegment<Byte>(bytes), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
                }
                catch (Exception)
                {
                }
            }
        }

        public void Close()
        {
            lock (SendLock)
            {
                if (Socket != null && Socket.State == WebSocketState.Open)
                {
                    Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                }
            }
        }
    }
}
