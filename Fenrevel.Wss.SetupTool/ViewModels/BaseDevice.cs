/*
 * Models a device in the setup tool as bindable properties whose edits become commands sent
 * through the PythonCommunicator to the device at Address. For device name, channel and WRX-R
 * address, the ValueChanging handler shows a confirmation prompt that can cancel the edit, and the
 * ValueChanged handler sends the accepted value; some replies update properties or raise
 * ChannelChanged for listeners. Factory reset chains several device commands and raises
 * FactoryDefaulted. Selecting and unselecting the device starts and stops ReadCommandChain.
 * ConfigureEditableProperties, overridden by GenericDevice, decides from pairing and maintenance
 * mode which properties the user may change.
 */
using Fenrevel.SignaLink;
using Fenrevel.Wpf;
using System;
using System.Collections.ObjectModel;
using Fenrevel.Wss.SetupTool.Features.Shared;
using System.Windows;
using System.Windows.Input;

namespace Fenrevel.Wss.SetupTool.ViewModels
{
    internal class BaseDevice : BindableBase
    {
        private readonly PythonCommunicator _communicator;
        protected IWindowService _windowService;

        private DateTime _lastCommunication;
        private bool _isResponding = true;
        private bool _isPaired;
        private string _pairedTitle;
        protected bool _maintenanceMode;

        protected bool _isSelected;
        private bool _hasAlarm;
        private bool _hasTrouble;

        public BaseDevice(PythonCommunicator communicator, IWindowService windowService)
        {
            _communicator = communicator;
            _windowService = windowService;

            DeviceName.ValueChanging += OnDeviceNameChanging;
            DeviceName.ValueChanged += OnDeviceNameChange;

            Channel.ValueChanging += OnChannelChanging;
            Channel.ValueChanged += OnChannelChanged;

            WrxrAddress.ValueChanging += WrxrValueChanging;
            WrxrAddress.ValueChanged += WrxrValueChanged;

            // TriggerFactoryDefault asks for confirmation before anything is sent.
            FactoryDefaultCommand = new DelegateCommand(TriggerFactoryDefault);
        }

        private void WrxrValueChanging(object sender, PropertyValueChangedEventArgs e)
        {
            if (!_windowService.PromptConfirm("Change Address", "Are you sure you want to change the WRX-R Address?", MessageBoxButton.YesNo))
            {
                e.Cancel = true;
            }
        }

        private void WrxrValueChanged(object sender, PropertyValueChangedEventArgs e)
        {
            // The new address goes to the device at Address, not to the WRX-R itself, prefixed
            // with "a", and no reply or failure is handled.
            _communicator.ExecuteCommandWithResponse(Address.Value, "setWRXRMAC", null, null, $"a{e.NewValue}");
        }

        public event EventHandler ChannelChanged;
        public event EventHandler FactoryDefaulted;

        /// <summary>
        /// Must be assigned before OnUnselected runs, since that calls StopChain on it directly;
        /// OnSelected only runs it when it is a DeviceCommandChain&lt;BaseDevice&gt;.
        /// </summary>
        public CommandChain ReadCommandChain { get; set; }

        #region Device Properties

        public StringProperty DeviceName { get; set; } = new StringProperty("Device Name");

        public StringProperty Address { get; set; } = new StringProperty("Address", false);

        public StringProperty Model { get; set; } = new StringProperty("Model", false);

        /// <summary>
        /// Choices come from the static WirelessChannels list.
        /// </summary>
        public EnumProperty<WirelessChannel> Channel { get; set; } = new EnumProperty<WirelessChannel>("Current Communication Channel", WirelessChannels);

        public StringProperty LinkQuality { get; set; } = new StringProperty("Signal Quality: Setup Tool to Device", false);

        public StringProperty SoftwareRev { get; set; } = new StringProperty("Firmware Rev", false);

        public StringProperty UnlockCode { get; set; } = new StringProperty("Unlock Code", false);

        public MacAddressProperty WrxrAddress { get; set; } = new MacAddressProperty("WRX-R Address");

        public bool IsUpdatingFirmware { get; set; }

        #endregion

        public DateTime LastCommunication
        {
            get { return _lastCommunication; }
            set { SetProperty(ref _lastCommunication, value); }
        }

        public bool IsResponding
        {
            get { return _isResponding; }
            set { SetProperty(ref _isResponding, value); }
        }
        public bool IsPaired
        {
            get { return _isPaired; }
            set { SetProperty(ref _isPaired, value); }
        }
        public string PairedTitle
        {
            get { return _pairedTitle; }
            set { SetProperty(ref _pairedTitle, value); }
        }
        public bool MaintenanceMode
        {
            get { return _maintenanceMode; }
            set { SetProperty(ref _maintenanceMode, value); }
        }

        public bool HasAlarm
        {
            get { return _hasAlarm; }
            set { SetProperty(ref _hasAlarm, value); }
        }
        public bool HasTrouble
        {
            get { return _hasTrouble; }
            set { SetProperty(ref _hasTrouble, value); }
        }

        public ICommand FactoryDefaultCommand { get; set; }

        public void UpdateCommunicationTime()
        {
            LastCommunication = DateTime.Now;
        }

        public virtual void OnUnselected()
        {
            ReadCommandChain.StopChain();
            _isSelected = false;
        }
        public virtual void OnSelected()
        {
            (ReadCommandChain as DeviceCommandChain<BaseDevice>)?.ExecuteChainForDevice(this);
            _isSelected = true;
        }

        private void OnDeviceNameChanging(object sender, PropertyValueChangedEventArgs e)
        {
            if (!_windowService.PromptConfirm("Change Device Name", "Are you sure you want to change the device name?", MessageBoxButton.YesNo))
            {
                e.Cancel = true;
            }
        }

        private void OnDeviceNameChange(object sender, PropertyValueChangedEventArgs args)
        {
            // Saves the name with spaces replaced by underscores, e.g. "Lobby Door" is sent as "i8
            // sLobby_Door". On a reply the name is read back so the shown value matches what the
            // device stored. On failure an error dialog is shown and the previous value is
            // restored.
            _communicator.ExecuteCommandWithResponse(Address.Value, "saveNvParam",
                (m) =>
                {
                    RequestDeviceName();
                },
                () =>
                {
                    _windowService.ShowDialog("Error", "Unable to communicate with device.");
                    DeviceName.SetValueInternal(args.OldValue.ToString());
                }, $"i8 s{DeviceName.Value.Replace(' ', '_')}");
        }

        private void RequestDeviceName()
        {
            // Reads the same "i8" parameter that OnDeviceNameChange writes, and sets the property
            // from the reply's Data through SetValueInternal.
            _communicator.ExecuteCommandWithResponse(Address.Value, "loadNvParam", (v) => { DeviceName.SetValueInternal(v.Data); }, null, "i8");
        }

        /// <summary>
        /// Sends four commands in order: saveNvParam "i4 i4", saveNvParam "i8 s", ClearUserDefNV,
        /// then reboot. Each step's reply callback and failure callback both start the next step,
        /// so a failed command does not stop the rest. FactoryDefaulted is raised right after
        /// reboot is sent, without waiting for its reply.
        /// </summary>
        public void TriggerFactoryDefault()
        {
            // The steps are declared last-first because each lambda calls the one declared before
            // it, and C# needs a local assigned before a lambda can use it.
            Action rebootFunc = () =>
            {
                Reboot();
                FactoryDefaulted?.Invoke(this, EventArgs.Empty);
            };

            Action clearNVParams = () =>
            {
                _communicator.ExecuteCommandWithResponse(Address.Value, "ClearUserDefNV", (v) => { rebootFunc(); }, rebootFunc);
            };

            Action clearDeviceName = () =>
            {
                _communicator.ExecuteCommandWithResponse(Address.Value, "saveNvParam", (v) => { clearNVParams(); }, clearNVParams, "i8 s");
            };

            Action resetChannel = () =>
            {
                _communicator.ExecuteCommandWithResponse(Address.Value, "saveNvParam", (v) => { clearDeviceName(); }, clearDeviceName, "i4 i4");
            };

            if (_windowService.PromptConfirm("Factory Default", "Are you sure you want to factory reset this device? Factory reset will clear all radio pairings and reset the battery meter on WR and WTX-M models. Battery powered devices MUST have their battery replaced after a factory reset.", MessageBoxButton.YesNo))
            {
                resetChannel();
            }
        }

        private void Reboot()
        {
            // Sent without callbacks, so its result is not observed.
            _communicator.ExecuteCommandWithResponse(Address.Value, "reboot", null, null);
        }

        private void OnChannelChanging(object sender, PropertyValueChangedEventArgs e)
        {
            if (!_windowService.PromptConfirm("Change Channel", "All devices within this system must be configured with the same channel and you will need to change the SNAPStick channel to continue communicating with this device from the Setup Tool."
                + Environment.NewLine + Environment.NewLine + "Are you sure you want to change the wireless channel this device is communicating on?", MessageBoxButton.YesNo))
            {
                e.Cancel = true;
            }
        }

        private void OnChannelChanged(object sender, PropertyValueChangedEventArgs e)
        {
            // First stores the channel with saveNvParam "i4 i{channel}"; only after a reply is
            // setChannel sent. A failed save shows an error and setChannel is never sent.
            _communicator.ExecuteCommandWithResponse(Address.Value, "saveNvParam",
                (m) =>
                {
                    // The channel is read again from Channel.Value when the reply arrives, and is
                    // sent with networkId as "i{channel} i{networkId}".
                    var channel = (int)Channel.Value;
                    int networkId = 7212;

                    _communicator.ExecuteCommandWithResponse(Address.Value, "setChannel", (val) =>
                    {
                        // Whether setChannel replies or fails, ChannelChanged is raised. For a
                        // GenericDevice whose WRX-R address is set and not "00.00.00",
                        // clearMaintReadyFlags is then sent to the WRX-R address instead of
                        // Address.
                        ChannelChanged?.Invoke(this, EventArgs.Empty);
                        if (WrxrAddress.Value?.Equals("00.00.00") == false && this is GenericDevice)
                        {
                            _communicator.ExecuteCommandWithResponse(WrxrAddress.Value,"clearMaintReadyFlags");
                        }
                    },
                    () =>
                    {
                        ChannelChanged?.Invoke(this, EventArgs.Empty);
                        if (WrxrAddress.Value?.Equals("00.00.00") == false && this is GenericDevice)
                        {
                            _communicator.ExecuteCommandWithResponse(WrxrAddress.Value, "clearMaintReadyFlags");
                        }
                    }, $"i{channel} i{networkId}");
                },
                () =>
                {
                    _windowService.ShowDialog("Error", "Unable to communicate with device.");
                }, $"i4 i{(int)Channel.Value}");
        }

        /// <summary>
        /// Does nothing in the base class; GenericDevice overrides it to lock or unlock properties.
        /// </summary>
        public virtual void ConfigureEditableProperties(bool maintenanceMode)
        {

        }

        /// <summary>
        /// Options for Channel: AUTO with value "0", and channels 1 and 3 through 13, each paired
        /// with its number as a string.
        /// </summary>
        public static ObservableCollection<EnumPropertyOption> WirelessChannels = new ObservableCollection<EnumPropertyOption>()
                                                                                {
                                                                                    new EnumPropertyOption(WirelessChannel.AUTO, "0"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch1, "1"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch3, "3"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch4, "4"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch5, "5"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch6, "6"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch7, "7"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch8, "8"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch9, "9"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch10, "10"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch11, "11"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch12, "12"),
                                                                                    new EnumPropertyOption(WirelessChannel.Ch13, "13"),
                                                                                };

        /// <summary>
        /// Builds a command name from PairedTitle with hyphens removed, e.g. "AB-1" gives
        /// "readAB1MaintStatus"; PairedTitle must be set first.
        /// </summary>
        public string GetMaintenanceStatusCommand() => "read" + _pairedTitle.Replace("-", "") + "MaintStatus";
    }

    /// <summary>
    /// Device whose name, WRX-R address and channel can be edited only while unpaired or in
    /// maintenance mode.
    /// </summary>
    internal sealed class GenericDevice : BaseDevice
    {
        private bool _editable;
        public ReceiverDevice Parent { get; set; }
        public bool Editable
        {
            get { return _editable; }
            set { SetProperty(ref _editable, value); }
        }

        public GenericDevice(PythonCommunicator comm, IWindowService windowService) : base(comm, windowService)
        {

        }

        public override void ConfigureEditableProperties(bool maintenanceMode)
        {
            MaintenanceMode = maintenanceMode;
            // Unlocks name, WRX-R address and channel when the device is not paired or maintenance
            // mode is on, and locks all three otherwise; MaintenanceMode is stored first in both
            // cases. The non-short-circuit | gives the same result as || for these bools.
            if (!IsPaired | maintenanceMode)
            {
                Editable = true;
                DeviceName.IsReadOnly = false;
                WrxrAddress.IsReadOnly = false;
                Channel.IsEnabled = true;
            }
            else
            {
                Editable = false;
                DeviceName.IsReadOnly = true;
                WrxrAddress.IsReadOnly = true;
                Channel.IsEnabled = false;
            }
        }
    }
}
