using System;

namespace Fenrevel.SignaLink
{
    /// <summary>
    /// A node's answer: its address ("XX.XX.XX") and the value its function returned, as text
    /// (null when it returned none; a byte string keeps one char per byte).
    /// </summary>
    public class Message
    {
        public string Address { get; set; }

        public string Data { get; set; }
    }

    public class SnapErrorEventArgs : EventArgs
    {
        public SnapErrorEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; }
    }
}
