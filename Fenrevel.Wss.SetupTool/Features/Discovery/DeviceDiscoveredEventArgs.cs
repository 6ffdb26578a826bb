using System;

namespace Fenrevel.Wss.SetupTool.Features.Discovery
{
    /// <summary>
    /// Carries a single discovered device.
    /// </summary>
    sealed class DeviceDiscoveredEventArgs : EventArgs
    {
        /// <summary>
        /// The <see cref="DiscoveredDevice"/> that was discovered.
        /// </summary>
        public DiscoveredDevice Device { get; set; }

        public DeviceDiscoveredEventArgs(DiscoveredDevice dev)
        {
            this.Device = dev;
        }
    }
}
