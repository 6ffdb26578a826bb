/*
 * Carries the final list from a finished scan. DiscoveryContext fills it with the top-level
 * devices left after the children of WRX-R units are removed.
 */
using System;
using System.Collections.Generic;

namespace Fenrevel.Wss.SetupTool.Features.Discovery
{
    sealed class DiscoveryCompleteEventArgs : EventArgs
    {
        /// <summary>
        /// All the <see cref="DiscoveredDevice"/> found
        /// </summary>
        public List<DiscoveredDevice> Devices { get; set; }

        public DiscoveryCompleteEventArgs(List<DiscoveredDevice> devices)
        {
            this.Devices = devices;
        }
    }
}
