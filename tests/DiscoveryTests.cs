/*
 * Runs DiscoveryService over the simulated network and checks the tree it builds. Receivers and
 * unpaired nodes come back as top-level devices. The repeater and transmitter paired with a
 * receiver hang under it in WR1 and WTX rather than being listed on their own.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fenrevel.Wss.SetupTool.Features.Discovery;
using Xunit;

namespace Fenrevel.Wss.Tests;

public class DiscoveryTests
{
    [Fact]
    public void AScanFoldsEachReceiversPairedDevicesIntoItAndASecondScanReplacesTheFirst()
    {
        using var network = new SnapNetwork().Connect();
        var discovery = new DiscoveryService(network.Communicator, network, 2);
        var scans = new List<List<DiscoveredDevice>>();
        var ended = new TaskCompletionSource();
        discovery.DiscoveryEnded += (_, e) => { scans.Add(e.Devices); ended.TrySetResult(); };

        discovery.StartScan();
        // A second StartScan while one is running replaces it, so only one DiscoveryEnded should
        // arrive.
        discovery.StartScan();
        SnapNetwork.Wait(ended.Task);
        // The pause gives a stray second DiscoveryEnded time to show up before Single counts the
        // scans.
        Thread.Sleep(500);

        List<DiscoveredDevice> devices = Assert.Single(scans);
        Assert.False(discovery.IsScanning);
        Assert.Equal(new[] { SnapNetwork.Receiver, SnapNetwork.SpareRepeater }, devices.Select(d => d.Address).OrderBy(a => a));
        DiscoveredDevice receiver = devices.Single(d => d.Model == "WRX-R");
        Assert.Equal("Lobby Receiver", receiver.Name);
        Assert.Equal((SnapNetwork.Repeater, "WR", "Hall Repeater", SnapNetwork.Receiver),
            (receiver.WR1.Address, receiver.WR1.Model, receiver.WR1.Name, receiver.WR1.ParentAddress));
        Assert.Null(receiver.WR2);
        Assert.Null(receiver.WR3);
        Assert.Equal((SnapNetwork.Transmitter, "WTX-M", SnapNetwork.Receiver), (receiver.WTX.Address, receiver.WTX.Model, receiver.WTX.ParentAddress));
        DiscoveredDevice spare = devices.Single(d => d.Address == SnapNetwork.SpareRepeater);
        // The spare repeater is paired with no receiver, so it stands alone with a null parent.
        Assert.Equal(("WR", "Spare Repeater", null), (spare.Model, spare.Name, spare.ParentAddress));
    }
}
