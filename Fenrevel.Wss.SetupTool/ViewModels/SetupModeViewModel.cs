/*
 * Runs a receiver's setup mode and shows live link quality along the repeater path. The
 * constructor sends the enable command and starts a timer that exits setup mode; once setup mode
 * is enabled, a one-second timer polls the ready status, then the node count is read, the path is
 * built, and the same timer switches to reading signal strengths every ten seconds. The _exited
 * flag is shared by the response callbacks so that replies arriving after the exit command change
 * nothing.
 */
using System;
using System.Linq;
using System.Collections.ObjectModel;
using System.Timers;
using System.Windows.Input;
using Fenrevel.Wpf;
using Fenrevel.SignaLink;

namespace Fenrevel.Wss.SetupTool.ViewModels
{
    sealed class SetupModeViewModel : BindableBase, IDisposable
    {
        private readonly PythonCommunicator _communicator;
        private readonly ReceiverDevice _receiver;
        private bool _hasError;
        private bool _isWaiting;
        private Timer _timer;
        private Timer _timeoutTimer;
        private int _nodeCount;
        /// <summary>
        /// Set only by the exit command; checked by callbacks that could otherwise restart polling
        /// or build the path.
        /// </summary>
        private bool _exited;

        public bool HasError
        {
            get => _hasError;
            set => SetProperty(ref _hasError, value);
        }

        public ObservableCollection<PathNode> CommunicationPath { get; set; } = new ObservableCollection<PathNode>();

        public bool IsWaiting
        {
            get => _isWaiting;
            set => SetProperty(ref _isWaiting, value);
        }

        public ICommand ExitSetupModeCommand { get; set; }

        public event EventHandler Close;
        public SetupModeViewModel(PythonCommunicator communicator, ReceiverDevice device)
        {
            _communicator = communicator;
            _receiver = device;
            IsWaiting = true;
            // Stops both timers before disabling setup mode, so no poll is sent after the disable
            // command; a reply that comes after the exit starts nothing again.
            ExitSetupModeCommand = new DelegateCommand(() =>
            {
                _exited = true;
                _timer?.Stop();
                _timeoutTimer?.Stop();
                _timer = null;
                _timeoutTimer = null;
                _communicator.ExecuteCommandWithResponse(_receiver.Address.Value, "disableSetupMode");
                Close?.Invoke(this, EventArgs.Empty);
            });

            // The success callback creates the poll timer only at this point, so no status read is
            // sent before setup mode is on; on failure only HasError is set and no polling starts.
            _communicator.ExecuteCommandWithResponse(_receiver.Address.Value, "enableSetupMode",
                (val) =>
                {
                    if (_exited)
                    {
                        return;
                    }
                    _timer = new Timer(1000d);
                    _timer.Elapsed += TimerOnElapsed;
                    _timer.Start();
                },
                () =>
                {
                    HasError = true;
                });


            // 1,800,000 ms is 30 minutes, after which setup mode is exited automatically.
            _timeoutTimer = new Timer(1800000d);
            _timeoutTimer.Elapsed += (_, __) =>
            {
                // System.Timers.Timer raises Elapsed on a thread-pool thread, so the exit command
                // is run on the UI dispatcher.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    ExitSetupModeCommand.Execute(null);
                });
            };
            _timeoutTimer.Start();
        }

        /// <summary>
        /// Called by the timer on pool threads and directly with null arguments; it sends
        /// ready-status polls while the path is not yet built and signal reads afterwards.
        /// </summary>
        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            if (_isWaiting)
            {
                _communicator.ExecuteCommandWithResponse(_receiver.Address.Value, "readSetupReadyStatus",
                    (val) =>
                    {
                        if (!_exited && val.Data.Equals("Setup Mode Ready"))
                        {
                            // Polling stops while the node count is fetched;
                            // SetupCommunicationPaths restarts the timer.
                            _timer.Stop();
                            RequestNodeCount();
                        }
                    });

                return;
            }

            _communicator.ExecuteCommandWithResponse(_receiver.Address.Value, "readSignalStrengths",
                (val) =>
                {
                    ProcessSignals(val.Data);
                });
        }

        private void RequestNodeCount()
        {
            _communicator.ExecuteCommandWithResponse(_receiver.Address.Value, "readsystemNodenumber",
                (val) =>
                {
                    if (int.TryParse(val.Data, out var nodeCount))
                    {
                        // The path is built through the dispatcher so the collection changes on
                        // the UI thread.
                        System.Windows.Application.Current.Dispatcher?.Invoke(() =>
                        {
                            SetupCommunicationPaths(nodeCount);
                        });
                    }
                    else
                    {
                        HasError = true;
                    }
                },
                () =>
                {
                    // If the count request fails, one ready-status poll is sent directly while
                    // IsWaiting is still true; a "Setup Mode Ready" reply requests the count
                    // again, otherwise polling stays stopped.
                    TimerOnElapsed(null, null);
                });
        }

        /// <summary>
        /// The guard keeps a repeated node-count response from adding the path twice, and one that
        /// comes after the exit from restarting the poll. Node count includes both ends, so count 3
        /// gives one repeater plus the transmitter. Counts outside 2 to 5 leave the path empty.
        /// </summary>
        private void SetupCommunicationPaths(int nodeCount)
        {
            if (CommunicationPath.Count > 0 || _exited)
            {
                return;
            }
            _nodeCount = nodeCount;

            switch (_nodeCount)
            {
                case 2:
                    CommunicationPath.Add(new PathNode { Name = "WTX-M"});
                    break;
                case 3:
                    CommunicationPath.Add(new PathNode { Name = "WR1"});
                    CommunicationPath.Add(new PathNode { Name = "WTX-M"});
                    break;
                case 4:
                    CommunicationPath.Add(new PathNode { Name = "WR1"});
                    CommunicationPath.Add(new PathNode { Name = "WR2"});
                    CommunicationPath.Add(new PathNode { Name = "WTX-M"});
                    break;
                case 5:
                    CommunicationPath.Add(new PathNode { Name = "WR1"});
                    CommunicationPath.Add(new PathNode { Name = "WR2"});
                    CommunicationPath.Add(new PathNode { Name = "WR3"});
                    CommunicationPath.Add(new PathNode { Name = "WTX-M"});
                    break;
            }

            IsWaiting = false;
            // IsWaiting is already false, so the same timer now reads signals every 10 s instead
            // of polling every 1 s, and the direct call shows the first values without a 10 s
            // wait.
            _timer.Interval = 10000d;
            _timer.Start();
            TimerOnElapsed(null, null);
        }

        private void ProcessSignals(string data)
        {
            // Empty fields are dropped before indexing, so positions count non-empty fields only,
            // and the value 255 becomes null. Every case reads index 7, so at least eight
            // non-empty fields are needed.
            var split = data.Split(',').Where(s => s.Length > 0)
                .Select(s => s.Equals("255") ? null : s).ToArray();
            // Repeater k (WR1 is k=0) reads inbound split[k] and outbound split[7-k]; WTX-M always
            // reads split[3] and split[9-nodeCount]. For count 3 and "10,20,30,40,50,60,70,80",
            // WR1 gets 10 and 80, WTX-M gets 40 and 70. Counts outside 2 to 5 update nothing.
            switch (_nodeCount)
            {
                case 2:
                    CommunicationPath[0].LinkQuality = split[3];
                    CommunicationPath[0].OutLinkQuality = split[7];
                    break;
                case 3:
                    CommunicationPath[0].LinkQuality = split[0];
                    CommunicationPath[0].OutLinkQuality = split[7];

                    CommunicationPath[1].LinkQuality = split[3];
                    CommunicationPath[1].OutLinkQuality = split[6];
                    break;
                case 4:
                    CommunicationPath[0].LinkQuality = split[0];
                    CommunicationPath[0].OutLinkQuality = split[7];

                    CommunicationPath[1].LinkQuality = split[1];
                    CommunicationPath[1].OutLinkQuality = split[6];

                    CommunicationPath[2].LinkQuality = split[3];
                    CommunicationPath[2].OutLinkQuality = split[5];
                    break;
                case 5:
                    CommunicationPath[0].LinkQuality = split[0];
                    CommunicationPath[0].OutLinkQuality = split[7];

                    CommunicationPath[1].LinkQuality = split[1];
                    CommunicationPath[1].OutLinkQuality = split[6];

                    CommunicationPath[2].LinkQuality = split[2];
                    CommunicationPath[2].OutLinkQuality = split[5];

                    CommunicationPath[3].LinkQuality = split[3];
                    CommunicationPath[3].OutLinkQuality = split[4];
                    break;
            }
        }

        /// <summary>
        /// Disposes whichever timers remain; after the exit command both fields are null and
        /// nothing is disposed here.
        /// </summary>
        public void Dispose()
        {
            _timer?.Dispose();
            _timeoutTimer?.Dispose();
        }
    }
}
