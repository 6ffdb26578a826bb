using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Fenrevel.Wss.SetupTool.Features.Shared;
using Fenrevel.SignaLink;
using Fenrevel.Core.Extensions;

namespace Fenrevel.Wss.SetupTool.ViewModels
{
    /// <summary>
    /// Keeps a receiver's PairedDevices list and the flat device list in step, where paired devices
    /// sit directly after their receiver.
    /// </summary>
    sealed class TreeHelper
    {
        private ObservableCollection<BaseDevice> _devices;
        private PythonCommunicator _communicator;
        private IWindowService _windowService;
        /// <summary>
        /// Creates a new TreeHelper over a list of BaseDevices
        /// </summary>
        /// <param name="comm">Wireless Communicator</param>
        /// <param name="windowService">Window service</param>
        /// <param name="devices">a list of BaseDevices</param>
        /// <param name="chain">Read command chain for new devices</param>
        public TreeHelper(PythonCommunicator comm, IWindowService windowService, ObservableCollection<BaseDevice> devices, CommandChain chain)
        {
            _devices = devices;
            _communicator = comm;
            _windowService = windowService;
            _chain = chain;
        }

        private CommandChain _chain;

        /// <summary>
        /// Adds a paired device to a reciver if not currently configured
        /// </summary>
        /// <param name="dev">The Receiver</param>
        /// <param name="address">The Device's MAC Address</param>
        /// <param name="title">The paired title of this device</param>
        /// <param name="index">The position after the receiver</param>
        /// <param name="model">The device model, used if the device has none</param>
        public void AddPairedDevice(ReceiverDevice dev, string address, string title, int index, string model = null)
        {
            // Same address and title means the device is already in place, so the flat list is not
            // changed.
            if (dev.PairedDevices.Any(d => d.Address.Value.Equals(address) && d.PairedTitle.Equals(title)))
            {
                // This is a re-entrance data received event...move along
                return;
            }

            // A title holds one device; a different address under the same title replaces the old
            // one.
            if (dev.PairedDevices.Any(d => d.PairedTitle.Equals(title)))
            {
                RemovePairedDeviceByTitle(dev, title);
            }

            var toAdd = GetDevice(address);

            // Taken after GetDevice, which may remove an unpaired copy from the flat list and
            // shift positions.
            int recIndex = _devices.IndexOf(dev);

            toAdd.IsPaired = true;
            toAdd.PairedTitle = title;
            toAdd.Channel.SetValueInternal(dev.Channel.Value);
            if (toAdd.Model.Value.IsNullOrEmpty())
            {
                toAdd.Model.SetValueInternal(model);
            }

            dev.PairedDevices.Insert(index, (GenericDevice)toAdd);
            toAdd.ConfigureEditableProperties(dev.MaintenanceMode);
            toAdd.IsResponding = false;

            // Flat position is receiver position plus one plus the paired index, matching the
            // order in PairedDevices.
            Application.Current.Dispatcher.Invoke(() => _devices.Insert(recIndex + index + 1, toAdd));
        }

        /// <summary>
        /// Removes a paired device from the receiver and from the master collection
        /// </summary>
        /// <param name="dev">The receiver</param>
        /// <param name="address">The MAC of the device to remove</param>
        public void RemovePairedDevice(ReceiverDevice dev, string address)
        {
            var toRemove = dev.PairedDevices.Where(d => d.Address.Value.Equals(address)).FirstOrDefault();

            if (toRemove != null)
            {
                dev.PairedDevices.Remove(toRemove);

                Application.Current.Dispatcher.Invoke(() => _devices.Remove(toRemove));
            }
        }

        /// <summary>
        /// Removes the first paired device with this title from both the receiver and the flat
        /// list; does nothing if none matches.
        /// </summary>
        public void RemovePairedDeviceByTitle(ReceiverDevice dev, string title)
        {
            var toRemove = dev.PairedDevices.Where(d => d.PairedTitle.Equals(title)).FirstOrDefault();

            if (toRemove != null)
            {
                dev.PairedDevices.Remove(toRemove);

                Application.Current.Dispatcher.Invoke(() => _devices.Remove(toRemove));
            }
        }

        /// <summary>
        /// Gets an unpaired Generic Device by its MAC Identifier, or creates a new one
        /// </summary>
        /// <param name="address">MAC Address Identifier</param>
        /// <returns>The generic Device in question</returns>
        private BaseDevice GetDevice(string address)
        {
            //Search Through the master list of devices for one with this mac
            var existing = _devices.Where(d => d.Address.Value.Equals(address) && !d.IsPaired && (d is GenericDevice)).FirstOrDefault();

            if (existing == null)
            {
                existing = new GenericDevice(_communicator, _windowService);
                existing.Address.Value = address;
                existing.IsResponding = false;
                existing.ReadCommandChain = _chain;
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() => _devices.Remove(existing));
            }

            return existing;
        }
    }
}
