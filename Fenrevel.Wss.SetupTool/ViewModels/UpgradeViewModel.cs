/*
 * Runs a firmware update for one device across a configuration dialog and a progress dialog. A
 * browsed file must carry the model's extension, parse as a package and be no older than the
 * device's revision. Parsing yields version numbers and an extracted payload temp file. Starting
 * the update reads an unlock code, derives a PIN, unlocks the device and then streams the payload
 * through StartFirmwareUpdate. Progress and outcome flow to the dialog through ProgressString,
 * ProgressValue and IsError, and the progress dialog can be closed only after an error or
 * completion.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using Fenrevel.SignaLink;
using Fenrevel.Wpf;
using Fenrevel.Wss.SetupTool.Features.Shared;

namespace Fenrevel.Wss.SetupTool.ViewModels
{
    internal class UpgradeViewModel : BindableBase
    {
        #region Fields

        private readonly PythonCommunicator _communicator;
        private readonly WindowService _windowService;
        private readonly ILogger _logger;
        private readonly BaseDevice _device;
        /// <summary>
        /// Derived from the device's readUnlockCode reply and sent with an "i" prefix to unlock it.
        /// </summary>
        private int _unlockPIN;
        /// <summary>
        /// _path is the package the user picked; _extractedFirmwarePath is the payload temp file
        /// the upload actually reads.
        /// </summary>
        private string _path;
        private string _extractedFirmwarePath;
        private string _progressString;
        private int _progressValue;
        private bool _isError;
        /// <summary>
        /// A plain field without change notification. The close command re-checks it only when
        /// IsError's setter raises CanExecuteChanged.
        /// </summary>
        private bool _isComplete;
        #endregion
        #region Properties

        public ICommand CloseConfigCommand { get; set; }

        public DelegateCommand CloseProgressCommand { get; set; }
        public DelegateCommand StartUpdateCommand { get; set; }

        public ICommand BrowseCommand { get; set; }
        #endregion
        #region Events

        public event EventHandler CloseConfiguration;

        public event EventHandler CloseProgress;

        public string FirmwarePath
        {
            get { return _path; }
            set
            {
                SetProperty(ref _path, value);
                // Start is enabled only for a non-empty path, so the command must re-query
                // CanExecute on every change.
                StartUpdateCommand.RaiseCanExecuteChanged();
            }
        }

        public string ProgressString
        {
            get { return _progressString; }
            set { SetProperty(ref _progressString, value); }
        }

        public int ProgressValue
        {
            get { return _progressValue; }
            set { SetProperty(ref _progressValue, value); }
        }

        /// <summary>
        /// These read through to the device's current property values on each get.
        /// </summary>
        public string Model => _device.Model.Value;
        public string Address => _device.Address.Value;
        public string FirmwareRev => _device.SoftwareRev.Value;

        public bool IsError
        {
            get { return _isError; }
            set
            {
                SetProperty(ref _isError, value);
                // CanExecuteChanged is raised through the application dispatcher, which also
                // updates the progress dialog's close button after a failure or success.
                App.Current.Dispatcher?.Invoke(() => { CloseProgressCommand.RaiseCanExecuteChanged(); });
            }
        }
        #endregion
        #region Constructors

        public UpgradeViewModel(PythonCommunicator communicator, WindowService windowService, ILogger logger, BaseDevice device)
        {
            _communicator = communicator;
            _device = device;
            _windowService = windowService;
            _logger = logger;

            CloseConfigCommand = new DelegateCommand(() => CloseConfiguration?.Invoke(this, EventArgs.Empty));

            // The progress dialog can be closed only after an error or success, so it cannot be
            // dismissed mid-update.
            CloseProgressCommand = new DelegateCommand(() => CloseProgress?.Invoke(this, EventArgs.Empty),
                () => IsError || _isComplete);

            BrowseCommand = new DelegateCommand(() =>
            {
                string file = _windowService.ShowOpenFileDialog(GetFileType(device.Model.Value));
                // A null file means the dialog was cancelled.
                if (file != null) OnFileSelected(file);
            });

            // The configuration dialog closes first. StartUpdate returns before its replies
            // arrive, and the progress dialog opens while the unlock is in flight.
            StartUpdateCommand = new DelegateCommand(() =>
                {
                    CloseConfiguration?.Invoke(this, EventArgs.Empty);
                    StartUpdate();
                    windowService.ShowFirmwareUpgradeProgress(this);
                },
                () => !string.IsNullOrEmpty(_path));
        }
        #endregion
        #region Private Methods

        private int GetPIN(int code)
        {
            // For example, a code of 100 gives 8046 and a code of 5000 gives -1754.
            return 8246 - code * 2;
        }

        private FileType GetFileType(string model)
        {
            // Any model other than WR or WRX-R, unknown ones included, browses for WTX-M firmware.
            if (model.Equals("WR"))
            {
                return FileType.Wrfirm;
            }
            else if (model.Equals("WRX-R"))
            {
                return FileType.Wrxfirm;
            }
            else
            {
                return FileType.Wtxfirm;
            }
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so ".WRFIRM" is rejected. An unknown model rejects
        /// every file.
        /// </summary>
        private bool ExtensionMatches(string ext)
        {
            if (Model.Equals("WR"))
            {
                return ext.Equals(".wrfirm");
            }
            else if (Model.Equals("WRX-R"))
            {
                return ext.Equals(".wrxrfirm");
            }
            else if (Model.Equals("WTX-M"))
            {
                return ext.Equals(".wtxmfirm");
            }

            return false;
        }
        #endregion
        #region Public Methods

        public void OnFileSelected(string fileName)
        {
            if (!ExtensionMatches(Path.GetExtension(fileName)))
            {
                _windowService.ShowDialog("Cannot load Firmware file", "Please select a valid firmware file.");
                return;
            }

            // Parsing also extracts the firmware payload to a temporary file. The update later
            // reads from the file of the last accepted package; a refused one's file is deleted.
            FirmwareInfo info = ParseFirmwareFile(fileName);

            if (info == null)
            {
                _windowService.ShowDialog("Cannot load Firmware file",
                    "An error occurred loading the firmware file. Make sure it is a valid file.");
                return;
            }


            // "2.5" becomes {2, 5}, and a null revision counts as 0.0. Only the first two parts
            // are compared.
            int[] currentVersion = _device.SoftwareRev.Value?.Split('.').Select(x => int.Parse(x)).ToArray() ?? new[] { 0, 0 };
            // Same or newer is accepted. With 2.5 installed, 2.5 and 3.0 pass and 2.4 is refused.
            if (currentVersion[0] < info.MajorVersion ||
                currentVersion[0] == info.MajorVersion && currentVersion[1] <= info.MinorVersion)
            {
                FirmwarePath = fileName;
                // The old payload is deleted before the new path is stored, so at most one
                // accepted temp file exists per view model.
                if (_extractedFirmwarePath != null) File.Delete(_extractedFirmwarePath);
                _extractedFirmwarePath = info.PayloadPath;
            }
            else
            {
                File.Delete(info.PayloadPath);
                _windowService.ShowDialog("Error",
                    $"Cannot downgrade the firmware from {_device.SoftwareRev.Value} to {info.MajorVersion}.{info.MinorVersion}.");
            }
        }

        /// <summary>
        /// Package layout: the bytes "WSS", then a package version byte that must be 1, a major
        /// version byte and a little-endian Int16 minor version. All remaining bytes are the
        /// payload. Returns null if the header does not match or the file is shorter than it. The
        /// file is only read, so a read-only file or one open in another program loads too.
        /// </summary>
        private FirmwareInfo ParseFirmwareFile(string file)
        {
            FirmwareInfo info = new FirmwareInfo();
            using (BinaryReader reader = new BinaryReader(File.Open(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                // Seven bytes is the full header (3 + 1 + 1 + 2). A file of exactly seven bytes
                // yields an empty payload.
                if (reader.BaseStream.Length < 7)
                {
                    return null;
                }

                byte c1 = reader.ReadByte();
                byte c2 = reader.ReadByte();
                byte c3 = reader.ReadByte();
                info.PackageVersion = reader.ReadByte();
                // The characters compare as their byte codes. A mismatch returns before any temp
                // file is created.
                if (info.PackageVersion == 1 && c1 == 'W' && c2 == 'S' && c3 == 'S')
                {
                    info.MajorVersion = reader.ReadByte();
                    info.MinorVersion = reader.ReadInt16();

                    byte[] bytes = reader.ReadBytes((int)(reader.BaseStream.Length - reader.BaseStream.Position));
                    // The temp file is created by the call and then overwritten with the payload.
                    // Deleting it is up to OnFileSelected or the update callback.
                    string tempFile = Path.GetTempFileName();
                    File.WriteAllBytes(tempFile, bytes);
                    info.PayloadPath = tempFile;
                    return info;
                }
            }

            return null;
        }


        /// <summary>
        /// Three chained replies: readUnlockCode (retried up to 2 times), then unlockdevice with
        /// the derived PIN, then StartFirmwareUpdate. Every failure sets ProgressString and
        /// IsError, which enables the close button.
        /// </summary>
        private void StartUpdate()
        {
            _communicator.ExecuteCommandWithResponse(_device.Address.Value, "readUnlockCode",
                response =>
                {
                    if (response.Data != null)
                    {
                        try
                        {
                            // A reply that is not a whole number throws and is handled as a read
                            // failure.
                            _unlockPIN = GetPIN(int.Parse(response.Data));
                        }
                        catch (Exception)
                        {
                            _logger.LogError("Unable to read Unlock Code.");
                            ProgressString = "Could not communicate with device.";
                            IsError = true;
                            return;
                        }

                        _communicator.ExecuteCommandWithResponse(_device.Address.Value, "unlockdevice", val =>
                            {
                                if (val.Data == null)
                                {
                                    _logger.LogError("Unable to unlock device.");
                                    ProgressString = "Unable to unlock device. Please try again.";
                                    IsError = true;
                                }
                                else if (val.Data.Contains("Incorrect Password"))
                                {
                                    _logger.LogError("PIN not correct");
                                    ProgressString = "Unlock PIN not correct.";
                                    IsError = true;
                                }
                                else
                                {
                                    ProgressString = "Initializing Update";
                                    // When the device is the receiver, this flag also stops its
                                    // setup-mode awake poll.
                                    _device.IsUpdatingFirmware = true;
                                    Thread.Sleep(1500);
                                    _communicator.StartFirmwareUpdate(_device.Address.Value, _extractedFirmwarePath,
                                        (int result) =>
                                        {
                                            // The upload has ended, so its payload file goes.
                                            File.Delete(_extractedFirmwarePath);
                                            // Result 3 is handled as success; any other code is
                                            // logged as a failure.
                                            if (result == 3)
                                            {
                                                ProgressString = "Update Complete";
                                                ProgressValue = 100;
                                                // _isComplete is set before IsError because the
                                                // IsError setter is what makes the close command
                                                // re-check it.
                                                _isComplete = true;
                                                IsError = false;
                                                _device.IsUpdatingFirmware = false;
                                                _logger.LogInfo("Firmware Update Success");
                                                // The device is locked again after a 3 s pause
                                                // following success.
                                                Thread.Sleep(3000);
                                                _communicator.ExecuteCommandWithResponse(_device.Address.Value,
                                                    "forceOTAlock");
                                                if (_device is GenericDevice genericDevice)
                                                {
                                                    // The "== false" test skips a null WRX-R address,
                                                    // because ?. yields null, as well as "00.00.00".
                                                    // Only a real address gets the flag clear.
                                                    if (genericDevice.WrxrAddress.Value?.Equals("00.00.00") == false) {
                                                        _communicator.ExecuteCommandWithResponse(genericDevice.WrxrAddress.Value,
                                                            "ClearSWRevFlags");
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                _logger.LogError($"Firmware Update Failed. Error Code {result}");
                                                _device.IsUpdatingFirmware = false;
                                                ProgressString = "Error updating. Please try again.";
                                                IsError = true;
                                                // Resetting to 0 clears the bar so a failed run does
                                                // not show partial progress.
                                                ProgressValue = 0;
                                            }
                                        }, (float progress) =>
                                        {
                                            ProgressString = "Updating";
                                            // progress is a fraction from 0 to 1. For example, 0.42
                                            // shows 42.
                                            ProgressValue = (int)(100f * progress);
                                        });
                                    _logger.LogInfo("Device unlocked - Starting update");
                                }
                            }, () => { ProgressString = "Failed to communicate with device"; IsError = true; },
                            $"i{_unlockPIN}");
                    }
                    else
                    {
                        _logger.LogError("Unable to read Unlock Code.");
                        ProgressString = "Could not communicate with device.";
                        IsError = true;
                    }
                }, () =>
                {
                    // Reached when readUnlockCode gets no reply after its retries.
                    _logger.LogError("Unable to read Unlock Code.");
                    ProgressString = "Could not communicate with device.";
                    IsError = true;
                }, retry: 2);
        }
        #endregion

        /// <summary>
        /// Filled by ParseFirmwareFile. MinorVersion is a 16-bit value, so the version check
        /// compares it with the current minor number as an int.
        /// </summary>
        private class FirmwareInfo
        {
            public byte MajorVersion;
            public short MinorVersion;
            public byte PackageVersion;
            public string PayloadPath;
        }
    }
}
