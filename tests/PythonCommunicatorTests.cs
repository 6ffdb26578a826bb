/*
 * Exercises PythonCommunicator end to end through SnapNetwork. It covers connecting and failing to
 * connect, commands to single nodes with retries and timeouts, multicasts, the receiver's event
 * request, firmware upload and the file logger. Each test gets its own network file and temporary
 * folder. Answers arrive through callbacks that the tests turn into awaited tasks.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Fenrevel.SignaLink;
using Xunit;

namespace Fenrevel.Wss.Tests;

public class PythonCommunicatorTests
{
    [Fact]
    public void ConnectReportsTheBridgeAddress()
    {
        using var network = new SnapNetwork().Connect();

        // The bridge address is already set once SerialConnected has fired.
        Assert.Equal(SnapNetwork.Bridge, network.Communicator.BridgeAddress);
    }

    [Theory]
    [InlineData("COM9", null)]
    [InlineData("COM3", "5E.10.01 licence")]
    public void AnUnopenablePortOrARefusedLicenceRaisesErrorAndNoConnect(string port, string license)
    {
        // The port goes to the communicator's Port; COM9 cannot be opened, while the second row
        // names a licence file written below.
        using var network = new SnapNetwork(port);
        var error = new TaskCompletionSource<string>();
        network.Communicator.SerialConnected += (_, _) => error.TrySetResult("connected");
        network.Communicator.Error += (_, e) => error.TrySetResult(e.Message);
        // The file is written for both rows, but only the second row passes its name to Start,
        // where the licence is refused.
        File.WriteAllText(Path.Combine(network.LicenseFilePath, "5E.10.01 licence"), "licence");

        network.Communicator.Start(license);

        // The licence file's whole path, space and all, reaches the script.
        Assert.EndsWith(license == null ? port : Path.Combine(network.LicenseFilePath, license), SnapNetwork.Wait(error.Task));
    }

    [Fact]
    public void ALostLinkRaisesSerialDisconnectedAndAStopDoesNot()
    {
        using var network = new SnapNetwork().Connect();
        int lost = 0;
        var gone = new TaskCompletionSource();
        network.Communicator.SerialDisconnected += (_, _) => { lost++; gone.TrySetResult(); };

        // CleanStop ends the link on purpose, so it raises no SerialDisconnected, and Connect then
        // starts the same communicator again.
        network.Communicator.CleanStop();
        network.Connect();
        Assert.Equal(0, lost);

        // Removing the network file loses the simulated link, which must raise SerialDisconnected.
        File.Delete(network.NetworkFile);
        SnapNetwork.Wait(gone.Task);
    }

    [Fact]
    public void ACommandGetsItsNodesAnswerAndAStateChangeSticks()
    {
        using var network = new SnapNetwork().Connect();

        // Parameter 8 read with loadNvParam holds the node's name, and saveNvParam with "i8
        // sFront_Lobby" writes it.
        Assert.Equal("Lobby Receiver", network.Call(SnapNetwork.Receiver, "loadNvParam", "i8"));
        Assert.Equal("Hall Repeater", network.Call(SnapNetwork.Repeater, "loadNvParam", "i8"));
        network.Call(SnapNetwork.Receiver, "saveNvParam", "i8 sFront_Lobby");
        network.Call(SnapNetwork.SpareRepeater, "setWRXRMAC", "a" + SnapNetwork.Receiver);

        Assert.Equal("Front_Lobby", network.Call(SnapNetwork.Receiver, "loadNvParam", "i8"));
        Assert.Equal(SnapNetwork.Receiver, network.Call(SnapNetwork.SpareRepeater, "readWRXRMAC"));
        // The saved name also reaches the copied network file, so state changes persist there.
        Assert.Contains("Front_Lobby", File.ReadAllText(network.NetworkFile));
    }

    [Fact]
    public void ASilentNodeEndsInTimeoutAfterItsRetries()
    {
        using var network = new SnapNetwork().Connect();
        var watch = System.Diagnostics.Stopwatch.StartNew();

        Assert.Equal("timeout", network.Call(SnapNetwork.OtherChannel, "readModel", retry: 1));
        // One response timeout is 2 s: giving up after well over one shows the call was resent.
        Assert.True(watch.ElapsedMilliseconds >= 3000, $"gave up after {watch.ElapsedMilliseconds} ms");
        // The node's queue goes on with the next call.
        Assert.Equal("timeout", network.Call(SnapNetwork.OtherChannel, "readModel"));
    }

    [Fact]
    public void AMulticastHandsOnEveryNodeOnTheSticksChannelThenEnds()
    {
        using var network = new SnapNetwork().Connect();
        var models = new Dictionary<string, string>();
        var ended = new TaskCompletionSource();

        // The handler runs once for each node that answers, hence the lock; after the 1000 ms
        // window the end callback runs.
        network.Communicator.ExecuteCommandWithMultipleResponse("readModel", m => { lock (models) models[m.Address] = m.Data; }, ended.SetResult, 1000);
        SnapNetwork.Wait(ended.Task);

        // The bridge itself and the node at 5E.40.02 are absent: only nodes on the stick's channel
        // answer.
        Assert.Equal(new[] { "5E.20.01:WRX-R", "5E.30.01:WR", "5E.30.02:WR", "5E.40.01:WTX-M" },
            models.Select(p => p.Key + ":" + p.Value).OrderBy(s => s));

        // On the other channel, only the node there answers.
        network.Call(SnapNetwork.Bridge, "setChannel", "i7 i7212");
        var heard = new List<string>();
        ended = new TaskCompletionSource();
        network.Communicator.ExecuteCommandWithMultipleResponse("readModel", m => { lock (heard) heard.Add(m.Address); }, ended.SetResult, 1000);
        SnapNetwork.Wait(ended.Task);
        Assert.Equal(new[] { SnapNetwork.OtherChannel }, heard);
    }

    [Fact]
    public void RequestErrorsHandsOnTheReceiversEvents()
    {
        using var network = new SnapNetwork().Connect();
        // Maintenance mode puts the receiver into the setup-mode trouble state that RequestErrors
        // then hands on.
        network.Call(SnapNetwork.Receiver, "enableMaintenanceMode");
        var events = new TaskCompletionSource<Message>();

        network.Communicator.RequestErrors(m => events.TrySetResult(m));

        Message message = SnapNetwork.Wait(events.Task);
        Assert.Equal((SnapNetwork.Receiver, "Zone 2 Trouble, WSS System - Setup Mode"), (message.Address, message.Data));
    }

    [Fact]
    public void EndBroadcastListeningStopsWithoutEnd()
    {
        using var network = new SnapNetwork().Connect();
        int answers = 0;
        bool ended = false;

        // Ending the listening at once drops every answer and the end callback too; the 1500 ms
        // sleep outlasts the 1000 ms window, so a late arrival would be seen.
        network.Communicator.ExecuteCommandWithMultipleResponse("readModel", _ => answers++, () => ended = true, 1000);
        network.Communicator.EndBroadcastListening();
        Thread.Sleep(1500);

        Assert.Equal(0, answers);
        Assert.False(ended);
    }

    [Fact]
    public void AFirmwareUploadReportsRisingProgressThenDone()
    {
        using var network = new SnapNetwork().Connect();
        string image = Path.Combine(network.LicenseFilePath, "image.bin");
        File.WriteAllBytes(image, new byte[300]);
        var progress = new List<float>();
        var result = new TaskCompletionSource<int>();

        // While the device is locked, the upload ends with result code 2.
        Assert.Equal("Incorrect Password", network.Call(SnapNetwork.SpareRepeater, "unlockdevice", "i1"));
        network.Communicator.StartFirmwareUpdate(SnapNetwork.SpareRepeater, image, result.SetResult, progress.Add);
        Assert.Equal(2, SnapNetwork.Wait(result.Task));

        // The password comes from the device's code: for code c it is 8246 − 2c, so code 100 gives
        // i8046.
        int code = int.Parse(network.Call(SnapNetwork.SpareRepeater, "readUnlockCode"));
        Assert.Equal("Device Unlocked", network.Call(SnapNetwork.SpareRepeater, "unlockdevice", $"i{8246 - code * 2}"));
        result = new TaskCompletionSource<int>();
        network.Communicator.StartFirmwareUpdate(SnapNetwork.SpareRepeater, image, result.SetResult, progress.Add);

        // Once the device is unlocked, the upload ends with code 3, after progress fractions that
        // never fall and end at 1.
        Assert.Equal(3, SnapNetwork.Wait(result.Task));
        Assert.True(progress.Count > 2);
        Assert.Equal(progress.OrderBy(p => p), progress);
        Assert.Equal(1f, progress.Last());
    }

    [Fact]
    public void EveryLogLineLandsInTheLogFile()
    {
        // Never connected: here SnapNetwork only serves the LogFilePath in its temp folder.
        using var network = new SnapNetwork();
        var logger = new EventLogger(network);

        logger.LogInfo("first line");
        logger.LogError("second line");

        string[] lines = File.ReadAllLines(network.LogFilePath);
        // Each line ends with the level and message after the timestamp prefix.
        Assert.Collection(lines, l => Assert.EndsWith("INFO first line", l), l => Assert.EndsWith("ERROR second line", l));
    }
}
