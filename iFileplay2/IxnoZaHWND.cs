using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;
namespace iFileplay2
{
    /// <summary>
    /// Hosts a native child window of the given size, into which the renderer draws one channel.
    /// The window is created when the host joins a shown window and destroyed with the host.
    /// </summary>
    public class IxnoZaHWND : HwndHost
    {
        private const int WS_CHILD = 0x40000000;
        private const int WS_VISIBLE = 0x10000000;
        private int m_nWidth;
        private int m_nHeight;

        public IxnoZaHWND(int nWidth, int nHeight)
        {
            m_nWidth = nWidth;
            m_nHeight = nHeight;
        }

        /// <summary>
        /// The native window's handle.
        /// </summary>
        public IntPtr GetHWND
        {
            get { return Handle; }
        }

        protected override HandleRef BuildWindowCore(HandleRef hwndParent)
        {
            IntPtr hwnd = CreateWindowEx(0, "static", "", WS_CHILD | WS_VISIBLE, 0, 0, m_nWidth, m_nHeight,
                hwndParent.Handle, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return new HandleRef(this, hwnd);
        }

        protected override void DestroyWindowCore(HandleRef hwnd)
        {
            DestroyWindow(hwnd.Handle);
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateWindowEx(int dwExStyle, string lpClassName, string lpWindowName, int dwStyle,
            int x, int y, int nWidth, int nHeight, IntPtr hWndParent, IntPtr hMenu, IntPtr hInstance, IntPtr lpParam);

        [DllImport("user32.dll")]
        private static extern bool DestroyWindow(IntPtr hwnd);
    }
}
