using System;
using System.Collections.Generic;

namespace Fenrevel.SignaLink
{
    /// <summary>
    /// Commands sent one after another, each once the one before has been answered or given up.
    /// A run ends when every command has run (onComplete(true)), when StopChain is called or a
    /// command's onTimeout returns false (onComplete(false)); then _onReady, if set, runs once.
    /// </summary>
    public class CommandChain
    {
        private readonly PythonCommunicator _communicator;
        private readonly Action<bool> _onComplete;
        private readonly List<ChainCommand> _commands = new List<ChainCommand>();
        private readonly object _sync = new object();
        private string _address;
        private int _next;
        private int _run;
        private bool _skipNext;

        /// <summary>Runs once when the current run ends.</summary>
        protected Action _onReady;

        public CommandChain(PythonCommunicator communicator, Action<bool> onComplete)
        {
            _communicator = communicator;
            _onComplete = onComplete;
        }

        public bool IsExecuting { get; private set; }

        /// <summary>The address of every command added without one of its own.</summary>
        public void SetAddress(string address)
        {
            _address = address;
        }

        /// <summary>
        /// onResponse gets the answer's data; onTimeout, when the node never answered, says whether
        /// the run goes on (a missing one goes on).
        /// </summary>
        public void AddCommand(string address, string command, string args, Action<string> onResponse, Func<bool> onTimeout, int retry)
        {
            _commands.Add(new ChainCommand { Address = address, Command = command, Args = args, OnResponse = onResponse, OnTimeout = onTimeout, Retry = retry });
        }

        public void ExecuteChain()
        {
            int run;
            lock (_sync)
            {
                run = ++_run;
                _next = 0;
                _skipNext = false;
                IsExecuting = true;
            }

            RunNext(run);
        }

        public void StopChain()
        {
            End(_run, false);
        }

        /// <summary>The command after the one now running is left out of this run.</summary>
        public void SkipNext()
        {
            _skipNext = true;
        }

        private void RunNext(int run)
        {
            ChainCommand command;
            lock (_sync)
            {
                // End moves _run on, so a run that has ended never matches.
                if (run != _run)
                {
                    return;
                }

                if (_skipNext)
                {
                    _skipNext = false;
                    _next++;
                }

                command = _next < _commands.Count ? _commands[_next++] : null;
            }

            if (command == null)
            {
                End(run, true);
                return;
            }

            _communicator.ExecuteCommandWithResponse(command.Address ?? _address, command.Command, message =>
            {
                if (run == _run)
                {
                    command.OnResponse?.Invoke(message.Data);
                    RunNext(run);
                }
            }, () =>
            {
                if (run != _run)
                {
                    return;
                }

                if (command.OnTimeout?.Invoke() == false)
                {
                    End(run, false);
                }
                else
                {
                    RunNext(run);
                }
            }, command.Args, command.Retry);
        }

        private void End(int run, bool finished)
        {
            Action onReady;
            lock (_sync)
            {
                if (run != _run || !IsExecuting)
                {
                    return;
                }

                _run++;
                IsExecuting = false;
                onReady = _onReady;
                _onReady = null;
            }

            _onComplete?.Invoke(finished);
            onReady?.Invoke();
        }

        private sealed class ChainCommand
        {
            public string Address;
            public string Command;
            public string Args;
            public Action<string> OnResponse;
            public Func<bool> OnTimeout;
            public int Retry;
        }
    }
}
