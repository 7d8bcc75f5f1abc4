using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BrimevoThunderbirdTests
{
    // The bridge exe under Mono as its own process, with the test playing the add-on on its TCP port.
    class BridgeRun : IDisposable
    {
        public readonly Process Process;
        public readonly String ForegroundFile = Path.GetTempFileName();
        /// <summary>
        /// Volatile because the test thread clears it while the reader thread reads it; once it is
        /// false, ASK_ALIVE goes unanswered.
        /// </summary>
        public volatile Boolean AnswerAlive = true;
        /// <summary>
        /// Port 0 lets the system pick a free port, which the constructor then reads back from
        /// LocalEndpoint.
        /// </summary>
        readonly TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);
        readonly NetworkStream AddOn;
        readonly BlockingCollection<String> FromBridge = new BlockingCollection<String>();
        readonly BlockingCollection<String> Printed = new BlockingCollection<String>();
        /// <summary>
        /// Zero until CreateNewWindow has parsed a port, and OpenPage relies on that.
        /// </summary>
        Int32 PagePort;

        public BridgeRun()
        {
            Listener.Start();
            String folder = AppDomain.CurrentDomain.BaseDirectory;
            ProcessStartInfo start = new ProcessStartInfo("mono", "BridgeThunderbirdBrimevo.exe " + ((IPEndPoint)Listener.LocalEndpoint).Port)
            {
                WorkingDirectory = folder,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
            };
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(folder, "../../../../stubs/browser")) + ":" + start.EnvironmentVariables["PATH"];
            // The test reads and writes this file as the foreground window.
            start.EnvironmentVariables["USER32_FOREGROUND"] = ForegroundFile;
            Process = Process.Start(start);
            // The handler is attached before BeginOutputReadLine, so no printed line can arrive
            // before it is in place.
            Process.OutputDataReceived += (sender, line) => { if (line.Data != null) Printed.Add(line.Data); };
            Process.BeginOutputReadLine();
            AddOn = Listener.AcceptTcpClient().GetStream();
            new Thread(ReadAddOn) { IsBackground = true }.Start();
            // CONNEXION_OK must be the first message the add-on gets; if it is not, the
            // constructor fails.
            Assert.Equal("CONNEXION_OK", Next());
        }

        void ReadAddOn()
        {
            Byte[] buffer = new Byte[4096];
            try
            {
                // Read returns 0 when the bridge closes the socket, which ends the loop; an
                // IOException ends it too.
                for (int count = AddOn.Read(buffer, 0, buffer.Length); count > 0; count = AddOn.Read(buffer, 0, buffer.Length))
                {
                    String message = Encoding.UTF8.GetString(buffer, 0, count);
                    // One read may hold ASK_ALIVE next to another message, so only that word is
                    // removed and the rest is still queued.
                    if (message.Contains("ASK_ALIVE"))
                    {
                        if (AnswerAlive)
                        {
                            ToBridge("EXT_THUNDERBIRD_ALIVE");
                        }
                        message = message.Replace("ASK_ALIVE", "");
                    }
                    if (message.Length > 0)
                    {
                        FromBridge.Add(message);
                    }
                }
            }
            catch (IOException)
            {
            }
        }

        public void ToBridge(String message)
        {
            Byte[] bytes = Encoding.UTF8.GetBytes(message);
            // Locked because both the reader thread (answering ASK_ALIVE) and the test thread
            // write to the stream.
            lock (AddOn)
            {
                AddOn.Write(bytes, 0, bytes.Length);
            }
        }

        // The next message that the add-on gets, ASK_ALIVE aside.
        public String Next()
        {
            String message;
            // Waits up to 10 seconds; a timeout fails the test.
            Assert.True(FromBridge.TryTake(out message, 10000), "The add-on got no message.");
            return message;
        }

        // Sends CREATE_NEW_WINDOW and returns the line that the browser stand-in printed.
        public String CreateNewWindow(String langId)
        {
            ToBridge("CREATE_NEW_WINDOW:" + langId);
            String line;
            Assert.True(Printed.TryTake(out line, 10000), "No browser was started.");
            // Takes the number after the last '=', so a line ending in "&&port=53211" gives 53211.
            PagePort = Int32.Parse(line.Substring(line.LastIndexOf('=') + 1));
            return line;
        }

        public ClientWebSocket OpenPage(String origin)
        {
            // A page can only connect once a window has been created, so one is created in French
            // if none was.
            if (PagePort == 0)
            {
                CreateNewWindow("fr");
            }
            ClientWebSocket page = new ClientWebSocket();
            // The bridge checks this Origin header, so each test picks the origin the bridge
            // should accept or reject.
            page.Options.SetRequestHeader("Origin", origin);
            page.ConnectAsync(new Uri("ws://127.0.0.1:" + PagePort), CancellationToken.None).Wait();
            return page;
        }

        public void Dispose()
        {
            // Kill throws on a process that has already exited, and the exit test ends with the
            // bridge gone.
            if (!Process.HasExited)
            {
                Process.Kill();
            }
            Listener.Stop();
            File.Delete(ForegroundFile);
        }
    }

    public class BridgeTests
    {
        const String PageOrigin = "http://www.proofreader-fr.example";

        static void Send(ClientWebSocket page, String message)
        {
            page.SendAsync(new ArraySegment<Byte>(Encoding.UTF8.GetBytes(message)), WebSocketMessageType.Text, true, CancellationToken.None).Wait();
        }

        // The next message that the page gets; null when the bridge closes it.
        static String Receive(ClientWebSocket page)
        {
            // Reads one frame into 4096 bytes, so each expected message must fit in a single
            // receive.
            Byte[] buffer = new Byte[4096];
            var received = page.ReceiveAsync(new ArraySegment<Byte>(buffer), CancellationToken.None);
            Assert.True(received.Wait(10000), "The page got no message.");
            return received.Result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buffer, 0, received.Result.Count);
        }

        [Fact]
        public void KeepsRunningWhileTheAddOnAnswersAndExitsOnceItStops()
        {
            using (BridgeRun bridge = new BridgeRun())
            {
                // Keeps the bridge running for seven seconds with ASK_ALIVE answered, and then
                // expects it to exit within 15 seconds once answers stop.
                Thread.Sleep(7000);
                Assert.False(bridge.Process.HasExited);
                bridge.AnswerAlive = false;
                Assert.True(bridge.Process.WaitForExit(15000));
            }
        }

        [Fact]
        public void CreateNewWindowStartsTheBrowserThatTheRegistryNames()
        {
            using (BridgeRun bridge = new BridgeRun())
            {
                // With no browser choice in the registry, the bridge starts Chrome in app mode on
                // the French proofreader page.
                Assert.Matches(@"^chrome\.exe -new-window --app=http://www\.proofreader-fr\.example/plugin\.html\?plugin=Thunderbird&&port=\d+$",
                    bridge.CreateNewWindow("fr"));
            }

            const String UserChoice = @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\http\UserChoice";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UserChoice))
            {
                // A Firefox ProgId under UserChoice makes the bridge start Firefox at a fixed
                // size; this second run also uses "en" to show the language picks the host.
                key.SetValue("Progid", "FirefoxURL-308046B0AF4A39CB");
                key.Flush();
                try
                {
                    using (BridgeRun bridge = new BridgeRun())
                    {
                        Assert.Matches(@"^firefox\.exe -width 980 -height 600 -new-window http://www\.proofreader-en\.example/plugin\.html\?plugin=Thunderbird&&port=\d+$",
                            bridge.CreateNewWindow("en"));
                    }
                }
                finally
                {
                    // Removes the value even when the assertion fails, so the following tests
                    // again see no Firefox choice.
                    key.DeleteValue("Progid");
                    key.Flush();
                }
            }
        }

        [Fact]
        public void RelaysThePageMessagesForTheAddOnFromThePageOriginOnly()
        {
            using (BridgeRun bridge = new BridgeRun())
            {
                using (ClientWebSocket other = bridge.OpenPage("http://www.example.com"))
                {
                    // The bridge closes a page from a foreign origin without sending CONNEXION_OK.
                    Assert.Null(Receive(other));
                    // Sent after the close; if the next add-on message is INIT_FINISHED, this
                    // message was never relayed.
                    Send(other, "REP:other");
                }
                using (ClientWebSocket page = bridge.OpenPage(PageOrigin))
                {
                    Assert.Equal("CONNEXION_OK", Receive(page));
                    Send(page, "INIT_CONNEXION");
                    // INIT_CONNEXION is answered with another CONNEXION_OK to the page and is not
                    // passed on to the add-on.
                    Assert.Equal("CONNEXION_OK", Receive(page));
                    foreach (String message in new[] { "INIT_FINISHED", "REP:mot", "REM:texte" })
                    {
                        Send(page, message);
                        Assert.Equal(message, bridge.Next());
                    }
                    Send(page, "SPELL:mot");
                    // If the add-on's next message is REP:fin, SPELL:mot was not relayed.
                    Send(page, "REP:fin");
                    Assert.Equal("REP:fin", bridge.Next());
                    page.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait();
                    // The page's close frame ends the connection, and the add-on is told through
                    // WINDOW_CLOSED.
                    Assert.Equal("WINDOW_CLOSED", bridge.Next());
                }
            }
        }

        [Fact]
        public void RelaysTheAddOnMessagesToThePage()
        {
            using (BridgeRun bridge = new BridgeRun())
            {
                // A message that comes before the page has connected is dropped, and the bridge goes on.
                bridge.CreateNewWindow("fr");
                bridge.ToBridge("TEXT:avant la page");
                // Waits one second, expecting the bridge not to have exited after the dropped
                // message.
                Assert.False(bridge.Process.WaitForExit(1000));
                using (ClientWebSocket page = bridge.OpenPage(PageOrigin))
                {
                    Assert.Equal("CONNEXION_OK", Receive(page));
                    bridge.ToBridge("TEXT:Bonjour à tous");
                    Assert.Equal("TEXT:Bonjour à tous", Receive(page));
                    bridge.ToBridge("PB_REMPLACEMENT:texte corrigé");
                    // PB_REMPLACEMENT is split at the colon and reaches the page as two messages,
                    // the command first and then the text.
                    Assert.Equal("PB_REMPLACEMENT", Receive(page));
                    Assert.Equal("texte corrigé", Receive(page));
                }
            }
        }

        [Fact]
        public void FocusCheckTextBringsThePageWindowBackToTheFront()
        {
            using (BridgeRun bridge = new BridgeRun())
            using (ClientWebSocket page = bridge.OpenPage(PageOrigin))
            {
                Assert.Equal("CONNEXION_OK", Receive(page));
                // The browser stand-in put its window in front when it started.
                String pageWindow = File.ReadAllText(bridge.ForegroundFile);
                Send(page, "REGISTER_HWND_WINDOW");
                Assert.Equal("FOCUS_WINDOW", bridge.Next());

                // Writing "1" puts another window in front, which FOCUS_CHECK_TEXT should undo.
                File.WriteAllText(bridge.ForegroundFile, "1");
                Thread.Sleep(500);
                bridge.ToBridge("FOCUS_CHECK_TEXT");
                Assert.Equal("FOCUS_WINDOW", bridge.Next());
                // After FOCUS_CHECK_TEXT, the file must hold the page window again.
                Assert.Equal(pageWindow.Trim(), File.ReadAllText(bridge.ForegroundFile).Trim());
            }
        }
    }
}
