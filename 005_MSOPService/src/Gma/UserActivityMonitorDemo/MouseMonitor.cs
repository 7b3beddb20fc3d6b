/*
 * Wraps user32 window functions for reading the foreground window's title, a window's rectangle,
 * text or class name, and for closing a window found by class or title. The helper methods convert
 * the native results: a RECT becomes a System.Drawing.Rectangle, and text is read into
 * StringBuilder buffers sized from the window's text length. BackgroundService uses FindWindow to
 * check whether its dialog is already open, and CloseWindow to close that dialog by its title.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace Gma.UserActivityMonitorDemo
{
    public class MouseMonitor
    {
        #region Native Structs/Enums/Functions/Constants

        /// <summary>
        /// Values for the uCmd argument of GetWindow, which the import takes as a plain uint, so a
        /// member must be cast when passed.
        /// </summary>
        public enum GetWindow_Cmd : uint
        {
            GW_HWNDFIRST = 0,
            GW_HWNDLAST = 1,
            GW_HWNDNEXT = 2,
            GW_HWNDPREV = 3,
            GW_OWNER = 4,
            GW_CHILD = 5,
            GW_ENABLEDPOPUP = 6
        }

        /// <summary>
        /// Sequential layout keeps the four ints in the native order Left, Top, Right, Bottom, so
        /// the struct can be filled in place by GetWindowRect.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public Rectangle ToRectangle()
            {
                // Turns edge coordinates into a size: Left 10 and Right 110 give a width of 100,
                // and Top 20 and Bottom 70 give a height of 50.
                return new Rectangle(Left, Top, Right - Left, Bottom - Top);
            }
        }

        [DllImport("USER32.DLL")]
        public static extern IntPtr GetForegroundWindow();

        [DllImport("USER32.DLL")]
        public static extern IntPtr GetWindow(IntPtr hWnd, uint uCmd);

        [DllImport("USER32.DLL", EntryPoint = "GetWindowRect")]
        public static extern bool GetWindowRect(IntPtr hWnd, ref RECT lpRect);

        [DllImport("USER32.DLL")]
        public static extern IntPtr GetWindowDC(IntPtr hWnd);

        [DllImport("USER32.DLL", EntryPoint = "GetWindowTextLength")]
        public static extern int GetWindowTextLength(IntPtr hWnd);

        [DllImport("USER32.DLL", EntryPoint = "GetWindowText")]
        public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);

        [DllImport("USER32.DLL", EntryPoint = "GetClassName")]
        public static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        [DllImport("USER32.DLL", EntryPoint = "ReleaseDC")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

        /// <summary>
        /// Throws a plain Exception when the native call returns false, for example for a handle
        /// that names no window.
        /// </summary>
        public static Rectangle GetWindowRect(IntPtr hWnd)
        {
            RECT rect = new RECT();
            if (!GetWindowRect(hWnd, ref rect))
            {
                throw new Exception("GetWindowRect failed");
            }

            return rect.ToRectangle();
        }

        public static string GetWindowText(IntPtr hWnd)
        {
            // The extra character leaves room for the terminating null, because GetWindowText
            // copies at most nMaxCount minus one characters.
            StringBuilder sb = new StringBuilder(GetWindowTextLength(hWnd) + 1);
            GetWindowText(hWnd, sb, sb.Capacity);
            return sb.ToString();
        }

        public const Int32 WM_SYSCOMMAND = 0X112;
        public const Int32 SC_CLOSE = 0XF060;

        [DllImport("USER32.DLL", EntryPoint = "FindWindow")]
        public static extern Int32 FindWindow(String lpClassName, String lpWindowName);

        [DllImport("USER32.DLL", EntryPoint = "SendMessage")]
        public static extern Int32 SendMessage(Int32 hWnd, UInt32 Msg, Int32 wParam, Int32 lParam);

        /// <summary>
        /// The title comes first in this method's parameters but second in FindWindow's, so the
        /// arguments are swapped on the call below.
        /// </summary>
        public static void CloseWindow(String txtWndNm, String txtClsNm)
        {
            Int32 hWnd = FindWindow(txtClsNm, txtWndNm);
            // SC_CLOSE sent through WM_SYSCOMMAND asks the window to close as if Close had been
            // chosen from its system menu.
            SendMessage(hWnd, WM_SYSCOMMAND, SC_CLOSE, 0);
        }

        /// <summary>
        /// return the title frame window.
        /// </summary>
        /// <returns></returns>
        public static String GetActiveWindow()
        {
            // The buffer is fixed at 256 characters, so longer titles are cut short; null is
            // returned when the foreground window's title is empty or cannot be read.
            StringBuilder title = new StringBuilder(256);
            IntPtr foregroundWindow = GetForegroundWindow();
            if (GetWindowText(foregroundWindow, title, 256) > 0)
                return title.ToString();
            return null;
        }

        #endregion
    }
}
