/*
 * Backs the view of a receiver, its repeater slots WR1 to WR3 and its WTX-M slot. An edit to any
 * of the four address properties is first vetted in ValueChanging: the filter runs, then a
 * confirmation prompt. Once accepted, a ValueChanged handler sends the address to the receiver,
 * updates the device tree through TreeHelper, clears maintenance ready flags and starts the awake
 * poll. Setup mode is switched by ToggleMaintenanceCommand, or mirrored from the receiver's event
 * text through SetErrors and MaintenanceModeCheck. While it is on, one background loop queries
 * each non-responding paired device until all report ready. After a repeater is added or removed,
 * DeviceReboot re-reads the receiver if it is selected.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Fenrevel.Core.Extensions;
using Fenrevel.SignaLink;
using Fenrevel.Wpf;
using Fenrevel.Wss.SetupTool.Features.Shared;

namespace Fenrevel.Wss.SetupTool.ViewModels
{
    internal sealed class ReceiverDevice : BaseDevice
    {
        #region Fields

        private readonly PythonCommunicator _communicator;
        private readonly TreeHelper _treeHelper;

        private bool _rebooting;
        private bool _showPairingControls;

        /// <summary>
        /// Repeater slots fill in order WR1, WR2, WR3 in AddRepeater and empty in reverse in
        /// RemoveRepeater, so the highest true flag picks the next slot in both.
        /// </summary>
        private bool _wr1Paired;
        private bool _wr2Paired;
        private bool _wr3Paired;
        private bool _wtxPaired;

        private bool _wr1CommError;
        private bool _wr2CommError;
        private bool _wr3CommError;
        
        /// <summary>
        /// Set by the polling task for as long as its loop runs; RequestMaintenanceAwakeStatus
        /// returns without starting a task while it is true.
        /// </summary>
        private bool _maintenanceAwakeTaskRunning = false;
        #endregion
        #region Properties

        public ICommand AddRepeaterCommand { get; set; }

        public ICommand RemoveRepeaterCommand { get; set; }

        public ICommand ToggleMaintenanceCommand { get; set; }

        /// <summary>
        /// Read by the awake poll, by AllDevicesAwake and by the setup-mode switches, which push
        /// the editable state to every entry.
        /// </summary>
        public ObservableCollection<GenericDevice> PairedDevices { get; set; } = new ObservableCollection<GenericDevice>();

        /// <summary>
        /// Holds the event text after SetErrors trims commas and spaces from its ends.
        /// </summary>
        public StringProperty Errors { get; set; } = new StringProperty("Events");

        public MacAddressProperty Wr1Address { get; set; } = new MacAddressProperty("WR1 Address");

        public MacAddressProperty Wr2Address { get; set; } = new MacAddressProperty("WR2 Address");

        public MacAddressProperty Wr3Address { get; set; } = new MacAddressProperty("WR3 Address");

        public MacAddressProperty WtxAddress { get; set; } = new MacAddressProperty("WTX-M Address");

        public StringProperty Wr1Battery { get; set; } = new StringProperty("WR1 Battery");

        public StringProperty Wr2Battery { get; set; } = new StringProperty("WR2 Battery");

        public StringProperty Wr3Battery { get; set; } = new StringProperty("WR3 Battery");

        /// <summary>
        /// The four battery texts are set to "External or Not Available" when AddRepeater fills the
        /// matching repeater slot.
        /// </summary>
        public StringProperty WtxBattery { get; set; } = new StringProperty("WTX-M Battery");

        #endregion
        #region Constructors

        public ReceiverDevice(PythonCommunicator communicator, IWindowService windowService, TreeHelper treeHelper) : base(communicator, windowService)
        {
            _communicator = communicator;
            _treeHelper = treeHelper;
            
            AddRepeaterCommand = new DelegateCommand(AddRepeater);
            RemoveRepeaterCommand = new DelegateCommand(RemoveRepeater);
            ToggleMaintenanceCommand = new DelegateCommand(ToggleMaintenanceMode);

            // Cancel is true when the filter fails or the user answers No. Because of the
            // short-circuit, a rejected address shows only the filter's error and never the
            // confirmation prompt.
            IsPaired = false;
            Wr1Address.ValueChanging += (_, e) => e.Cancel = !MacAddressFilter(e.NewValue.ToString()) || !ConfirmAddressChange("WR1");
            Wr1Address.ValueChanged += Wr1AddressChanged;

            Wr2Address.ValueChanging += (_, e) => e.Cancel = !MacAddressFilter(e.NewValue.ToString()) || !ConfirmAddressChange("WR2");
            Wr2Address.ValueChanged += Wr2AddressChanged;

            Wr3Address.ValueChanging += (_, e) => e.Cancel = !MacAddressFilter(e.NewValue.ToString()) || !ConfirmAddressChange("WR3");
            Wr3Address.ValueChanged += Wr3AddressChanged;

            // WTX-M passes isWtx, so "00.00.00" is accepted here and WtxAddressChanged treats it
            // as removing the WTX-M entry from the tree.
            WtxAddress.ValueChanging += (_, e) => e.Cancel = !MacAddressFilter(e.NewValue.ToString(), true) || !ConfirmAddressChange("WTX-M");
            WtxAddress.ValueChanged += WtxAddressChanged;
        }

        #endregion
        #region Private Methods

        private bool ConfirmAddressChange(string device)
        {
            // Returns the user's Yes/No answer. A No cancels the address edit before any command
            // is sent.
            if (_windowService.PromptConfirm("Change Address", $"Are you sure you want to change the {device} Address?", MessageBoxButton.YesNo))
            {
                return true;
            }

            return false;
        }

        public bool AllDevicesAwake()
        {
            // An empty PairedDevices gives true, because All holds trivially when there are no
            // devices.
            return PairedDevices.All(d => d.IsResponding);
        }

        private void Wr1AddressChanged(object sender, PropertyValueChangedEventArgs e)
        {
            // The address goes out with an "a" prefix, e.g. 12.34.56 is sent as a12.34.56. The
            // three WR handlers differ only in command, title and tree parent (0, 1, 2).
            _communicator.ExecuteCommandWithResponse(Address.Value, "setWR1MAC", args: $"a{e.NewValue}");
            _treeHelper.AddPairedDevice(this, e.NewValue.ToString(), "WR1", 0, "WR");
            // Ready flags are cleared before the poll starts, and the poll then waits for fresh
            // "Ready" replies.
            _communicator.ExecuteCommandWithResponse(Address.Value, "clearMaintReadyFlags");
            RequestMaintenanceAwakeStatus();
        }

        private void Wr2AddressChanged(object sender, PropertyValueChangedEventArgs e)
        {
            _communicator.ExecuteCommandWithResponse(Address.Value, "setWR2MAC", args: $"a{e.NewValue}");
            _treeHelper.AddPairedDevice(this, e.NewValue.ToString(), "WR2", 1, "WR");
            _communicator.ExecuteCommandWithResponse(Address.Value, "clearMaintReadyFlags");
            RequestMaintenanceAwakeStatus();
        }

        private void Wr3AddressChanged(object sender, PropertyValueChangedEventArgs e)
        {
            _communicator.ExecuteCommandWithResponse(Address.Value, "setWR3MAC", args: $"a{e.NewValue}");
            _treeHelper.AddPairedDevice(this, e.NewValue.ToString(), "WR3", 2, "WR");
            _communicator.ExecuteCommandWithResponse(Address.Value, "clearMaintReadyFlags");
            RequestMaintenanceAwakeStatus();
        }

        private void WtxAddressChanged(object sender, PropertyValueChangedEventArgs e)
        {
            _communicator.ExecuteCommandWithResponse(Address.Value, "setWTXMMAC", args: $"a{e.NewValue}");
            // An all-zero WTX-M address removes its tree node by title, since no node carries that
            // address.
            if (e.NewValue.Equals("00.00.00"))
            {
                _treeHelper.RemovePairedDeviceByTitle(this, "WTX-M");
            }
            else
            {
                // The parent is the number after the last paired repeater, matching the WR chain
                // (WR1 0, WR2 1, WR3 2). With WR1 and WR2 paired it is 2; with none paired it is
                // 0.
                int parent = _wr3Paired ? 3 : _wr2Paired ? 2 : _wr1Paired ? 1 : 0;
                // The node is looked up by the old address and removed before the new one is
                // added, so the tree never holds two WTX-M entries.
                _treeHelper.RemovePairedDevice(this, e.OldValue.ToString());
                _treeHelper.AddPairedDevice(this, e.NewValue.ToString(), "WTX-M", parent, "WTX-M");
            }
            _communicator.ExecuteCommandWithResponse(Address.Value, "clearMaintReadyFlags");
            RequestMaintenanceAwakeStatus();
        }
        #endregion
        #region Public Methods

        public bool Rebooting
        {
            get { return _rebooting; }
            set { SetProperty(ref _rebooting, value); }
        }

        public bool ShowPairingControls
        {
            get { return _showPairingControls; }
            set { SetProperty(ref _showPairingControls, value); }
        }

        public bool Wr1Paired
        {
            get { return _wr1Paired; }
            set { SetProperty(ref _wr1Paired, value); }
        }

        public bool Wr2Paired
        {
            get { return _wr2Paired; }
            set { SetProperty(ref _wr2Paired, value); }
        }

        public bool Wr3Paired
        {
            get { return _wr3Paired; }
            set { SetProperty(ref _wr3Paired, value); }
        }

        public bool WtxPaired
        {
            get { return _wtxPaired; }
            set { SetProperty(ref _wtxPaired, value); }
        }

        public bool Wr1CommError
        {
            get { return _wr1CommError; }
            set { SetProperty(ref _wr1CommError, value); }
        }

        public bool Wr2CommError
        {
            get { return _wr2CommError; }
            set { SetProperty(ref _wr2CommError, value); }
        }

        public bool Wr3CommError
        {
            get { return _wr3CommError; }
            set { SetProperty(ref _wr3CommError, value); }
        }

        public override void OnSelected()
        {
            // Recording selection lets DeviceReboot re-read this receiver later. If
            // ReadCommandChain is not a DeviceCommandChain<ReceiverDevice>, the cast yields null
            // and nothing runs.
            _isSelected = true;
            (ReadCommandChain as DeviceCommandChain<ReceiverDevice>)?.ExecuteChainForDevice(this);
        }
        #endregion
        #region Command Implementation
        #region Pairing

        /// <summary>
        /// Returns false after showing an error for two cases: the all-zero address outside the
        /// WTX-M slot, and an address already used by WR1, WR2, WR3 or WTX-M. Any other string
        /// passes.
        /// </summary>
        private bool MacAddressFilter(string s, bool isWtx = false)
        {
            if (s.Equals("00.00.00"))
            {
                if (!isWtx)
                {
                    _windowService.PromptConfirm("Error", "Can't configure device with address 00.00.00. Please enter a valid address.",
                        MessageBoxButton.OK);
                    return false;
                }
            }
            else if (s.Equals(Wr1Address.Value) || s.Equals(Wr2Address.Value) || s.Equals(Wr3Address.Value) || s.Equals(WtxAddress.Value))
            {
                // The check includes the slot's own current value, so re-entering an address a
                // slot already holds is also refused.
                _windowService.PromptConfirm("Error", "This address is already configured. Please enter a valid address.", MessageBoxButton.OK);
                return false;
            }

            return true;
        }

        private void AddRepeater()
        {
            // The dialog applies the same filter, without the WTX-M exception. A null result means
            // the prompt was dismissed, and nothing is changed or sent.
            string addr = _windowService.PromptAddRepeater(s => MacAddressFilter(s));
            if (addr == null) return;
            string cmd;
            int parent;
            string title;

            // The slot chosen follows the highest paired repeater. With only WR1 paired, the
            // address goes to WR2 with tree parent 1.
            if (_wr2Paired)
            {
                cmd = "setWR3MAC";
                Wr3Address.SetValueInternal(addr);
                Wr3Battery.Value = "External or Not Available";
                Wr3Paired = true;
                parent = 2;
                title = "WR3";
            }
            else if (_wr1Paired)
            {
                cmd = "setWR2MAC";
                Wr2Address.SetValueInternal(addr);
                Wr2Battery.Value = "External or Not Available";
                Wr2Paired = true;
                parent = 1;
                title = "WR2";
            }
            else
            {
                cmd = "setWR1MAC";
                Wr1Address.SetValueInternal(addr);
                Wr1Battery.Value = "External or Not Available";
                Wr1Paired = true;
                parent = 0;
                title = "WR1";
            }

            // The tree and local state are updated before the command is sent, and DeviceReboot
            // then re-reads the receiver to pick up its new state.
            _treeHelper.AddPairedDevice(this, addr, title, parent, "WR");
            _communicator.ExecuteCommandWithResponse(Address.Value, cmd, args: "a" + addr);
            DeviceReboot();
        }

        private void RemoveRepeater()
        {
            string cmd;
            string title;
            // The highest paired slot is removed first. When no flag is set, the choice falls back
            // to WR1.
            if (_wr3Paired)
            {
                cmd = "clearWR3MAC";
                title = "WR3";
            }
            else if (_wr2Paired)
            {
                cmd = "clearWR2MAC";
                title = "WR2";
            }
            else
            {
                cmd = "clearWR1MAC";
                title = "WR1";
            }

            if (_windowService.PromptConfirm("Remove Repeater?", $"Are you sure you want to remove {title}?", MessageBoxButton.YesNo))
            {
                // No command is sent and no local state changes unless the user confirms.
                _communicator.ExecuteCommandWithResponse(Address.Value, cmd);
                switch (title)
                {
                    case "WR1":
                        Wr1Paired = false;
                        // The local address is reset to "00.00.00" so the filter and views see the
                        // slot as empty.
                        Wr1Address.SetValueInternal("00.00.00");
                        _treeHelper.RemovePairedDeviceByTitle(this, "WR1");
                        break;
                    case "WR2":
                        Wr2Paired = false;
                        Wr2Address.SetValueInternal("00.00.00");
                        _treeHelper.RemovePairedDeviceByTitle(this, "WR2");
                        break;
                    case "WR3":
                        Wr3Paired = false;
                        Wr3Address.SetValueInternal("00.00.00");
                        _treeHelper.RemovePairedDeviceByTitle(this, "WR3");
                        break;
                    default:
                        break;
                }
                DeviceReboot();
            }
        }

        #endregion
        #region Maintenance

        private void ToggleMaintenanceMode()
        {
            // _maintenanceMode mirrors the receiver's state, and either branch acts only after a
            // Yes.
            if (!_maintenanceMode)
            {
                if (_windowService.PromptConfirm("Setup Mode",
                    "Setup mode will force all of the devices on the system to stay awake and will allow you to edit all properties. You can perform firmware updates and a system signal quality test while in Setup mode. Note that it may take several minutes for all devices to become available and while in this mode, devices will be draining their batteries faster than usual. Enter Setup mode?",
                    MessageBoxButton.YesNo))
                {
                    // MaintenanceMode must be true before the poll starts, because the poll's loop
                    // condition needs it and would otherwise exit at once.
                    MaintenanceMode = true;
                    _communicator.ExecuteCommandWithResponse(Address.Value, "enableMaintenanceMode", retry: 2);
                    ConfigureEditableProperties(MaintenanceMode);
                    foreach (var d in PairedDevices)
                    {
                        // Each device is marked not responding so the poll queries every paired
                        // device afresh.
                        d.IsResponding = false;
                        d.ConfigureEditableProperties(MaintenanceMode);
                    }
                    RequestMaintenanceAwakeStatus();
                }
            }
            else
            {
                if (_windowService.PromptConfirm("Setup Mode", "Are you sure you want to exit Setup mode?", MessageBoxButton.YesNo))
                {
                    MaintenanceMode = false;
                    // Leaving setup mode does not reset IsResponding. The running poll exits on
                    // its next check because MaintenanceMode is false.
                    _communicator.ExecuteCommandWithResponse(Address.Value, "disableMaintenanceMode", retry: 2);
                    ConfigureEditableProperties(MaintenanceMode);
                    foreach (var d in PairedDevices)
                    {
                        d.ConfigureEditableProperties(MaintenanceMode);
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors a mode change reported by the receiver without sending commands. It does the
        /// same local work as ToggleMaintenanceMode.
        /// </summary>
        public void MaintenanceModeCheck(bool on)
        {
            // Returns early when the state already matches, so the SetErrors call on every event
            // update does nothing until the mode actually changes.
            if ((on && _maintenanceMode) || (!on && !_maintenanceMode)) return;
            if (on)
            {
                MaintenanceMode = true;
                ConfigureEditableProperties(MaintenanceMode);
                foreach (var d in PairedDevices)
                {
                    d.IsResponding = false;
                    d.ConfigureEditableProperties(MaintenanceMode);
                }
                RequestMaintenanceAwakeStatus();
            }
            else
            {
                MaintenanceMode = false;
                ConfigureEditableProperties(MaintenanceMode);
                foreach (var d in PairedDevices)
                {
                    d.ConfigureEditableProperties(MaintenanceMode);
                }
            }
        }
        
        /// <summary>
        /// Runs on a thread-pool task. Each pass snapshots the devices still not responding and
        /// sends each one its status command, 1.5 s apart; with three silent devices, a pass takes
        /// about 4.5 s.
        /// </summary>
        private void RequestMaintenanceAwakeStatus()
        {
            if (_maintenanceAwakeTaskRunning) return;
            Task.Run(() =>
            {
                _maintenanceAwakeTaskRunning = true;
                // The loop ends when every device has answered "Ready", setup mode is off, or a
                // firmware update has started on this receiver.
                while (PairedDevices.Any(d => !d.IsResponding) && MaintenanceMode && !IsUpdatingFirmware)
                {
                    // ToArray fixes the pass's list, so replies that flip IsResponding mid-pass do
                    // not change what is being iterated.
                    var devices = PairedDevices.Where(d => !d.IsResponding).ToArray();
                    for (int i = 0; i < devices.Length; i++)
                    {
                        // The element is copied into a local so each reply callback marks the
                        // device it queried, not whichever one the index points to later.
                        var device = devices[i];
                        _communicator.ExecuteCommandWithResponse(Address.Value, devices[i].GetMaintenanceStatusCommand(),
                            msg =>
                            {
                                if (msg.Data == null) return;
                                if (msg.Data.Equals("Maintenance Mode Disabled"))
                                {
                                    // The receiver reporting that setup mode is off clears it
                                    // locally, which also ends this loop at its next check.
                                    MaintenanceModeCheck(false);
                                }
                                else if (msg.Data.Equals("Ready"))
                                {
                                    device.IsResponding = true;
                                }
                            });
                        Thread.Sleep(1500);
                    }
                }
                _maintenanceAwakeTaskRunning = false;
            });
        }
        #endregion
        #region System

        private void DeviceReboot()
        {
            // Pairing controls stay hidden while Rebooting is true and reappear after the 1.5 s
            // wait only in setup mode.
            Rebooting = true;
            ShowPairingControls = false;
            Task.Run(async () =>
            {
                await Task.Delay(1500);
                Rebooting = false;
                if (_maintenanceMode) ShowPairingControls = true;
                // The receiver is re-read only if OnSelected has set _isSelected.
                if (_isSelected)
                {
                    (ReadCommandChain as DeviceCommandChain<ReceiverDevice>)?.ExecuteChainForDevice(this);
                }
            });
        }

        public void SetErrors(string errorString)
        {
            // A null string leaves Errors, the alarm and trouble flags and the mode unchanged.
            if (errorString == null) return;

            // Only the ends are trimmed, e.g. ", Low Battery, " becomes "Low Battery"; inner
            // separators stay.
            string str = errorString.Trim(',', ' ');
            Errors.Value = str;
            
            // Both flags are recomputed on every call, so a string with no matching entry clears
            // an earlier alarm or trouble.
            if (str.ContainsAny(DeviceErrors.Alarms))
            {
                HasAlarm = true;
            }
            else
            {
                HasAlarm = false;
            }

            if (str.ContainsAny(DeviceErrors.Troubles))
            {
                HasTrouble = true;
            }
            else
            {
                HasTrouble = false;
            }

            // The presence or absence of this text drives MaintenanceModeCheck in both directions,
            // so every event update keeps the local mode in step.
            if (str.Contains("WSS System - Setup Mode"))
            {
                MaintenanceModeCheck(true);
            }
            else
            {
                MaintenanceModeCheck(false);
            }
        }
        #endregion
        #endregion
        /// <summary>
        /// In setup mode, the name, WRX-R address, channel and the four slot addresses become
        /// editable and the pairing controls appear. Otherwise all of them are locked. The
        /// setup-mode switches call this for the receiver and for each paired device.
        /// </summary>
        public override void ConfigureEditableProperties(bool maintenanceMode)
        {
            if (maintenanceMode)
            {
                DeviceName.IsReadOnly = false;
                WrxrAddress.IsReadOnly = false;
                Channel.IsEnabled = true;
                Wr1Address.IsReadOnly = false;
                Wr2Address.IsReadOnly = false;
                Wr3Address.IsReadOnly = false;
                WtxAddress.IsReadOnly = false;
                ShowPairingControls = true;
            }
            else
            {
                DeviceName.IsReadOnly = true;
                WrxrAddress.IsReadOnly = true;
                Channel.IsEnabled = false;
                Wr1Address.IsReadOnly = true;
                Wr2Address.IsReadOnly = true;
                Wr3Address.IsReadOnly = true;
                WtxAddress.IsReadOnly = true;
                ShowPairingControls = false;
            }
        }
    }
}
