/*
 * Drives the launch window: it finds a SNAP Stick serial port, starts the communicator on it,
 * makes sure a license file exists for the stick's bridge MAC, and makes sure the communicator
 * runs with that license; only then does it allow discovery to start. The constructor wires the
 * commands and runs the first check. Communicator events feed back into this class: an error
 * offers retry, a disconnect triggers a fresh port search, and a connect walks the license steps.
 * StartCommunicator and StopCommunicator must alternate, because each adds or removes the same
 * three event handlers.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using Fenrevel.Licensing;
using Fenrevel.Wpf;
using Fenrevel.Wss.SetupTool.Features.Shared;
using Fenrevel.SignaLink;

namespace Fenrevel.Wss.SetupTool.ViewModels
{
    class LaunchViewModel : BindableBase
    {
        private readonly PythonCommunicator _communicator;
        private readonly SetupToolFilesystem _filesystem;
        private readonly IWindowService _windowService;
        private readonly ILogger _logger;
        private bool _canRetry;
        private string _statusMessage;
        /// <summary>
        /// Channels offered for selection, 1 through 13; the selection defaults to 4 through
        /// _channel.
        /// </summary>
        public int[] AvaliableChannels { get; set; } = new[] {1,2,3,4,5,6,7,8,9,10,11,12,13};

        public EventHandler Close;

        /// <summary>
        /// StartDiscoveryCommand is enabled only while this is false, and only
        /// CommunicatorOnSerialConnected clears it, once the license is in use.
        /// </summary>
        public bool HasError
        {
            get => _hasError;
            set
            {
                SetProperty(ref _hasError, value);
                // Raised through the UI dispatcher so the command re-queries CanExecute on the UI
                // thread, whatever thread set the value.
                System.Windows.Application.Current.Dispatcher.Invoke(() => StartDiscoveryCommand.RaiseCanExecuteChanged());
            }
        }

        /// <summary>
        /// Starts true so the first CheckForSnapStick call runs its search; that method returns at
        /// once while this is false.
        /// </summary>
        private bool _hasError = true;

        public bool CanRetry
        {
            get => _canRetry;
            set => SetProperty(ref _canRetry, value);
        }

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        private int _channel = 4;
        public int SelectedChannel
        {
            get => _channel;
            set => SetProperty(ref _channel, value);
        }

        public DelegateCommand StartDiscoveryCommand { get; set; }
        public System.Windows.Input.ICommand CloseCommand { get; set; }
        public System.Windows.Input.ICommand RetryCommand { get; set; }
        public System.Windows.Input.ICommand ViewEulaCommand { get; set; }

        public LaunchViewModel(SetupToolFilesystem filesystem, ILogger logger, PythonCommunicator communicator, IWindowService windowService)
        {
            _communicator = communicator;
            _filesystem = filesystem;
            _windowService = windowService;
            _logger = logger;

            // Opens the main window and then raises Close for this launch window.
            StartDiscoveryCommand = new DelegateCommand(() =>
            {
                windowService.StartMainWindow();
                Close?.Invoke(this, EventArgs.Empty);
            }, () => !HasError);

            CloseCommand = new DelegateCommand(() =>
            {
                // Stops the communicator without removing the event handlers, unlike
                // StopCommunicator.
                _communicator?.Stop();
                Close?.Invoke(this, EventArgs.Empty);
            });

            RetryCommand = new DelegateCommand(() =>
            {
                // Retry is withdrawn while the new attempt runs; CommunicatorOnError or a failed
                // GetLicense offer it again.
                CanRetry = false;
                CheckForSnapStick();
            });

            ViewEulaCommand = new DelegateCommand(() =>
            {
                _windowService.ShowEulaDialog();
            });
            
            CheckForSnapStick();
        }

        public void CheckForSnapStick()
        {
            if (!HasError)
            {
                return;
            }

            // A null port means no stick was found; the window stays in error and CanRetry is left
            // as it is.
            var port = SnapStick.DiscoverPort();

            if (port != null)
            {
                // Stays true while connecting; the connect handler decides when the stick is
                // ready.
                HasError = true;
                StatusMessage = "SNAP Stick detected. Attempting to connect.";
                StartCommunicator(port);
                return;
            }

            HasError = true;
            StatusMessage = "No SNAP Stick detected";
        }

        /// <summary>
        /// The license argument is passed to Start; callers give null for a first start, or the
        /// bridge MAC, the same name GetLicense gives the saved license file.
        /// </summary>
        private void StartCommunicator(string port, string license = null)
        {
            _communicator.Port = port;
            _communicator.Error += CommunicatorOnError;
            _communicator.SerialConnected += CommunicatorOnSerialConnected;
            _communicator.SerialDisconnected += CommunicatorOnSerialDisconnected;
            _communicator.Start(license);
        }

        private void StopCommunicator()
        {
            _communicator.CleanStop();
            _communicator.Error -= CommunicatorOnError;
            _communicator.SerialConnected -= CommunicatorOnSerialConnected;
            _communicator.SerialDisconnected -= CommunicatorOnSerialDisconnected;
        }
        
        private void CommunicatorOnSerialDisconnected(object sender, EventArgs e)
        {
            HasError = true;
            StopCommunicator();
            // Handlers are removed before searching again, so the next StartCommunicator
            // subscribes them only once.
            CheckForSnapStick();
        }

        private void CommunicatorOnError(object sender, SnapErrorEventArgs e)
        {
            HasError = true;
            CanRetry = true;
            StatusMessage = "SNAP Stick detected but cannot open communications. Make sure it is not being used in another application.";
            StopCommunicator();
        }

        private void CommunicatorOnSerialConnected(object sender, EventArgs e)
        {
            // Connect is handled in three steps: with no license file, fetch one; with a file but
            // an unlicensed communicator, restart it with the license; otherwise mark the stick
            // ready.
            if (!_filesystem.HasLicenseForMac(_communicator.BridgeAddress))
            {
                _logger.LogInfo("Requesting license for " + _communicator.BridgeAddress);
                GetLicense();
                return;
            }

            if (!_communicator.UsingLicense)
            {
                _logger.LogInfo("Restarting communicator with license for " + _communicator.BridgeAddress);
                StopCommunicator();
                // The restart runs on a thread-pool task after a 500 ms pause, so this handler
                // returns before the communicator is started again.
                Task.Run(async () =>
                {
                    await Task.Delay(500);
                    StartCommunicator(_communicator.Port, _communicator.BridgeAddress);
                });

                return;
            }

            HasError = false;

            StatusMessage = "SNAP Stick connected and ready";
        }

        private void GetLicense()
        {
            // The client is disposed when the block ends, on both the success and the failure
            // path.
            using (var client = new Client(LicensedProducts.Signalink))
            {
                var result = client.ProductCodeBind(_communicator.BridgeAddress);

                if (result.IsSuccess)
                {
                    _logger.LogInfo("License successfully retrieved for " + _communicator.BridgeAddress);
                    // The license is saved as the decoded Base64 bytes, in a file under
                    // LicenseFilePath named after the bridge MAC.
                    File.WriteAllBytes(Path.Combine(_filesystem.LicenseFilePath, _communicator.BridgeAddress),
                        Convert.FromBase64String(result.Data));

                    StopCommunicator();
                    StartCommunicator(_communicator.Port, _communicator.BridgeAddress);
                    return;
                }

                _logger.LogError("Unable to retrieve license for " + _communicator.BridgeAddress + ". Error = " + result.ErrorMessage);
                _windowService.ShowDialog("Registration Failed", result.ErrorMessage);
                // On failure the communicator stops and retry is offered, while HasError stays
                // true.
                StopCommunicator();
                CanRetry = true;
                StatusMessage = "Could not retrieve license for SnapStick with MAC Address " + _communicator.BridgeAddress;
            }
        }
    }
}
