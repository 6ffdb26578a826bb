/*
 * Holds what a scan learned about one device: name, model and address. Child entries get
 * ParentAddress set, and a WRX-R links the devices read from its WR1, WR2, WR3 and WTX slots.
 */
namespace Fenrevel.Wss.SetupTool.Features.Discovery
{
    sealed class DiscoveredDevice
    {

        // PROPERTIES //
        public string Name { get; set; }

        public string Model { get; set; }

        public string Address { get; set; }
        public string ParentAddress { get; set; }

        public DiscoveredDevice WR1 { get; set; }
        public DiscoveredDevice WR2 { get; set; }
        public DiscoveredDevice WR3 { get; set; }
        public DiscoveredDevice WTX { get; set; }        
        
    }
}
