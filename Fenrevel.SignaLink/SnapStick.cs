using System;
using Microsoft.Win32;

namespace Fenrevel.SignaLink
{
    public static class SnapStick
    {
        /// <summary>
        /// The COM port of the USB SNAP Stick, an FTDI serial device whose driver names it
        /// \Device\VCPn in the serial device map; null when none is plugged in.
        /// </summary>
        public static string DiscoverPort()
        {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT)
            {
                return null;
            }

            using (RegistryKey map = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM"))
            {
                foreach (string name in map?.GetValueNames() ?? Array.Empty<string>())
                {
                    if (name.StartsWith(@"\Device\VCP", StringComparison.OrdinalIgnoreCase))
                    {
                        return map.GetValue(name) as string;
                    }
                }
            }

            return null;
        }
    }
}
