/*
 * Read-only view of an update's name, last error and numeric stage.
 */
namespace SMARCLib.Updater
{
    public interface IUpdateProgress
    {
        string Name { get; }

        string LastError { get; }

        int Stage { get; }
    }
}
