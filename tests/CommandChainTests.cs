/*
 * Drives CommandChain against the simulated network. Queued commands run one after another, and a
 * null address takes the address set on the chain. SkipNext drops the following command, a timeout
 * callback that returns false ends the run, and StopChain ends a run early. The nested Chain only
 * exposes the protected _onReady hook, which runs when a run is over, so the tests can watch it.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Fenrevel.SignaLink;
using Xunit;

namespace Fenrevel.Wss.Tests;

public class CommandChainTests
{
    private sealed class Chain(PythonCommunicator communicator, Action<bool> onComplete) : CommandChain(communicator, onComplete)
    {
        public void WhenReady(Action action) => _onReady = action;
    }

    [Fact]
    public void CommandsRunInOrderOnTheChainsAddressAndSkipNextLeavesOneOut()
    {
        using var network = new SnapNetwork().Connect();
        var done = new TaskCompletionSource<bool>();
        var answers = new List<string>();
        Chain chain = null;
        chain = new Chain(network.Communicator, done.SetResult);
        // Skipping from inside the first answer drops readSoftwareRev, so the answers are
        // readModel and loadNvParam from the repeater, then readModel from the transmitter named
        // explicitly.
        chain.AddCommand(null, "readModel", null, v => { answers.Add(v); chain.SkipNext(); }, null, 0);
        chain.AddCommand(null, "readSoftwareRev", null, answers.Add, null, 0);
        chain.AddCommand(null, "loadNvParam", "i8", answers.Add, null, 0);
        chain.AddCommand(SnapNetwork.Transmitter, "readModel", null, answers.Add, null, 0);
        chain.SetAddress(SnapNetwork.Repeater);
        var ready = new TaskCompletionSource<bool>();
        chain.WhenReady(() => ready.SetResult(chain.IsExecuting));

        chain.ExecuteChain();

        // onReady already saw IsExecuting false, and onComplete got true for a run that finished.
        Assert.False(SnapNetwork.Wait(ready.Task));
        Assert.True(SnapNetwork.Wait(done.Task));
        Assert.Equal(new[] { "WR", "Hall Repeater", "WTX-M" }, answers);
    }

    [Fact]
    public void ATimeoutThatReturnsFalseEndsTheRunAndAMissingOneGoesOn()
    {
        using var network = new SnapNetwork().Connect();
        var done = new TaskCompletionSource<bool>();
        var answers = new List<string>();
        var chain = new CommandChain(network.Communicator, done.SetResult);
        // This command has no timeout callback, so when it gets no answer the chain moves on to
        // the next one.
        chain.AddCommand(null, "noSuchFunction", null, answers.Add, null, 0);
        chain.AddCommand(null, "readModel", null, answers.Add, () => false, 0);
        // Nothing answers on the other channel, so this false-returning timeout ends the run:
        // readSoftwareRev never runs and onComplete gets false.
        chain.AddCommand(SnapNetwork.OtherChannel, "readModel", null, answers.Add, () => false, 0);
        chain.AddCommand(null, "readSoftwareRev", null, answers.Add, null, 0);
        chain.SetAddress(SnapNetwork.Transmitter);

        chain.ExecuteChain();

        Assert.False(SnapNetwork.Wait(done.Task));
        Assert.Equal(new[] { "WTX-M" }, answers);
    }

    [Fact]
    public void StopChainEndsTheRunAndRunsOnReadyOnce()
    {
        using var network = new SnapNetwork().Connect();
        var results = new List<bool>();
        var answers = new List<string>();
        var chain = new Chain(network.Communicator, results.Add);
        chain.AddCommand(null, "readModel", null, answers.Add, null, 0);
        chain.AddCommand(null, "readSoftwareRev", null, answers.Add, null, 0);
        chain.SetAddress(SnapNetwork.Repeater);
        var ready = new TaskCompletionSource();
        // Set before the first run, so the onReady that the stop triggers starts a second run, and
        // that run is not stopped.
        chain.WhenReady(() => chain.ExecuteChain());

        chain.ExecuteChain();
        chain.StopChain();
        // Swapped in right after StopChain, so the run started by the first onReady ends on this
        // hook instead.
        chain.WhenReady(ready.SetResult);
        SnapNetwork.Wait(ready.Task);

        // The stopped run handed nothing on; the run that onReady started finished.
        Assert.Equal(new[] { false, true }, results);
        Assert.Equal(new[] { "WR", "1.8" }, answers);
    }
}
