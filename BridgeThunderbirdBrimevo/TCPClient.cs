/*
 * Connects to the add-on over loopback TCP at Program.PortTCP and relays text between it and the
 * web page. A reader thread decodes each received chunk as UTF-8. It opens a browser on
 * CREATE_NEW_WINDOW, counts EXT_THUNDERBIRD_ALIVE replies, and forwards anything else to
 * WebSocketServer.Send. One thread sends ASK_ALIVE every 3 s, and another ends the process when no
 * reply arrives in a 6 s window.
 */
using System;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace BridgeThunderbirdBrimevo
{
    class TCPClient
    {
        public NetworkStream ClientStream;
        private TcpClient TcpClient;

        /// <summary>
        /// Shared between the reader thread, which increments it, and HandleCntAlive, which
        /// compares snapshots.
        /// </summary>
        public static Int32 CntExtAlive = 0;

        public TCPClient()
        {
            try
            {
                TcpClient = new TcpClient();

                IPEndPoint serverEndPoint = new IPEndPoint(IPAddress.Parse("127.0.0.1"), Program.PortTCP);
                TcpClient.Connect(serverEndPoint);

                ClientStream = TcpClient.GetStream();

                Thread clientThread = new Thread(HandleClient);
                clientThread.Start();
                // Sent after the reader thread is running so the add-on's reply can be read.
                SendToThunderbird("CONNEXION_OK");

                Thread checkAliveClientThread = new Thread(HandleCntAlive);
                checkAliveClientThread.Start();
                Thread sendAskAliveClientThread = new Thread(SendCntAlive);
                sendAskAliveClientThread.Start();
            }
            catch (Exception)
            {
                // Without the add-on there is nothing to relay, and Main would wait on the console forever.
                Environment.Exit(1);
            }
        }

        private void HandleClient()
        {
            Byte[] buffer = new Byte[4096];
            while (true)
            {
                int bytesRead = 0;

                try
                {
                    //blocks until client sends a message
                    bytesRead = ClientStream.Read(buffer, 0, 4096);

                }
                catch
                {
                    break;
                }

                // A zero-byte read means the add-on closed the connection.
                if (bytesRead == 0)
                {
                    break;
                }

                //message has successfully been recieved
                UTF8Encoding encoder = new UTF8Encoding();

                // Each chunk is handled as one whole message; there is no framing.
                ReceiveFromThunderbird(encoder.GetString(buffer, 0, bytesRead));
            }

            TcpClient.Close();
        }

        /// <summary>
        /// Errors are swallowed so the heartbeat and polling threads keep running.
        /// </summary>
        public void SendToThunderbird(String message)
        {
            try
            {
                UTF8Encoding encoder = new UTF8Encoding();
                Byte[] dataToSend = encoder.GetBytes(message);
                ClientStream.Write(dataToSend, 0, dataToSend.Length);
                ClientStream.Flush();
            }
            catch (Exception)
            {
            }
        }

        public void ReceiveFromThunderbird(String message)
        {
            if (message.StartsWith("CREATE_NEW_WINDOW"))
            {
                // Expects one separator after the 17-character command, then a two-letter
                // language: "CREATE_NEW_WINDOW:fr" yields "fr".
                String langIdNewWindow = message.Substring(18, 2);
                Program.MessageClient.LaunchWebSiteBrimevo(langIdNewWindow);
            }
            else if (message.Equals("EXT_THUNDERBIRD_ALIVE"))
            {
                CntExtAlive++;
            }
            else
            {
                Program.WebSocketServer.Send(message);
            }
        }

        private void SendCntAlive()
        {
            while (true)
            {
               
                SendToThunderbird("ASK_ALIVE");
                
                System.Threading.Thread.Sleep(3000);
            }
        }


        /// <summary>
        /// The 6 s window spans two 3 s ASK_ALIVE sends, so one missed reply is tolerated, but an
        /// unchanged count after the wait exits with code 0.
        /// </summary>
        private void HandleCntAlive()
        {
            while (true)
            {
                Int32 cntAliveSave = CntExtAlive;
                
                System.Threading.Thread.Sleep(6000);
                
                if (CntExtAlive == cntAliveSave)
                {
                    Environment.Exit(0);
                }
            }
        }
    }
}
