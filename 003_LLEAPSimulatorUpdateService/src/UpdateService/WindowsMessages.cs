/*
 * Finds windows of other programs by caption and class through user32, and sends them window
 * messages. SearchForMainHandle enumerates top-level windows and keeps the last one whose text
 * contains the main caption, ignoring case. SearchForChildHandle repeats that search, then
 * enumerates that window's descendants for an exact class match, plus an exact caption when one
 * was set. The setter properties must be called first because the callbacks read the stored
 * strings; a null main caption makes findWindow throw.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace UpdateService
{
    class WindowsMessages
    {
        // Exported functions.
        [DllImport("user32.Dll")]

        private static extern int EnumWindows(EnumWindowsProc cb, int lParam);

        [DllImport("User32.Dll")]
        private static extern void GetWindowText(int handle, StringBuilder Str, int nMaxCount);

        [DllImport("User32.Dll")]
        private static extern void GetClassName(int handle, StringBuilder Str, int nMaxCount);

        [DllImport("user32.Dll")]
        private static extern int EnumChildWindows(int hWnd, EnumWindowsProc cb, int lParam);

        [DllImport("user32.Dll")]
        private static extern int SendNotifyMessage( int hWnd, int Msg, int wParam, int lParam );

        [DllImport("user32.dll", EntryPoint = "SendMessage")]
        private static extern int SendMessage(int hWnd, int Msg, int wParam, int lParam);

        // Functions used internaly.

        // Wrapper for sendmessage.
        public int sendMessage(int hWnd, int Msg, int wParam, int lParam)
        {
            return SendMessage(hWnd, Msg, wParam, lParam);
        }

        // Wrapper for sendnotifymessage.
        public int sendNotifyMessage(int hWnd, int Msg, int wParam, int lParam)
        {
            // SendMessage blocks until the target window has handled the message, whereas
            // SendNotifyMessage returns at once for a window owned by another thread.
            return SendNotifyMessage(hWnd, Msg, wParam, lParam);
        }

        public string searchForMainCaption
        {
            set { m_MainWindowCaption = value; }
        }

        public string setChildWindowClass
        {
            set { m_ChildWindowClass = value; }
        }

        public string SearchForChildCaption
        {
            set { m_ChildWindowCaption = value; }
        }

        public int SearchForMainHandle()
        {
            // Resetting first lets 0 signal that no top-level window matched.
            m_MainWindowHandle = 0;
            EnumWindows(new EnumWindowsProc(this.findWindow), 0);
            return m_MainWindowHandle;
        }

        public int SearchForChildHandle()
        {
            m_MainWindowHandle = 0;
            m_ChildHandle = 0;
            EnumWindows(new EnumWindowsProc(findWindow), 0);
            if (m_MainWindowHandle == 0)
                return (0);
            // EnumChildWindows also visits grandchildren, and, as with findWindow, the callback
            // keeps the last match.
            EnumChildWindows(m_MainWindowHandle, new EnumWindowsProc(findChildWindow), 0);
            return m_ChildHandle;
        }

        /// <summary>
        /// Returning true from a callback continues the enumeration.
        /// </summary>
        public delegate bool EnumWindowsProc(int hWnd, int lParam);

        private bool findWindow(int hWnd, int lParam)
        {
            const int nChars = 1024;
            StringBuilder Buff = new StringBuilder(nChars);
            GetWindowText(hWnd, Buff, nChars);
            // Substring match ignoring case: a caption of "update" matches a window titled "Setup
            // - Update". Every match overwrites the handle, so the last window enumerated wins.
            if (Buff.ToString().ToLower().Contains(m_MainWindowCaption.ToLower()))
            {
                m_MainWindowHandle = hWnd;
            }
            return true;
        }

        private bool findChildWindow(int hWnd, int lParam)
        {
            const int nChars = 256;
            StringBuilder Buff = new StringBuilder(nChars);
            GetClassName(hWnd, Buff, nChars);
            // Class names must match exactly and case-sensitively, and a child caption, when set,
            // must also match exactly.
            if (Buff.ToString() == m_ChildWindowClass)
            {
                // Match caption aswell for win isn.
                if (m_ChildWindowCaption != null)
                {
                    const int nChars1 = 1024;
                    StringBuilder buff = new StringBuilder(nChars1);
                    GetWindowText(hWnd, buff, nChars1);
                    if (buff.ToString() == m_ChildWindowCaption)
                    {
                        m_ChildHandle = hWnd;
                    }
                }
                else
                {
                    m_ChildHandle = hWnd;
                }
            }
            return true;
        }

        public enum Messages
        {
            WM_COMMAND = 0x0112,
            WM_USER = 0x0400,
            WM_CLOSE = 0x0000f060,
            BM_CLICK = 0x00F5,
            /// <summary>
            /// WM_USER is 0x0400, so these are 0x0407 and 0x0408.
            /// </summary>
            PBM_GETRANGE = WM_USER + 7,
            PBM_GETPOS = WM_USER + 8
        };

        /// <summary>
        /// Search inputs set through the write-only properties, and results written by the
        /// enumeration callbacks.
        /// </summary>
        private string m_MainWindowCaption;
        private string m_ChildWindowCaption;
        private string m_ChildWindowClass;
        private int m_MainWindowHandle;
        private int m_ChildHandle;
    }
}
