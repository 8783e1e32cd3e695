/*
 * Contract for arranging that a staged file replaces a target path.
 */
namespace Perfect_World_Launcher.Interfaces
{
    internal interface ILauncherSwapStrategy
    {
        void ScheduleSwap(string stagingPath, string targetPath);
    }
}
