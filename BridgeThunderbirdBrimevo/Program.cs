/*
 * Entry point: a single argument overrides the add-on's TCP port, then the three shared instances
 * are built. WebSocketServer comes first so its Port exists before any launch. MessageClient is
 * built before TCPClient because TCPClient's reader thread may immediately call
 * Program.MessageClient.
 */
using System;

namespace BridgeThunderbirdBrimevo
{
    class Program
    {
        public static TCPClient TCPClient = null;
        public static WebSocketServer WebSocketServer = null;
        public static MessageClient MessageClient = null;
        public static Int32 PortTCP = 21256;

        static void Main(string[] args)
        {
            if (args.Length == 1)
            {
                Program.PortTCP = Int32.Parse(args[0]);
            }
            
            WebSocketServer = new WebSocketServer();
            MessageClient = new MessageClient();
            TCPClient = new TCPClient();
            // Blocks on console input; the worker threads do the work, and the process ends
            // through Environment.Exit.
            Console.Read();
        }
    }
}
