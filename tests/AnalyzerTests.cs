/*
 * Pins down three parts of the analyzer: how ChannelData counts and stores readings, how one live
 * energy scan from the simulated bridge fills one ChannelData per channel, and how ColorScale
 * turns hue, saturation and value into RGB bytes.
 */
using Fenrevel.Wss.SetupTool.Features.Analyzer;
using System.Linq;
using Xunit;

namespace Fenrevel.Wss.Tests;

public class AnalyzerTests
{
    [Fact]
    public void ChannelDataCountsNonZeroReadingsAndStoresThoseUnder80()
    {
        var data = new ChannelData();
        foreach (int reading in new[] { 0, 5, 5, 79, 80, 255 })
        {
            data.AddSample(reading);
        }

        // Of the six readings, the five nonzero ones count as samples, but only 5, 5 and 79 land
        // in Energy, so 80 and 255 are counted and not stored; Highest is the largest bucket
        // count, the two 5s, and it is still 2 after Clear.
        Assert.Equal(5, data.Samples);
        Assert.Equal(2, data.Energy[5]);
        Assert.Equal(1, data.Energy[79]);
        Assert.Equal(3, data.Energy.Sum());
        Assert.Equal(2, data.Highest);

        data.Clear();
        Assert.Equal(0, data.Samples);
        Assert.Equal(0, data.Energy.Sum());
        Assert.Equal(2, data.Highest);
    }

    [Fact]
    public void AScanStoresEveryChannelAndTheNodesChannelsStandAboveTheQuietOnes()
    {
        using var network = new SnapNetwork().Connect();
        var data = Enumerable.Range(0, 14).Select(_ => new ChannelData()).ToArray();

        // As AnalyzerViewModel.ScanResponse reads the answer: one byte a channel.
        string scan = network.Call(SnapNetwork.Bridge, "scanEnergy");
        for (int i = 0; i < 14; i++)
        {
            data[i].AddSample(scan[i]);
        }

        // A Samples total that matches the Energy sum means every channel's byte was nonzero and
        // under 80.
        Assert.All(data, d => Assert.Equal(d.Samples, d.Energy.Sum()));
        // A channel holds one sample, so its reading is the index of its only filled bucket.
        int Reading(int channel) => System.Array.FindIndex(data[channel].Energy, n => n > 0);
        int quietest = new[] { 4, 7 }.Min(Reading);
        // Channels 4 and 7 (zero-based), where the test network's nodes sit, must read higher than
        // every other channel.
        Assert.All(Enumerable.Range(0, 14).Except(new[] { 4, 7 }), c => Assert.True(Reading(c) < quietest, $"channel {c}"));
    }

    /// <summary>
    /// The rows show that hue wraps modulo 360 (420 gives yellow, -120 gives blue), that zero
    /// saturation gives grey, that a value of 2 acts as 1, and that 0.5 × 255 = 127.5 ends as 127.
    /// </summary>
    [Theory]
    [InlineData(240, 1, 1, 0, 0, 255)]
    [InlineData(120, 1, 1, 0, 255, 0)]
    [InlineData(0, 1, 1, 255, 0, 0)]
    [InlineData(-120, 1, 1, 0, 0, 255)]
    [InlineData(420, 1, 1, 255, 255, 0)]
    [InlineData(30, 0, 0.5, 127, 127, 127)]
    [InlineData(30, 1, 0, 0, 0, 0)]
    [InlineData(0, 1, 2, 255, 0, 0)]
    public void ColorScaleMapsHueSaturationAndValueToRgb(double h, double s, double v, int r, int g, int b)
    {
        ColorScale.HsvToRgb(h, s, v, out int red, out int green, out int blue);

        Assert.Equal((r, g, b), (red, green, blue));
    }
}
