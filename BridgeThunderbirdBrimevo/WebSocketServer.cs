/*
 * Runs a Fleck web socket server on loopback at a free port and accepts only connections whose
 * Origin header is one of the two page sites. The most recently accepted connection becomes
 * SocketClient, which Send writes to. Page messages either answer the handshake, record the
 * browser window handle, or are relayed to the add-on. Text arriving from the add-on through Send
 * is split, handled locally, or passed to the page.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Fleck;

namespace BridgeThunderbirdBrimevo
{
    class WebSocketServer
    {
        public Int32 Port = 26250;
        /// <summary>
        /// Overwritten by each newly accepted page connection and null until the first one.
        /// </summary>
        private IWebSocketConnection SocketClient;

        public WebSocketServer()
        {
            Port = WebSocketServer.GeneratePort();
            var server = new Fleck.WebSocketServer("ws://127.0.0.1:" + Port);

            server.Start(socket =>
            {
                socket.OnOpen = () =>
                {
                    // A connection from any other origin is closed before it can become the send
                    // target.
                    if (!IsPageOrigin(socket))
                    {
                        socket.Close();
                        return;
                    }
                    SocketClient = socket;
                    OnConnect();
                };
                socket.OnClose = () =>
                {
                    if (IsPageOrigin(socket))
                    {
                        OnDisconnect(socket);
                    }
                };
                socket.OnMessage = message =>
                {
                    if (IsPageOrigin(socket))
                    {
                        OnReceive(message, socket);
                    }
                };
            });
        }

        private static Boolean IsPageOrigin(IWebSocketConnection socket)
        {
            if (socket.ConnectionInfo == null || socket.ConnectionInfo.Origin == null)
            {
                return false;
            }
            String origin = socket.ConnectionInfo.Origin.TrimEnd('/');
            String[] pageOrigins = { "http://www.proofreader-fr.example", "http://www.proofreader-en.example" };
            foreach (String pageOrigin in pageOrigins)
            {
                if (String.Equals(origin, pageOrigin, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        public void OnConnect()
        {
            Send("CONNEXION_OK");
        }

        public void OnDisconnect(IWebSocketConnection socketClient)
        {
            Program.TCPClient.SendToThunderbird("WINDOW_CLOSED");
        }

        public void OnReceive(String message, IWebSocketConnection socket)
        {
            if (message.Equals("INIT_CONNEXION"))
            {
                Send("CONNEXION_OK");
            }
            else if (message.Equals("REGISTER_HWND_WINDOW"))
            {
                // Records whatever window is foreground when this arrives; WindowActive and
                // FocusWindow both depend on this handle.
                Program.MessageClient.WindowHandleBrowser = MessageClient.GetForegroundWindow();
            }
            else if (message.Equals("FOCUS_WINDOW"))
            {
            }
            else if (message.Equals("INIT_FINISHED") || message.StartsWith("REP:") || message.StartsWith("REM:"))
            {
                // Only these messages reach the add-on; other page messages are dropped.
                Program.TCPClient.SendToThunderbird(message);
            }
        }

        public void Send(String message)
        {
            if (message.StartsWith("PB_REMPLACEMENT:"))
            {
                // 16 is the prefix length, so "PB_REMPLACEMENT:abc" sends "PB_REMPLACEMENT" and
                // then "abc" as two frames.
                String replacementText = message.Substring(16, message.Length - 16);
                SocketClient?.Send("PB_REMPLACEMENT");
                SocketClient?.Send(replacementText);
            }
            else if (message.StartsWith("FOCUS_CHECK_TEXT"))
            {
                Program.MessageClient.FocusWindow();
            }
            else
            {
                // Dropped while no page has connected yet, since SocketClient is still null.
                SocketClient?.Send(message);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the OS pick a free loopback port; the socket is closed so Fleck
        /// can bind that port next.
        /// </summary>
        public static Int32 GeneratePort()
        {
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            socket.Bind(new IPEndPoint(IPAddress.Parse("127.0.0.1"), 0));
            Int32 port = ((IPEndPoint)socket.LocalEndPoint).Port;
            socket.Close();
            return port;
        }
    }
}
