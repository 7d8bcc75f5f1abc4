/*
 * Opens the proofreading page in a browser picked from the Windows http association settings, then
 * tracks whether that browser window is in the foreground. LaunchWebSiteBrimevo chooses the
 * executable and builds its arguments, including the web socket port from Program.WebSocketServer.
 * It starts the process and, on the first launch only, the polling thread. WindowHandleBrowser is
 * filled in by WebSocketServer when the page sends REGISTER_HWND_WINDOW. WindowActive reads it to
 * tell the add-on when the window gains focus, and FocusWindow uses it to bring the window
 * forward.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using System.Threading;

namespace BridgeThunderbirdBrimevo
{
    class MessageClient
    {
        /// <summary>
        /// Replaced on every launch; FocusWindow only checks that it is non-null.
        /// </summary>
        public Process ProcessBrowser;
        /// <summary>
        /// Created on the first launch and never replaced, so later launches share one polling
        /// loop.
        /// </summary>
        public Thread ThreadWindowActivate;

        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool MoveWindow(IntPtr hWnd, int X, int Y,
                    int nWidth, int nHeight, bool bRepaint);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool ShowWindow(IntPtr hWnd, Int32 nCmdShow);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        public String Browser = "iexplore.exe";
        /// <summary>
        /// Stays IntPtr.Zero until the page registers; it is written by the web socket callback and
        /// read by the polling thread.
        /// </summary>
        public IntPtr WindowHandleBrowser = IntPtr.Zero;

        public MessageClient()
        {
        }

        public void LaunchWebSiteBrimevo(String langId)
        {
            // Reset so a previous launch's choice does not carry over; it is also the result when
            // no registry rule below matches.
            Browser = "iexplore.exe";
            // The legacy handler command line is matched by substring in a fixed order, so the
            // first match wins; an Opera entry is mapped to launcher.exe.
            String valueReg = (String)Registry.GetValue("HKEY_CLASSES_ROOT\\http\\shell\\open\\command", "", null);
            if (valueReg != null)
            {
                if (valueReg.Contains("firefox.exe"))
                {
                    Browser = "firefox.exe";
                }
                else if (valueReg.Contains("chrome.exe"))
                {
                    Browser = "chrome.exe";
                }
                else if (valueReg.Contains("iexplore.exe"))
                {
                    Browser = "iexplore.exe";
                }
                else if (valueReg.Contains("Opera"))
                {
                    Browser = "launcher.exe";
                }
                else if (valueReg.Contains("Safari.exe"))
                {
                    Browser = "Safari.exe";
                }
            }

            // Checked second so a recognised per-user Progid overrides the HKCR result; an
            // unrecognised Progid leaves the earlier choice.
            valueReg = (String)Registry.GetValue("HKEY_CURRENT_USER\\Software\\Microsoft\\Windows\\Shell\\Associations\\UrlAssociations\\http\\UserChoice", "Progid", null);
            if (valueReg != null)
            {
                if (valueReg.StartsWith("IE.HTTP"))
                {
                    Browser = "iexplore.exe";
                }
                else if (valueReg.StartsWith("FirefoxURL"))
                {
                    Browser = "firefox.exe";
                }
                else if (valueReg.StartsWith("ChromeHTML"))
                {
                    Browser = "chrome.exe";
                }
            }

            Boolean changeBrowser = false;
            // IE is kept only if its major version is at least 11, read from svcVersion or else
            // Version; "11.0.9600" gives posSep 2 and parses "11", while "9.11" parses 9 and
            // switches to chrome.exe.
            if (Browser.Equals("iexplore.exe"))
            {
                Boolean explorerIsOk = false;
                String ieVersionString = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Internet Explorer", "svcVersion", null);
                if (ieVersionString == null || ieVersionString.Length == 0)
                {
                    ieVersionString = (String)Registry.GetValue("HKEY_LOCAL_MACHINE\\Software\\Microsoft\\Internet Explorer", "Version", null);
                }
                if (ieVersionString != null && ieVersionString.Length > 0)
                {
                    int posSep = ieVersionString.IndexOf(".");
                    if (posSep > 0)
                    {
                        // A non-numeric prefix or one too large for Int16 throws and leaves
                        // explorerIsOk false, which leads to the chrome.exe fallback.
                        try
                        {
                            Int16 ieVersion = Convert.ToInt16(ieVersionString.Substring(0, posSep));
                            if (ieVersion >= 11)
                            {
                                explorerIsOk = true;
                            }
                        }
                        catch (Exception)
                        {
                        }
                    }
                }
                if (!explorerIsOk)
                {
                    // Marks the fallback so that a failed start of it ends the launch below.
                    changeBrowser = true;
                    Browser = "chrome.exe";
                }
            }

            ProcessBrowser = new Process();
            ProcessStartInfo processStartInfo = new ProcessStartInfo(Browser);
            String args = "";
            // For chrome.exe, --app= is the last argument, so the URL appended later must follow
            // it with no space.
            if (Browser.Equals("firefox.exe"))
            {
                args = "-width 980 -height 600 -new-window ";
            }
            else if (Browser.Equals("chrome.exe"))
            {
                args = "-new-window ";
                args += "--app=";
            }

            // A langId other than "fr" or "en" leaves the base empty, so the URL starts with the
            // path alone.
            String url = "";
            if (langId == "fr")
            {
                url = "http://www.proofreader-fr.example";
            }
            else if (langId == "en")
            {
                url = "http://www.proofreader-en.example";
            }
            // The page reads this port to connect back; with port 50123 the argument ends in
            // "port=50123".
            url += "/plugin.html?plugin=Thunderbird&&port=" + Program.WebSocketServer.Port;
            args += url;
            processStartInfo.Arguments = args;
            ProcessBrowser.StartInfo = processStartInfo;
            // If the fallback browser fails to start, the launch returns without starting the
            // polling thread; any other start failure still starts it.
            try
            {
                ProcessBrowser.Start();
            }
            catch (Exception)
            {
                if (changeBrowser)
                {
                    return;
                }
            }
            
            if (ThreadWindowActivate == null)
            {
                ThreadWindowActivate = new Thread(WindowActive);
                ThreadWindowActivate.Start();
            }
        }

        /// <summary>
        /// Reached when the add-on sends FOCUS_CHECK_TEXT through WebSocketServer.Send; it checks
        /// ProcessBrowser rather than the handle.
        /// </summary>
        public void FocusWindow()
        {
            if (ProcessBrowser != null)
            {
                try
                {
                    // 9 is SW_RESTORE, which un-minimises the window before it is brought to the
                    // front.
                    ShowWindow(WindowHandleBrowser, 9);
                    SetForegroundWindow(WindowHandleBrowser);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Polls every 100 ms and sends FOCUS_WINDOW once each time the registered window becomes
        /// foreground; fActivate resets when another window or no window is foreground, so going
        /// away and coming back sends it again.
        /// </summary>
        public void WindowActive()
        {
            Boolean fActivate = false;
            while (true)
            {
                IntPtr newHWNDFocus = GetForegroundWindow();
                if (newHWNDFocus != IntPtr.Zero)
                {
                    if (WindowHandleBrowser == newHWNDFocus)
                    {
                        if (!fActivate)
                        {
                            fActivate = true;
                            Program.TCPClient.SendToThunderbird("FOCUS_WINDOW");
                        }
                    }
                    else
                    {
                        fActivate = false;
                    }
                }
                else
                {
                    fActivate = false;
                }
                System.Threading.Thread.Sleep(100);
            }
        }
    }
}
