/*
 * Hosts the launch window for a LaunchViewModel and watches Windows device-change messages. Once
 * the native handle exists, a hook is added to the window's message loop. When a port-type device
 * arrives, the hook waits one second on a background task, then asks the view model on the UI
 * dispatcher to check for the stick. The view model's Close event closes this window and shuts the
 * application down if no other windows remain open.
 */
using Fenrevel.Wss.SetupTool.ViewModels;
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace Fenrevel.Wss.SetupTool.Features
{
    internal sealed partial class LaunchWindow : Window
    {
        /// <summary>
        /// Null whenever the DataContext is anything other than a LaunchViewModel.
        /// </summary>
        LaunchViewModel ViewModel => DataContext as LaunchViewModel;

        public LaunchWindow(LaunchViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
            // The hook needs the native window handle, which exists only once SourceInitialized
            // fires, so it cannot be added directly in the constructor.
            SourceInitialized += (sender, args) => HookWndProc();
            vm.Close += (sender, args) =>
            {
                Close();
                // Shutting down only when no windows remain lets a window opened before this one
                // closed keep the application running.
                if (Application.Current.Windows.Count == 0)
                {
                    Application.Current.Shutdown();
                }
            };
        }
        private void HookWndProc()
        {
            HwndSource hWndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            hWndSource.AddHook(ProcessWindowsMessage);
        }
        public IntPtr ProcessWindowsMessage(IntPtr hwnd, Int32 Msg, IntPtr WParam, IntPtr LParam, ref bool handled)
        {
            if (Msg == Win32Wrapper.WM_DEVICECHANGE)
            {
                switch (WParam.ToInt32())
                {
                    case (int)Win32Wrapper.DBTDEVICE.DBT_DEVICEARRIVAL:
                        // LParam points to a DEV_BROADCAST_HDR whose second 32-bit field, at byte
                        // offset 4, is the device type; arrivals of any other type are left
                        // unhandled.
                        if (Marshal.ReadInt32(LParam, 4) == (uint)Win32Wrapper.DBTDEVTYP.DBT_DEVTYP_PORT)
                        {
                            handled = true;
                            // The check runs on a pool thread after the delay and is marshalled
                            // back to the dispatcher, because ViewModel reads DataContext, which
                            // belongs to the UI thread.
                            Task.Delay(1000).ContinueWith(t =>
                            {
                                Application.Current.Dispatcher.Invoke(() =>
                                {
                                    ViewModel.CheckForSnapStick();
                                });
                            });
                        }
                        break;
                    case (int)Win32Wrapper.DBTDEVICE.DBT_DEVICEREMOVECOMPLETE:
                        handled = true;
                        break;
                }
            }
            // Setting handled to true stops WPF passing the message on; the return value is zero
            // in every case.
            return IntPtr.Zero;
        }
        /// <remarks>
        /// Symbols we use for unpacking WM_DEVICECHANGE message.
        /// See http://msdn.microsoft.com/en-us/library/aa363480(VS.85).aspx
        /// </remarks>
        private class Win32Wrapper
        {
            public const int WM_DEVICECHANGE = 0x0219;

            public enum DBTDEVICE : uint
            {
                DBT_DEVICEARRIVAL = 0x8000,
                DBT_DEVICEREMOVECOMPLETE = 0x8004,
            }
            public enum DBTDEVTYP : uint
            {
                DBT_DEVTYP_OEM = 0x00,
                DBT_DEVTYP_DEVNODE = 0x01,
                DBT_DEVTYP_VOLUME = 0x02,
                DBT_DEVTYP_PORT = 0x03,
                DBT_DEVTYP_NET = 0x04,
                DBT_DEVTYP_DEVICEINTERFACE = 0x05,
                DBT_DEVTYP_HANDLE = 0x06,
            }
        }
    }
}
