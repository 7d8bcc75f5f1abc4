// Stand-in for the Thunderbird add-on, which runs inside Thunderbird and is not part of this project.
// It listens on 127.0.0.1, starts the bridge exe that it is given with its port, answers every
// ASK_ALIVE, prints every other message from the bridge and sends each line typed to the bridge.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace ThunderbirdAddon
{
    class Program
    {
        // ThunderbirdAddon.exe <bridge exe> [port]
        static void Main(string[] args)
        {
            Int32 port = args.Length > 1 ? Int32.Parse(args[1]) : 21256;
            TcpListener listener = new TcpListener(IPAddress.Parse("127.0.0.1"), port);
            listener.Start();
            // The bridge gets a standard input of its own, so that what is typed here reaches the add-on.
            Process.Start(new ProcessStartInfo(Path.GetFullPath(args[0]), port.ToString()) { UseShellExecute = false, RedirectStandardInput = true });
            NetworkStream bridge = listener.AcceptTcpClient().GetStream();
            new Thread(() =>
            {
                for (String line = Console.ReadLine(); line != null; line = Console.ReadLine())
                {
                    Send(bridge, line);
                }
            }) { IsBackground = true }.Start();

            Byte[] buffer = new Byte[4096];
            try
            {
                for (int count = bridge.Read(buffer, 0, buffer.Length); count > 0; count = bridge.Read(buffer, 0, buffer.Length))
                {
                    // Messages carry no delimiter, so one read may hold ASK_ALIVE beside another message.
                    String message = Encoding.UTF8.GetString(buffer, 0, count);
                    if (message.Contains("ASK_ALIVE"))
                    {
                        Send(bridge, "EXT_THUNDERBIRD_ALIVE");
                        message = message.Replace("ASK_ALIVE", "");
                    }
                    if (message.Length > 0)
                    {
                        Console.WriteLine(message);
                    }
                }
            }
            catch (IOException)
            {
            }
            Console.WriteLine("The bridge has closed the connection.");
        }

        static void Send(NetworkStream bridge, String message)
        {
            Byte[] bytes = Encoding.UTF8.GetBytes(message);
            lock (bridge)
            {
                bridge.Write(bytes, 0, bytes.Length);
            }
        }
    }
}
