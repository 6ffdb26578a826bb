/*
 * Drives the main window: it runs device discovery through the communicator, fills Devices with
 * discovered receivers and their paired devices, and gives each device one of two command chains
 * that read its details. Changing the channel stops the scan, tells the bridge the new channel and
 * restarts scanning only when the bridge replies. A timer polls receiver errors every ten seconds.
 * Devices that change channel or are factory defaulted are removed or marked as not responding. A
 * serial disconnect prompts the user, opens the launch window and raises Close. Discovery results
 * and list changes are applied on the UI dispatcher.
 */
using Fenrevel.Core.Extensions;
using Fenrevel.SignaLink;
using Fenrevel.Wpf;
using Fenrevel.Wss.SetupTool.Features;
using Fenrevel.Wss.SetupTool.Features.Discovery;
using Fenrevel.Wss.SetupTool.Features.Shared;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Input;

namespace Fenrevel.Wss.SetupTool.ViewModels
{
    internal sealed class MainViewModel : BindableBase, IDisposable
    {
        public bool SerialConnected { get => _serialConnected; set => SetProperty(ref _serialConnected, value); }
        public bool ReadDeviceComplete { get => _readDeviceComplete; set => SetProperty(ref _readDeviceComplete, value); }
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public bool IsScanning { get => _isScanning; set => SetProperty(ref _isScanning, value); }
        public string Version { get; set; }

        public BaseDevice SelectedDevice
        {
            get => _selectedDevice;
            set
            {
                // OnUnselected runs on the outgoing device before the field changes and OnSelected
                // on the new one after it; assigning the same device again runs both hooks on it.
                _selectedDevice?.OnUnselected();
                SetProperty(ref _selectedDevice, value);
                _selectedDevice?.OnSelected();
            }
        }

        public event EventHandler Close;
        public ICommand ExitCommand { get; }
        public ICommand SelectDeviceCommand { get; set; }
        public ICommand RefreshDevicesCommand { get; set; }
        public ICommand ShowAnalyzerCommand { get; set; }
        public ICommand UpgradeCommand { get; set; }
        public ICommand SetupModeCommand { get; set; }
        public ICommand AddRepeater { get; set; }
        public ICommand RemoveRepeater { get; set; }

        /// <summary>
        /// A flat list: each receiver is followed by the paired devices AddDevice creates for it,
        /// and those are also held in the receiver's PairedDevices.
        /// </summary>
        public ObservableCollection<BaseDevice> Devices { get; set; } = new ObservableCollection<BaseDevice>();
        /// <summary>
        /// Each option is labelled with the integer value of its enum member.
        /// </summary>
        public EnumProperty<WirelessChannel> CurrentChannel { get; set; } = new EnumProperty<WirelessChannel>("Channel", e => ((int)e).ToString());

        public string ErrorMessage
        {
            get => _errorMessage;
            set => SetProperty(ref _errorMessage, value);
        }

        public MainViewModel(PythonCommunicator communicator, SetupToolFilesystem filesystem, IWindowService windowService, ILogger logger, AppSettings settings)
        {
            _communicator = communicator;
            _windowService = windowService;
            Version = $"v{typeof(MainViewModel).Assembly.GetName().Version}";

            CurrentChannel.ValueChanged += (sender, args) =>
            {
                // This handler uses _discovery, which is assigned only further down, so the
                // channel must not change before then.
                _discovery.StopScan();
                _communicator.ExecuteCommandWithResponse(_communicator.BridgeAddress, "setChannel", (val) =>
                {
                    IsScanning = true;
                    // The scan restarts only inside the bridge's reply callback; without a reply
                    // no new scan starts.
                    _discovery.StartScan();
                }, null, $"i{(int)args.NewValue} i7212");
                // Maintenance mode is turned off on every receiver before the list is cleared,
                // right after the command is sent rather than after its reply.
                Devices.OfType<ReceiverDevice>().ForEach(d => d.MaintenanceMode = false);
                Devices.Clear();
                SelectedDevice = null;
            };
            CurrentChannel.SetValueInternal(WirelessChannel.Ch4);
            // The bridge is told channel 4 here with no reply handler; the first scan is started
            // separately once _discovery exists.
            _communicator.ExecuteCommandWithResponse(_communicator.BridgeAddress, "setChannel", null, null, "i4 i7212");
            ExitCommand = new DelegateCommand(() => Close?.Invoke(this, EventArgs.Empty));

            SelectDeviceCommand = new DelegateCommand<BaseDevice>(device => SelectedDevice = device);
            ShowAnalyzerCommand = new DelegateCommand(_windowService.ShowAnalyzer);
            RefreshDevicesCommand = new DelegateCommand(() =>
            {
                // A refresh request is ignored while a scan is already running.
                if (!_discovery.IsScanning)
                {
                    IsScanning = true;
                    SelectedDevice = null;
                    Devices.OfType<ReceiverDevice>().ForEach(d => d.MaintenanceMode = false);
                    Devices.Clear();
                    _discovery.StartScan();
                }
            });

            UpgradeCommand = new DelegateCommand<BaseDevice>(device =>
            {
                _windowService.ShowFirmwareUpgrade(device);
                device.OnSelected();
            });
            SetupModeCommand = new DelegateCommand<BaseDevice>(device =>
            {
                // The argument is used as a ReceiverDevice, so this command is meant for
                // receivers.
                if ((device as ReceiverDevice).AllDevicesAwake())
                {
                    _windowService.ShowSetupModeDialog(device as ReceiverDevice);
                }
                else
                {
                    _windowService.PromptConfirm("System Signal Quality Test", "All devices need to be awake to start a System Signal Quality Test.", MessageBoxButton.OK);
                }
            });

            // The chains must exist before TreeHelper is built, because it is handed _baseChain.
            SetupCommandChains();

            _treeHelper = new TreeHelper(_communicator, _windowService, Devices, _baseChain);

            _discovery = new DiscoveryService(_communicator, logger, settings.DiscoveryTimeout);
            _discovery.DiscoveryEnded += (sender, args) =>
            {
                IsScanning = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Receivers (WRX-R) come first, then WR, then all other models; OrderBy is
                    // stable, so discovery order is kept within each group.
                    foreach (var result in args.Devices.OrderBy(o =>
                    {
                        switch (o.Model)
                        {
                            case "WRX-R":
                                return 1;
                            case "WR":
                                return 2;
                            default:
                                return 3;
                        }
                    }))
                    {
                        AddDevice(result);
                    }
                });
            };
            _discovery.StartScan();

            IsScanning = true;

            // Polls error status every 10 000 ms on a timer thread. Only replies with data whose
            // address matches a receiver in the list are applied; all others are dropped. The list
            // is searched on the UI thread, which is the one that changes it.
            _statusTimer = new Timer(10_000);
            _statusTimer.Elapsed += (_, __) =>
            {
                _communicator.RequestErrors(msg =>
                {
                    if (msg.Data != null)
                    {
                        // Only process the info received from an actual WRX device.
                        if (Application.Current.Dispatcher.Invoke(() => Devices.Where(d => d.Address.Value.Equals(msg.Address)).FirstOrDefault()) is ReceiverDevice device)
                        {
                            device.SetErrors(msg.Data);
                        }
                    }
                });
            };
            _statusTimer.Start();

            // The handler is attached last, once everything it touches has been built.
            _communicator.SerialDisconnected += SerialDisconnected;
        }

        /// <summary>
        /// Builds a device from a discovery result and adds it to Devices. WRX-R results become
        /// receivers using _receiverChain; all other models become generic devices using
        /// _baseChain. A result with a parent address is marked paired under the given slot title,
        /// and a missing name marks it as not responding. For receivers, each filled slot (WR1,
        /// WR2, WR3, WTX) is built recursively, so every child lands in Devices right after its
        /// parent and is also added to PairedDevices.
        /// </summary>
        private BaseDevice AddDevice(DiscoveredDevice discoveredDevice, string title = null)
        {
            BaseDevice device;
            if (discoveredDevice.Model.Equals("WRX-R"))
            {
                device = new ReceiverDevice(_communicator, _windowService, _treeHelper);
                device.ReadCommandChain = _receiverChain;
            }
            else
            {
                device = new GenericDevice(_communicator, _windowService);
                device.ReadCommandChain = _baseChain;
                if (discoveredDevice.ParentAddress != null)
                {
                    device.IsPaired = true;
                    device.PairedTitle = title;
                    if (discoveredDevice.Name == null)
                    {
                        device.IsResponding = false;
                    }
                }
            }

            device.Address.Value = discoveredDevice.Address;
            device.Model.Value = discoveredDevice.Model;
            device.DeviceName.SetValueInternal(discoveredDevice.Name);
            // The device takes the channel currently selected, not one reported by discovery.
            device.Channel.SetValueInternal(CurrentChannel.SelectedOption.Value);
            // Both events lead to RemoveDevice, which detaches these handlers again.
            device.ChannelChanged += RemoveDevice;
            device.FactoryDefaulted += RemoveDevice;

            device.UpdateCommunicationTime();
            device.ConfigureEditableProperties(false);
            Devices.Add(device);

            if (discoveredDevice.Model.Equals("WRX-R"))
            {
                if (discoveredDevice.WR1 != null)
                {
                    (device as ReceiverDevice).PairedDevices.Add((GenericDevice)AddDevice(discoveredDevice.WR1, "WR1"));
                }
                if (discoveredDevice.WR2 != null)
                {
                    (device as ReceiverDevice).PairedDevices.Add((GenericDevice)AddDevice(discoveredDevice.WR2, "WR2"));
                }
                if (discoveredDevice.WR3 != null)
                {
                    (device as ReceiverDevice).PairedDevices.Add((GenericDevice)AddDevice(discoveredDevice.WR3, "WR3"));
                }
                if (discoveredDevice.WTX != null)
                {
                    (device as ReceiverDevice).PairedDevices.Add((GenericDevice)AddDevice(discoveredDevice.WTX, "WTX-M"));
                }
            }
            // The first unpaired device added becomes selected; since receivers are sorted first,
            // a receiver wins whenever discovery found one.
            if (SelectedDevice == null && !device.IsPaired)
            {
                SelectedDevice = device;
            }
            return device;
        }

        /// <summary>
        /// May be raised off the UI thread, so the prompt and restart are dispatched; ExitCommand
        /// then raises Close after the launch window has started.
        /// </summary>
        private void SerialDisconnected(object sender, EventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                _windowService.PromptConfirm("SNAPStick Connection", "The connection to the SNAPStick has been closed and the Setup Tool will restart.", MessageBoxButton.OK);
                _windowService.StartLaunchWindow();
                ExitCommand?.Execute(null);
            });
        }

        private void RemoveDevice(object sender, EventArgs args)
        {
            // The sender must be a BaseDevice; its handlers are detached first so a repeated event
            // does not run this twice.
            var dev = sender as BaseDevice;
            dev.ChannelChanged -= RemoveDevice;
            dev.FactoryDefaulted -= RemoveDevice;

            // Removing a receiver always forces Maintenance mode off and starts a new scan, which
            // re-enables Maintenance mode on the receiver when it enumerates.
            if (dev is ReceiverDevice rx)
            {
                rx.MaintenanceMode = false;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    RefreshDevicesCommand.Execute(null);
                }
                );
            }
            else
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Paired devices stay in the list, marked as not responding; unpaired ones are
                    // removed. Selection then moves to the first remaining device, or null when
                    // the list is empty.
                    if (dev.IsPaired)
                    {
                        dev.IsResponding = false;
                    }
                    else
                    {
                        Devices.Remove(dev);
                    }
                    if (SelectedDevice == dev)
                    {
                        SelectedDevice = Devices.FirstOrDefault();
                    }
                });
            }
        }

        public void StopCommunicator()
        {
            // Every receiver still in maintenance mode gets disableMaintenanceMode before the
            // communicator stops.
            bool shouldDelay = false;
            // Go through all devices and stop maintenance mode on receivers, if it was left in maintenance mode.
            foreach (var d in Devices)
            {
                if (d is ReceiverDevice receiver && receiver.MaintenanceMode)
                {
                    _communicator.ExecuteCommandWithResponse(d.Address.Value, "disableMaintenanceMode", null, null);
                    shouldDelay = true;
                }
            }
            // If there is any command sent to allow them to execute.
            if (shouldDelay)
            {
                // Stop runs on a pool thread 500 ms later, so this method returns before the
                // communicator has stopped.
                Task.Run(async () =>
                {
                    await Task.Delay(500);
                    _communicator.Stop();
                });
            }
            else
            {
                _communicator?.Stop();
            }
        }

        /// <summary>
        /// Builds both read chains. Each chain's completion callback clears IsLoading whether or
        /// not the run finished; only a finished run sets ReadDeviceComplete and stamps the
        /// communication time on the chain's current device. A failed loadNvParam records an error
        /// message and marks the device as not responding.
        /// </summary>
        private void SetupCommandChains()
        {
            _receiverChain = new DeviceCommandChain<ReceiverDevice>(_communicator, (finished) =>
            {
                IsLoading = false;
                if (finished)
                {
                    ReadDeviceComplete = true;
                    _receiverChain.Device.UpdateCommunicationTime();
                }
            });

            _receiverChain.AddCommand(null, "loadNvParam", "i8", (val) =>
            {
                // Receiver names are trimmed; the base chain stores names as received.
                _receiverChain.Device.DeviceName.SetValueInternal(val?.Trim());
                _receiverChain.Device.IsResponding = true;
            }, () =>
            {
                ErrorMessage = "No response received from device. Make sure Address is correct";
                _receiverChain.Device.IsResponding = false;
                return false;
            }, 2);

            _receiverChain.AddCommand(null, "getPercentLq", null, (val) =>
            {
                // Stored as text with a percent sign, e.g. a reply of 87 shows as "87%".
                _receiverChain.Device.LinkQuality.Value = val + "%";
            }, null, 2);

            _receiverChain.AddCommand(null, "readSoftwareRev", null, (val) =>
            {
                _receiverChain.Device.SoftwareRev.Value = val;
            }, null, 2);

            _receiverChain.AddCommand(null, "readErrors", null, (val) =>
            {
                _receiverChain.Device.SetErrors(val);
            }, null, 2);

            _receiverChain.AddCommand(null, "readUnlockCode", null, (val) =>
            {
                _receiverChain.Device.UnlockCode.Value = val;
            }, null, 2);

            // Each MAC read must be directly followed by that slot's battery read. For an unpaired
            // slot ("00.00.00", or no data), SkipNext skips exactly that battery read, so
            // reordering the commands would skip the wrong one.
            _receiverChain.AddCommand(null, "readWR1MAC", null, (val) =>
            {
                _receiverChain.Device.Wr1Address.SetValueInternal(val);
                if (val == null || val.Equals("00.00.00"))
                {
                    _receiverChain.Device.Wr1Paired = false;
                    _receiverChain.SkipNext();
                    _treeHelper.RemovePairedDeviceByTitle(_receiverChain.Device, "WR1");
                }
                else
                {
                    _receiverChain.Device.Wr1Paired = true;
                    // Slots WR1, WR2 and WR3 pass indices 0, 1 and 2 to the tree helper.
                    _treeHelper.AddPairedDevice(_receiverChain.Device, val, "WR1", 0, "WR");
                }
            }, null, 2);

            _receiverChain.AddCommand(null, "readWR1battpercentage", null, (val) =>
            {
                // A "Not Paired" reply only clears the paired flag and leaves the previous battery
                // text in place.
                if (val?.Contains("Not Paired") == true)
                {
                    _receiverChain.Device.Wr1Paired = false;
                }
                else if (val?.Equals("External Power") == true)
                {
                    _receiverChain.Device.Wr1Battery.Value = "External Power";
                }
                else
                {
                    // A null or "999" reply shows "External or Not Available"; any other value
                    // gets a percent sign, e.g. "72" becomes "72%".
                    _receiverChain.Device.Wr1Battery.Value = (val == null || val.Equals("999")) ? "External or Not Available" : val + "%";
                }
            }, null, 2);

            _receiverChain.AddCommand(null, "readWR2MAC", null, (val) =>
            {
                _receiverChain.Device.Wr2Address.SetValueInternal(val);
                if (val == null || val.Equals("00.00.00"))
                {
                    _receiverChain.Device.Wr2Paired = false;
                    _receiverChain.SkipNext();
                    _treeHelper.RemovePairedDeviceByTitle(_receiverChain.Device, "WR2");
                }
                else
                {
                    _receiverChain.Device.Wr2Paired = true;
                    _treeHelper.AddPairedDevice(_receiverChain.Device, val, "WR2", 1, "WR");
                }
            }, null, 2);

            _receiverChain.AddCommand(null, "readWR2battpercentage", null, (val) =>
            {
                if (val?.Contains("Not Paired") == true)
                {
                    _receiverChain.Device.Wr2Paired = false;
                }
                else if (val?.Equals("External Power") == true)
                {
                    _receiverChain.Device.Wr2Battery.Value = "External Power";
                }
                else
                {
                    _receiverChain.Device.Wr2Battery.Value = (val == null || val.Equals("999")) ? "External or Not Available" : val + "%";
                }
            }, null, 2);

            _receiverChain.AddCommand(null, "readWR3MAC", null, (val) =>
            {
                _receiverChain.Device.Wr3Address.SetValueInternal(val);
                if (val == null || val.Equals("00.00.00"))
                {
                    _receiverChain.Device.Wr3Paired = false;
                    _receiverChain.SkipNext();
                    _treeHelper.RemovePairedDeviceByTitle(_receiverChain.Device, "WR3");
                }
                else
                {
                    _receiverChain.Device.Wr3Paired = true;
                    _treeHelper.AddPairedDevice(_receiverChain.Device, val, "WR3", 2, "WR");
                }
            }, null, 2);

            _receiverChain.AddCommand(null, "readWR3battpercentage", null, (val) =>
            {
                if (val?.Contains("Not Paired") == true)
                {
                    _receiverChain.Device.Wr3Paired = false;
                }
                else if (val?.Equals("External Power") == true)
                {
                    _receiverChain.Device.Wr3Battery.Value = "External Power";
                }
                else
                {
                    _receiverChain.Device.Wr3Battery.Value = (val == null || val.Equals("999")) ? "External or Not Available" : val + "%";
                }
            }, null, 2);

            _receiverChain.AddCommand(null, "readWTXMMAC", null, (val) =>
            {
                _receiverChain.Device.WtxAddress.SetValueInternal(val);
                if (val == null || val.Equals("00.00.00"))
                {
                    _receiverChain.Device.WtxPaired = false;
                    // Unlike the WR slots, an empty WTX slot also resets its battery text, because
                    // the skipped battery read would otherwise leave the old value.
                    _receiverChain.Device.WtxBattery.Value = "Not Available";
                    _receiverChain.SkipNext();
                    _treeHelper.RemovePairedDeviceByTitle(_receiverChain.Device, "WTX-M");
                }
                else
                {
                    _receiverChain.Device.WtxPaired = true;
                    var wr3 = _receiverChain.Device.Wr3Paired;
                    var wr2 = _receiverChain.Device.Wr2Paired;
                    var wr1 = _receiverChain.Device.Wr1Paired;
                    // Uses the highest paired WR slot, set by the MAC reads earlier in this run,
                    // so this command must stay after them: with WR1 and WR2 paired and WR3 not,
                    // parentIndex is 2; with no WR paired it is 0.
                    var parentIndex = wr3 ? 3 : wr2 ? 2 : wr1 ? 1 : 0;
                    _treeHelper.AddPairedDevice(_receiverChain.Device, val, "WTX-M", parentIndex, "WTX-M");
                }
            }, null, 2);

            _receiverChain.AddCommand(null, "readWTXMbattpercentage", null, (val) =>
            {
                if (val?.Contains("Not Paired") == true)
                {
                    _receiverChain.Device.WtxPaired = false;
                }
                else
                {
                    // A null or "999" reply shows "Not Available"; otherwise a percent sign is
                    // added.
                    _receiverChain.Device.WtxBattery.Value = (val == null || val.Equals("999")) ? "Not Available" : val + "%";
                }
            }, null, 2);

            _receiverChain.AddCommand(null, "readMaintEnabledStatus", null, (val) =>
            {
                // Replies other than these two leave the maintenance state as it was.
                if (val?.Equals("Maintenance Mode Enabled") == true)
                {
                    _receiverChain.Device.MaintenanceModeCheck(true);
                }
                else if (val?.Equals("Maintenance Mode Disabled") == true)
                {
                    _receiverChain.Device.MaintenanceModeCheck(false);
                }
            }, null, 2);

            // Read chain for generic devices: name, software revision, unlock code and the WRX-R
            // address they report.
            _baseChain = new DeviceCommandChain<BaseDevice>(_communicator, (finished) =>
            {
                IsLoading = false;
                if (finished)
                {
                    ReadDeviceComplete = true;
                    _baseChain.Device.UpdateCommunicationTime();
                }
            });

            _baseChain.AddCommand(null, "loadNvParam", "i8", (val) =>
            {
                _baseChain.Device.DeviceName.SetValueInternal(val);
                _baseChain.Device.IsResponding = true;
            }, () =>
            {
                ErrorMessage = "No response received from device. Make sure Address is correct";
                _baseChain.Device.IsResponding = false;
                return false;
            }, 1);

            _baseChain.AddCommand(null, "readSoftwareRev", null, (val) =>
            {
                _baseChain.Device.SoftwareRev.Value = val;
            }, null, 2);

            _baseChain.AddCommand(null, "readUnlockCode", null, (val) =>
            {
                _baseChain.Device.UnlockCode.Value = val;
            }, null, 2);

            _baseChain.AddCommand(null, "readWRXRMAC", null, (val) =>
            {
                // The reported address is stored unchanged.
                _baseChain.Device.WrxrAddress.SetValueInternal(val);
            }, null, 2);
        }

        public void Dispose()
        {
            // Releasing the timer ends the polling; the communicator is stopped separately through
            // StopCommunicator.
            _statusTimer?.Dispose();
        }

        Timer _statusTimer;
        TreeHelper _treeHelper;
        string _errorMessage;
        bool _serialConnected;
        bool _readDeviceComplete;
        bool _isLoading;
        bool _isScanning;
        PythonCommunicator _communicator;
        DiscoveryService _discovery;
        DeviceCommandChain<ReceiverDevice> _receiverChain;
        DeviceCommandChain<BaseDevice> _baseChain;
        IWindowService _windowService;
        BaseDevice _selectedDevice;
    }
}
