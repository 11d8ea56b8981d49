/*
 * Starts the control panel as a single instance. Main claims a named global mutex and, if another
 * instance already holds it, brings that instance's window to the front instead of running. In the
 * running instance, OnStartup stops on machines where CheckBriveria returns 0 and then reads the
 * launch flags. It either shows Window1 and pulls it to the foreground, or hands over to the
 * startup window and exits. SimulateMouseEvent supplies synthetic input when Windows refuses a
 * foreground change.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;

namespace SystemPanel
{
    public class App : Application
    {
        /// <summary>
        /// Each adds the absolute-coordinates flag 0x8000 to the Win32 move, left-down or left-up
        /// flag.
        /// </summary>
        private const int MOUSEEVENTF_LEFTDOWN = 0x8002;
        private const int MOUSEEVENTF_LEFTUP = 0x8004;
        private const int MOUSEEVENTF_MOVE = 0x8001;
        private const uint SWP_NOSIZE = 1;
        private const uint SWP_NOMOVE = 2;
        /// <summary>
        /// Custom message posted to the startup window when no launch flag asks for the main
        /// window.
        /// </summary>
        private const int WM_RUN_CONTROL_DECK = 1053;
        /// <summary>
        /// Win32 error codes checked after CreateMutex.
        /// </summary>
        private const long ERROR_ALREADY_EXISTS = 183;
        private const long ERROR_ACCESS_DENIED = 5;

        private IntPtr HWND_TOPMOST = (IntPtr)(-1);

        [DllImport("user32.dll", EntryPoint = "PostMessageW", CharSet = CharSet.Unicode)]
        private static extern bool PostMessageW(IntPtr hWnd, int msg, int wParam, int lParam);
        [DllImport("user32.dll", EntryPoint = "FindWindowW", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowW(string lpClassName, string lpWindowName);
        [DllImport("HelpFunc.dll", EntryPoint = "CheckBriveria", CharSet = CharSet.Unicode)]
        private static extern int CheckBriveria();
        [DllImport("user32.dll", EntryPoint = "SetForegroundWindow", SetLastError = true)]
        private static extern bool SetForegroundWindow(IntPtr hwnd);
        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern int SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);
        [DllImport("user32.dll", EntryPoint = "IsWindowVisible", CharSet = CharSet.Unicode)]
        private static extern bool IsWindowVisible(IntPtr hWnd);
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
        private static extern int GetForegroundWindow();
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern int GetCurrentThreadId();
        [DllImport("user32.dll", EntryPoint = "AttachThreadInput", SetLastError = true)]
        private static extern bool AttachThreadInput(int idAttach, int idAttachTo, bool fAttach);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")]
        private static extern int GetWindowThreadProcessId(IntPtr hwnd, out int id);
        [DllImport("User32.dll", EntryPoint = "mouse_event", CharSet = CharSet.Unicode)]
        private static extern void mouse_event(uint flags, int x, int y, uint data, UIntPtr extraInfo);
        [DllImport("User32.dll", EntryPoint = "SendInput", SetLastError = true)]
        public static extern int SendInput(int nInputs, INPUT[] pInputs, int cbSize);
        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        public static extern bool GetCursorPos(out POINT pt);
        [DllImport("user32.dll", EntryPoint = "SetCursorPos")]
        private static extern bool SetCursorPos(int x, int y);
        [DllImport("Kernel32.dll", EntryPoint = "CreateMutex", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr CreateMutex(IntPtr lpMutexAttributes, bool bInitialOwner, string lpName);

        /// <summary>
        /// Mirrors the Win32 INPUT with only its mouse member; type 0 selects mouse input.
        /// </summary>
        public struct INPUT
        {
            public int type;
            public MOUSEINPUT mi;
        }

        public struct MOUSEINPUT
        {
            public int dx;
            public int dy;
            public int mouseData;
            public int dwFlags;
            public int time;
            public IntPtr dwExtraInfo;
        }

        public struct POINT
        {
            public int x;
            public int y;
        }

        private delegate void ResetFocusDelegate(Window1 win);

        public App()
        {
        }

        [STAThread]
        public static void Main()
        {
            // The handle is never closed, so the mutex is held until the process exits, and a
            // second launch sees it while app.Run blocks below.
            IntPtr mutex = CreateMutex(IntPtr.Zero, false, "Global\\ControlDeckMainWindowMutex");
            // CreateMutex is declared with SetLastError, so the runtime keeps its error code for
            // Marshal.GetLastWin32Error; a direct GetLastError call could see a later code.
            int lastError = Marshal.GetLastWin32Error();

            // Access denied or a null handle can come from a mutex created under another account,
            // so all three cases are treated as an instance already running.
            if (lastError == ERROR_ALREADY_EXISTS || lastError == ERROR_ACCESS_DENIED || mutex == IntPtr.Zero)
            {
                // another instance is running, bring its window to the front
                IntPtr mainWindow = FindWindowW(null, "ControlDeckMainWindow");
                if (mainWindow != IntPtr.Zero)
                {
                    // If Windows refuses the switch, a synthetic click makes this process the last
                    // to receive input, which Windows requires of a process that sets the
                    // foreground window.
                    if (!SetForegroundWindow(mainWindow))
                    {
                        SimulateMouseEvent();
                        SetForegroundWindow(mainWindow);
                    }
                }
            }
            else
            {
                App app = new App();
                app.Run();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            bool runClose = false;
            bool runAdministrator = false;

            // A return of 0 ends the application before any window is made.
            if (CheckBriveria() == 0)
            {
                MessageBox.Show("ControlDeck can only run on Briveria Notebook", "Error");
                Shutdown();
                return;
            }

            // Only the first argument is read, since the loop breaks after it: "-RunAdministrator
            // -RunClose" sets runAdministrator alone. -RunClose implies -RunAdministrator.
            foreach (string arg in e.Args)
            {
                switch (arg)
                {
                    case "-RunClose":
                        runClose = true;
                        runAdministrator = true;
                        break;
                    case "-RunAdministrator":
                        runAdministrator = true;
                        break;
                }
                break;
            }

            if (runAdministrator)
            {
                Window1 window = new Window1(runClose);
                window.Show();
                // With -RunClose the window is shown but not pulled to the front.
                if (!runClose)
                {
                    int threadId = 0;
                    int processId = 0;
                    int foreground = GetForegroundWindow();
                    // GetForegroundWindow returns 0 when no window is active; in that case a
                    // synthetic click is sent and the foreground window is read again.
                    if (foreground == 0)
                    {
                        SimulateMouseEvent();
                        foreground = GetForegroundWindow();
                    }
                    // Finds the thread that owns the foreground window, whose input queue is
                    // joined below.
                    threadId = GetWindowThreadProcessId((IntPtr)foreground, out processId);
                    // Attaching this thread's input to the foreground window's thread lets
                    // SetForegroundWindow succeed from a process that is not currently active;
                    // the two input queues are detached again right after.
                    AttachThreadInput(threadId, GetCurrentThreadId(), true);
                    SetForegroundWindow(window.Hwnd.Handle);
                    AttachThreadInput(threadId, GetCurrentThreadId(), false);
                }
            }
            else
            {
                // With no flag given, the startup window, if it exists, gets WM_RUN_CONTROL_DECK,
                // and this instance shuts down without showing a window.
                IntPtr startUpWindow = FindWindowW(null, "ControlDeckStartUpWindow");
                if (startUpWindow != IntPtr.Zero)
                {
                    PostMessageW(startUpWindow, WM_RUN_CONTROL_DECK, 0, 0);
                }
                Shutdown();
            }
        }

        /// <summary>
        /// Sends a move, left down and left up at the screen's top-left corner (absolute 0,0), then
        /// puts the cursor back where it was. The cbSize passed is the size of one INPUT as
        /// declared here.
        /// </summary>
        private static void SimulateMouseEvent()
        {
            // Saved so the cursor can be put back after the synthetic input moves it.
            POINT cursor;
            GetCursorPos(out cursor);

            INPUT[] inputs = new INPUT[3];
            inputs[0].type = 0;
            inputs[0].mi.dwFlags = MOUSEEVENTF_MOVE;
            inputs[0].mi.dx = 0;
            inputs[0].mi.dy = 0;
            inputs[1].type = 0;
            inputs[1].mi.dwFlags = MOUSEEVENTF_LEFTDOWN;
            inputs[1].mi.dx = 0;
            inputs[1].mi.dy = 0;
            inputs[2].type = 0;
            inputs[2].mi.dwFlags = MOUSEEVENTF_LEFTUP;
            inputs[2].mi.dx = 0;
            inputs[2].mi.dy = 0;
            // Sent in one call as move, down and up, in that order.
            SendInput(3, inputs, Marshal.SizeOf(inputs[0]));

            SetCursorPos(cursor.x, cursor.y);
        }
    }
}
