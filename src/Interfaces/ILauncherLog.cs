/*
 * Minimal logging contract with a single informational message method.
 */
namespace Perfect_World_Launcher.Interfaces
{
    public interface ILauncherLog
    {
        void Info(string message);
    }
}
