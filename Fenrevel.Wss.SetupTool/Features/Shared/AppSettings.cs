/*
 * Holds the discovery timeout that MainViewModel hands to its discovery service.
 */
namespace Fenrevel.Wss.SetupTool.Features.Shared
{
    internal class AppSettings
    {
        public int DiscoveryTimeout { get; set; }
    }
}
