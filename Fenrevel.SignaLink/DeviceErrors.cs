using System.Collections.Generic;

namespace Fenrevel.SignaLink
{
    /// <summary>
    /// Words in a receiver's event list (readErrors) that mark an alarm or a trouble.
    /// </summary>
    public static class DeviceErrors
    {
        public static readonly IReadOnlyList<string> Alarms = new[] { "Alarm" };

        public static readonly IReadOnlyList<string> Troubles = new[] { "Trouble", "Low Battery" };
    }
}
