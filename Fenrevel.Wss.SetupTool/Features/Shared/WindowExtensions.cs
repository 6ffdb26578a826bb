/*
 * Window helpers built on WPF and Win32. They find a template's owning window, read the screen DPI
 * once and cache it, and hook a window's message loop so a maximized window fills the monitor's
 * work area. The hook answers WM_GETMINMAXINFO using MonitorFromWindow and GetMonitorInfo, and the
 * private structs are laid out to match the native ones.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Fenrevel.Wss.SetupTool.Features.Shared
{
    static class WindowExtensions
    {

        [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Auto)]
        private class MONITORINFO
        {
            /// <summary>
            /// GetMonitorInfo reads cbSize to learn the structure size, so it is filled in before
            /// the call.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        private struct POINT
        {
            public int x;

            public int y;

            public POINT(int x, int y)
            {
                this.x = x;
                this.y = y;
            }
        }

        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        private struct RECT
        {
            public int left;

            public int top;

            public int right;

            public int bottom;
        }

        [DllImport("user32")]
        private static extern bool GetMonitorInfo(IntPtr hMonitor, MONITORINFO lpmi);

        [DllImport("user32")]
        private static extern IntPtr MonitorFromWindow(IntPtr handle, int flags);

        public static System.Windows.Window GetWindowFromTemplate(this object templateFrameworkElement)
        {
            // Throws InvalidCastException if the object is not a FrameworkElement, and returns
            // null when its templated parent is not a Window.
            var frameworkElement = (FrameworkElement)templateFrameworkElement;
            return frameworkElement.TemplatedParent as Window;
        }

        public static PointF StandartDPI = new PointF(96, 96);

        /// <summary>
        /// Ratio of current DPI to the standard 96: a DPI of 144 gives 1.5.
        /// </summary>
        public static float WidthZoom => CurrentDPI.X / StandartDPI.X;

        public static float HeigthZoom => CurrentDPI.Y / StandartDPI.Y;

        private static PointF? currentDpi = null;
        public static PointF CurrentDPI
        {
            get
            {
                // Measured once from the main window's handle and cached for the process. If
                // reading the DPI throws, 96 x 96 is cached instead.
                if (!currentDpi.HasValue)
                {
                    var source = new WindowInteropHelper(Application.Current.MainWindow);
                    var graph = System.Drawing.Graphics.FromHwnd(source.Handle);
                    try
                    {
                        currentDpi = new PointF(graph.DpiX, graph.DpiY);
                    }
                    catch
                    {
                        currentDpi = StandartDPI;
                    }
                    finally
                    {
                        graph.Dispose();
                    }
                }
                return currentDpi.Value;
            }
        }

        public static void CompatibilityMaximizedNoneWindow(this Window window)
        {
            var interopHelper = new WindowInteropHelper(window);
            // Kept in static fields shared by every window this is called on, so the last call
            // sets them.
            minHeight = (int)window.MinHeight;
            minWidth = (int)window.MinWidth;

            var hwndSource = HwndSource.FromHwnd(interopHelper.Handle);
            // The hook is added only when an HwndSource is found for the handle, so the window's
            // handle must already exist.
            if (hwndSource != null)
            {
                hwndSource.AddHook(CompatibilityMaximizedNoneWindowProc);
            }
        }

        private static int minWidth, minHeight;

        private static IntPtr CompatibilityMaximizedNoneWindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam,
         ref bool handled)
        {
            // 0x0024 is WM_GETMINMAXINFO, which Windows sends to ask for a window's maximized size
            // and position.
            if (msg == 0x0024)
            {
                var MMI = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));
                var MONITOR_DEFAULTTONEAREST = 0x00000002;

                var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
                if (monitor != IntPtr.Zero)
                {
                    MONITORINFO monitorInfo = new MONITORINFO();
                    GetMonitorInfo(monitor, monitorInfo);

                    RECT rcWorkArea = monitorInfo.rcWork;
                    RECT rcMonitorArea = monitorInfo.rcMonitor;

                    // Example: a monitor spanning 0,0 to 1920,1080 with a 40-pixel taskbar at the
                    // bottom has a work area of 0,0 to 1920,1040. That gives a position of 0,0 and
                    // a size of 1920 x 1040.
                    MMI.ptMaxPosition.x = Math.Abs(rcWorkArea.left - rcMonitorArea.left);
                    MMI.ptMaxPosition.y = Math.Abs(rcWorkArea.top - rcMonitorArea.top);
                    MMI.ptMaxSize.x = Math.Abs(rcWorkArea.right - rcWorkArea.left);
                    MMI.ptMaxSize.y = Math.Abs(rcWorkArea.bottom - rcWorkArea.top);
                }

                // Writes the changed values back into the native structure that lParam points to,
                // which is where Windows reads them.
                Marshal.StructureToPtr(MMI, lParam, true);
                // Leaving handled false lets the message go on to WPF's own handling after these
                // values are set.
                handled = false;
            }

            return IntPtr.Zero;
        }

    }
}
