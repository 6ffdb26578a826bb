/*
 * Points a command chain at one device's address and runs it. A request made while the chain is
 * still executing is parked in _onReady instead of starting at once; Device changes only when the
 * parked work runs.
 */
using System;
using Fenrevel.SignaLink;

namespace Fenrevel.Wss.SetupTool.ViewModels
{
    internal class DeviceCommandChain<T> : CommandChain where T : BaseDevice
    {
        public T Device { get; set; }
        public DeviceCommandChain(PythonCommunicator communicator, Action<bool> onComplete) : base(communicator, onComplete)
        {
        }

        public void ExecuteChainForDevice(T device)
        {
            if (IsExecuting)
            {
                // Assigning replaces any request already parked, so only the latest device waits.
                _onReady = () =>
                {
                    Device = device;
                    SetAddress(Device.Address.Value);
                    ExecuteChain();
                };
            }
            else
            {
                Device = device;
                SetAddress(Device.Address.Value);
                ExecuteChain();
            }
        }
    }
}
