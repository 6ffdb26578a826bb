/*
 * A two-level logging contract: EventLogger appends to a file, and SnapNetwork drops both levels.
 */
namespace Fenrevel.SignaLink
{
    public interface ILogger
    {
        void LogInfo(string message);

        void LogError(string message);
    }
}
