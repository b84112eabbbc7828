/*
 * Lets one copy of the program run at a time: the first start creates the named mutex and runs
 * MainForm1 until its window closes. A later start broadcasts WM_TALVILOR_ACTIVATE and exits at
 * once. RegisterWindowMessage returns the same number in every process for the same string, so
 * both sides agree on the message.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace TalviLor
{
    static class Program
    {
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern Int32 RegisterWindowMessage(String message);

        [DllImport("user32.dll")]
        private static extern Boolean PostMessage(IntPtr hWnd, Int32 msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Sent by a second start to every top-level window; MainForm1 comes forward on it.
        /// </summary>
        public static readonly Int32 WM_TALVILOR_ACTIVATE = RegisterWindowMessage("WM_TALVILOR_ACTIVATE");

        [STAThread]
        static void Main()
        {
            Boolean createdNew;

            // The using block keeps the mutex alive for the whole of Application.Run, so later
            // starts see it until the window closes.
            using (Mutex mutex = new Mutex(true, "TalviLor_SingleInstance", out createdNew))
            {
                if (!createdNew)
                {
                    // PostMessage queues the message without waiting for any window to handle it.
                    PostMessage(HWND_BROADCAST, WM_TALVILOR_ACTIVATE, IntPtr.Zero, IntPtr.Zero);
                    return;
                }

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm1());
            }
        }
    }
}
