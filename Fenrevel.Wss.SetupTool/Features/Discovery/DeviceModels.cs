namespace Fenrevel.Wss.SetupTool.Features.Discovery
{
    /// <summary>
    /// The well-known model strings for devices, as reported by the hardware.
    /// </summary>
    internal static class DeviceModels
    {
        /// <summary>
        /// WRX-R
        /// </summary>
        public const string WRXR = "WRX-R";

        /// <summary>
        /// WR
        /// </summary>
        public const string WR = "WR";

        /// <summary>
        /// WTX-M
        /// </summary>
        public const string WTXM = "WTX-M";
    }
}
