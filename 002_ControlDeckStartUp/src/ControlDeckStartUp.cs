/*
 * When started with a RunByMsi argument, the app reads an install directory from the local-machine
 * registry, starts an executable from that directory as a new process and shuts down. Otherwise
 * the window hides itself once its native handle exists and hooks its message loop. It lets the
 * custom message 0x41D through the window message filter so that lower-integrity processes can
 * send it. On that message it reads an executable path from the same registry key and starts it
 * with an administrator argument. It then waits two seconds and brings a window with a fixed title
 * to the foreground.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using Microsoft.Win32;
using System.Diagnostics;

namespace ControlDeckStartUp
{
    public partial class App:Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Only an exact, case-sensitive match of the argument selects the relaunch path; other
            // arguments are ignored.
            bool isRunByMsi = false;
            // Parse command line arguments
            foreach (string arg in e.Args)
            {
                if (arg == "RunByMsi")
                {
                    isRunByMsi = true;
                    break;
                }
            }
            
            if (isRunByMsi)
            {
                try
                {
                    // Open the registry key for ControlDeck
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ControlDeck");
                    if (key != null && key.GetValue("InstalledDir") != null)
                    {
                        // The directory value is joined without a separator, so it must end with a
                        // backslash for the path to be valid.
                        string targetPath = key.GetValue("InstalledDir").ToString() + "ControlDeckStartUp.exe";
                        // Start the new instance
                        Process.Start(new ProcessStartInfo
                        {
                            FileName = targetPath
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as denied registry access or a missing file, is shown as
                    // the full exception text.
                    MessageBox.Show(ex.ToString());
                }
                // Runs whether or not the launch succeeded, so this instance ends after handing
                // off.
                Shutdown();
            }
        }
    }

    
    public partial class Window1: Window
    {
        private const int WM_RUN_CONTROL_DECK = 0x41D;
        /// <summary>
        /// Adds the message to the process-wide filter rather than removing it.
        /// </summary>
        private const int MSGFLT_ADD = 0x1;

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr ChangeWindowMessageFilter(UInt32 message, UInt32 dwFlag);

        public Window1()
         {
             InitializeComponent();
             //Must be launched with admin. Send by CD.
             ChangeWindowMessageFilter(WM_RUN_CONTROL_DECK, MSGFLT_ADD);           
         }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The native window handle exists only from this point, so the hook is attached here
            // rather than in the constructor.
            HwndSource source = PresentationSource.FromVisual(this) as HwndSource;

            if (source != null)
            {
                source.AddHook(new HwndSourceHook(HandleWindowMessageHook));
            }

            //Force close window and set the window invisible (in case that the wrong place is clicked in reach)
            Hide();
            WindowState = WindowState.Minimized;
            Visibility = Visibility.Hidden;
        }

        // 定义Win32 API函数
        [DllImport("User32.dll", CharSet = CharSet.Unicode)]
        static extern IntPtr FindWindow([MarshalAs(UnmanagedType.LPTStr)] string lpClassName, [MarshalAs(UnmanagedType.LPTStr)] string lpWindowName);
        [DllImport("user32.dll")]
        static extern void SetForegroundWindow(IntPtr hwnd);

        /// <summary>
        /// Returns zero and never sets handled, so WPF still processes every message, this one
        /// included.
        /// </summary>
        protected IntPtr HandleWindowMessageHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_RUN_CONTROL_DECK)
            {
                try
                {
                    RegistryKey SoftwareKey;
                    SoftwareKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\BRIVERIA\ControlDeck");
                    // Disposes the key at the end of the block, even when an exception is thrown.
                    using (SoftwareKey)
                    if ((SoftwareKey != null) && (SoftwareKey.GetValue("Path") != null))
                    {
                        Process p = new Process();
                        p.StartInfo.FileName = SoftwareKey.GetValue("Path").ToString();
                        p.StartInfo.Arguments = "-RunAdministrator";
                        p.Start();
                        // Gives the started process time to create its window; if it is not up
                        // yet, FindWindow returns zero and nothing is brought forward.
                        Thread.Sleep(2000);
                        IntPtr targetWindow = FindWindow(null, "ControlDeckMainWindow");
                        if (targetWindow != IntPtr.Zero)
                        {
                            SetForegroundWindow(targetWindow);
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    MessageBox.Show(ex.ToString());
                }
            }
            return IntPtr.Zero;
        }

    }
}
