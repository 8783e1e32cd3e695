/*
 * Result of an icon update check: a Remote string plus update and success flags.
 */
using Perfect_World_Launcher.Models;

namespace Perfect_World_Launcher.Updaters
{
    internal struct IconUpdateResult
    {
        public string Remote;
        public bool HasUpdate;
        public bool Success;
    }
}
