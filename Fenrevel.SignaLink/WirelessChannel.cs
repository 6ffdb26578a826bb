namespace Fenrevel.SignaLink
{
    /// <summary>
    /// The radio channels; each value is the channel number that setChannel sends.
    /// </summary>
    public enum WirelessChannel
    {
        AUTO = 0,
        Ch1 = 1,
        Ch2 = 2,
        Ch3 = 3,
        Ch4 = 4,
        Ch5 = 5,
        Ch6 = 6,
        Ch7 = 7,
        Ch8 = 8,
        Ch9 = 9,
        Ch10 = 10,
        Ch11 = 11,
        Ch12 = 12,
        Ch13 = 13
    }
}
