using System;
using Fenrevel.Core.Extensions;
using Fenrevel.SignaLink;
namespace Fenrevel.Wss.SetupTool.Features.Discovery
{
    /// <summary>
    /// Owns at most one DiscoveryContext at a time and forwards its end event.
    /// </summary>
    class DiscoveryService
    {

        // MEMBERS //
        private readonly PythonCommunicator _communicator;
        private readonly ILogger _logger;
        private readonly int _discoveryTimeout;

        private DiscoveryContext _context;

        // PROPERTIES //
        public EventHandler<DiscoveryCompleteEventArgs> DiscoveryEnded { get; set; }
        /// <summary>
        /// If a scan is running or not. Can use this to check if a device is scanning but still make use of the events
        /// that are fired when devices are discovered.
        /// </summary>
        public bool IsScanning { get; set; } = false;

        // METHODS //
        /// <summary>
        /// Constructor for DiscoveryService.
        /// </summary>
        public DiscoveryService(PythonCommunicator communicator, ILogger logger, int timeout)
        {
            this._communicator = communicator;
            this._logger = logger;
            this._discoveryTimeout = timeout;
        }

        /// <summary>
        /// Starts scanning for devices. Make sure <see cref="DiscoveryEnded"/> is subscribed to receive list of discovered
        /// devices after the scan has concluded.
        /// </summary>
        public void StartScan()
        {
            // Starting a new scan stops the previous one first and unsubscribes from it, so the
            // old context's results never reach DiscoveryEnded.
            this.IsScanning = true;
            if (this._context != null)
            {
                this._context.DiscoveryEnded -= this.DiscoveryEndedOnContext;
                this._context.StopScanning();
            }

            this._context = new DiscoveryContext(this._communicator, this._logger, this._discoveryTimeout);
            this._context.DiscoveryEnded += this.DiscoveryEndedOnContext;
            this._context.StartScanning();
            this._logger.LogInfo($"Scan[{this._context.Id:X4}]: Started");
        }

        /// <summary>
        /// Stops the device discovery. Will not trigger <see cref="DiscoveryEnded"/> if stopped
        /// with this method.
        /// </summary>
        public void StopScan()
        {
            this.IsScanning = false;

            if (this._context != null)
            {
                var id = this._context.Id;
                this._context.DiscoveryEnded -= this.DiscoveryEndedOnContext;
                this._context.StopScanning();
                this._context = null;
                this._logger.LogInfo($"Scan[{id:X4}]: Stopped");
            }
        }

        private void DiscoveryEndedOnContext(object sender, DiscoveryCompleteEventArgs args)
        {
            // Clears the flag before notifying, so handlers can start a new scan.
            this.IsScanning = false;
            this.DiscoveryEnded?.Invoke(this, args);
        }
    }
}
