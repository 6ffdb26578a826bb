/*
 * Runs one device scan. A broadcast "readModel" request reports each device, which is recorded by
 * address and then asked for its name. For a WRX-R, callbacks chain through ReadWR1, ReadWR2,
 * ReadWR3 and ReadWtx, and each step asks for one linked MAC and stores the answer as a child
 * device. The shared address dictionary holds top-level and child devices alike until the
 * broadcast ends. At that point the children of WRX-R units are removed and the rest is raised
 * through DiscoveryEnded. StopScanning clears the active flag, so late replies and pending chain
 * steps do nothing.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using Fenrevel.Core.Extensions;
using Fenrevel.SignaLink;

namespace Fenrevel.Wss.SetupTool.Features.Discovery
{
    sealed class DiscoveryContext
    {
        private readonly PythonCommunicator _communicator;
        private readonly ILogger _logger;
        /// <summary>
        /// Keyed by address, so repeated reports of one device share one entry, as do a child and a
        /// broadcast report with the same address.
        /// </summary>
        private readonly Dictionary<string, DiscoveredDevice> _discoveredDevices = new Dictionary<string, DiscoveredDevice>();
        private readonly Object _sync = new object();
        /// <summary>
        /// Multiplied by 1000 when the scan starts, so a value of 5 is passed to the communicator
        /// as 5000.
        /// </summary>
        private readonly int _timeout;

        /// <summary>
        /// Checked at the start of each callback and chain step, so replies that arrive after
        /// StopScanning are ignored.
        /// </summary>
        private bool _isActive;
        private UInt16 _contextId;

        public UInt16 Id => _contextId;

        public EventHandler<DiscoveryCompleteEventArgs> DiscoveryEnded { get; set; }

        /// <summary>
        /// Constructor for DiscoveryContext.
        /// </summary>
        public DiscoveryContext(PythonCommunicator communicator, ILogger logger, int timeout)
        {
            _communicator = communicator;
            _logger = logger;
            _timeout = timeout;
            // The random int is cut to its low 16 bits: 0x1234ABCD becomes 0xABCD and appears as
            // Scan[ABCD] in log lines.
            _contextId = (UInt16)new Random().Next();
        }

        // METHODS //
        public void StartScanning()
        {
            _isActive = true;
            // OnDeviceDiscovered is called for each reply, and OnDiscoverEnd is passed as the
            // callback for the end of the request.
            _communicator.ExecuteCommandWithMultipleResponse("readModel", OnDeviceDiscovered, OnDiscoverEnd, _timeout * 1000);
        }

        public void StopScanning()
        {
            this._isActive = false;
            this._communicator.EndBroadcastListening();
        }

        /// <summary>
        /// Called when a device is discovered, adds the device it to the list of discovered devices.
        /// </summary>
        private void OnDeviceDiscovered(Message msg)
        {
            if (!_isActive)
                return;
            if (msg.Data != null)
            {
                // Only these three model strings are recorded, and any other reply is dropped.
                if (msg.Data.Equals("WTX-M") || msg.Data.Equals("WR") || msg.Data.Equals("WRX-R"))
                {
                    this._logger.LogInfo($"Scan[{this._contextId:X4}]: Device Found - {msg.Address}:{msg.Data}");
                    var d = this.GetDevice(msg.Address);
                    d.Model = msg.Data;
                    // The name is read with the argument "i8". Only a WRX-R goes on to read its
                    // linked devices, and only after its name reply arrives.
                    this._communicator.ExecuteCommandWithResponse(msg.Address, "loadNvParam", (m) =>
                    {
                        // Trimmed name, or null when the reply carries no data.
                        d.Name = m.Data?.Trim();
                        if (d.Model.Equals("WRX-R"))
                            this.ReadWR1(d);
                    }, null, "i8");
                }
            }
        }

        private void OnDiscoverEnd()
        {
            this._logger.LogInfo($"Scan[{this._contextId:X4}]: Ended - {this._discoveredDevices.Values.Count} Devices Found");

            // Remove any WR, WTX that is a child of a WRX-R
            foreach (var wrxr in this._discoveredDevices.Values.Where(d => d.Model.Equals("WRX-R")).ToList())
            {
                // GetDevice added the children to the dictionary during the Read steps, so
                // removing them leaves only top-level devices. A WR that the broadcast also
                // reported is the same entry, so it is removed too.
                if (wrxr.WR1 != null)
                    this._discoveredDevices.Remove(wrxr.WR1.Address);
                if (wrxr.WR2 != null)
                    this._discoveredDevices.Remove(wrxr.WR2.Address);
                if (wrxr.WR3 != null)
                    this._discoveredDevices.Remove(wrxr.WR3.Address);
                if (wrxr.WTX != null)
                    this._discoveredDevices.Remove(wrxr.WTX.Address);
            }

            foreach (var dev in this._discoveredDevices.Values)
            {
                if (dev.Model.Equals("WRX-R"))
                    this._logger.LogInfo($"Scan[{this._contextId:X4}]: Result - {dev.Name}:{dev.Address}:{dev.Model} [{(dev.WR1 != null ? dev.WR1.Address : "NULL")},{(dev.WR2 != null ? dev.WR2.Address : "NULL")},{(dev.WR3 != null ? dev.WR3.Address : "NULL")},{(dev.WTX != null ? dev.WTX.Address : "NULL")}]");
                else
                    this._logger.LogInfo($"Scan[{this._contextId:X4}]: Result - {dev.Name}:{dev.Address}:{dev.Model}");
            }

            // The event gets a copy of the values, so later changes to the dictionary do not alter
            // it.
            DiscoveryEnded?.Invoke(this, new DiscoveryCompleteEventArgs(this._discoveredDevices.Values.ToList()));
        }

        /// <summary>
        /// Returns the existing entry for the address, or creates one with only Address set. The
        /// lock makes the check and the insert one step against other GetDevice calls.
        /// </summary>
        private DiscoveredDevice GetDevice(string address)
        {
            lock(this._sync)
            {
                if (!this._discoveredDevices.ContainsKey(address))
                {
                    this._discoveredDevices[address] = new DiscoveredDevice{ Address = address};
                }
                return this._discoveredDevices[address];
            }
        }

        private void ReadWR1(DiscoveredDevice dev)
        {
            if (!this._isActive)
                return;

            this._logger.LogInfo($"Scan[{this._contextId:X4}]: Read WR1 for {dev.Address}");
            this._communicator.ExecuteCommandWithResponse(dev.Address, "readWR1MAC", (msg) =>
            {
                // An empty reply, "00.00.00" or the device's own address means the slot is empty,
                // so the chain jumps straight to the WTX read. The failure callback does the same.
                if (msg.Data.IsNullOrEmpty() || msg.Data.Equals("00.00.00") || msg.Data.Equals(dev.Address))
                {
                    this.ReadWtx(dev);
                    return;
                }

                // The child is shared with any broadcast entry at that address. It is marked as a
                // WR of this device before WR2 is read.
                dev.WR1 = this.GetDevice(msg.Data);
                dev.WR1.ParentAddress = dev.Address;
                dev.WR1.Model = "WR";
                this.ReadWR2(dev);
            }, () =>
            {
                this.ReadWtx(dev);
            });
        }

        private void ReadWR2(DiscoveredDevice dev)
        {
            if (!this._isActive)
                return;

            this._logger.LogInfo($"Scan[{this._contextId:X4}]: Read WR2 for {dev.Address}");
            this._communicator.ExecuteCommandWithResponse(dev.Address, "readWR2MAC", (msg) =>
            {
                if (msg.Data.IsNullOrEmpty() || msg.Data.Equals("00.00.00") || msg.Data.Equals(dev.Address))
                {
                    this.ReadWtx(dev);
                    return;
                }

                dev.WR2 = this.GetDevice(msg.Data);
                dev.WR2.ParentAddress = dev.Address;
                dev.WR2.Model = "WR";
                this.ReadWR3(dev);
            }, () =>
            {
                this.ReadWtx(dev);
            });
        }

        private void ReadWR3(DiscoveredDevice dev)
        {
            if (!this._isActive)
                return;

            this._logger.LogInfo($"Scan[{this._contextId:X4}]: Read WR3 for {dev.Address}");
            // WR3 is the last WR slot, so every outcome here goes on to ReadWtx.
            this._communicator.ExecuteCommandWithResponse(dev.Address, "readWR3MAC", (msg) =>
            {
                if (msg.Data.IsNullOrEmpty() || msg.Data.Equals("00.00.00") || msg.Data.Equals(dev.Address))
                {
                    this.ReadWtx(dev);
                    return;
                }

                dev.WR3 = this.GetDevice(msg.Data);
                dev.WR3.ParentAddress = dev.Address;
                dev.WR3.Model = "WR";
                this.ReadWtx(dev);
            }, () =>
            {
                this.ReadWtx(dev);
            });
        }

        private void ReadWtx(DiscoveredDevice dev)
        {
            if (!this._isActive)
                return;

            this._logger.LogInfo($"Scan[{this._contextId:X4}]: Read WTX for {dev.Address}");
            // Last step of the chain. It has no failure callback, and an empty slot simply ends
            // it.
            this._communicator.ExecuteCommandWithResponse(dev.Address, "readWTXMMAC", (msg) =>
            {
                if (msg.Data.IsNullOrEmpty() || msg.Data.Equals("00.00.00") || msg.Data.Equals(dev.Address))
                {
                    return;
                }

                dev.WTX = this.GetDevice(msg.Data);
                dev.WTX.ParentAddress = dev.Address;
                dev.WTX.Model = "WTX-M";
            }, null);
        }
    }
}
