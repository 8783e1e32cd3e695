/*
 * Contract deciding from LauncherUpdateInfo whether the launcher requires an update.
 */
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using Perfect_World_Launcher.Models;

namespace Perfect_World_Launcher.Interfaces
{
    internal interface ILauncherVersionChecker
    {
        bool NeedsUpdate(LauncherUpdateInfo info);
    }
}
