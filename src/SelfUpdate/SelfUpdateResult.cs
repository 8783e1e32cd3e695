using Perfect_World_Launcher.Interfaces;

namespace Perfect_World_Launcher.SelfUpdate
{
    /// <summary>
    /// Default value has ShouldRestart false and Error null.
    /// </summary>
    internal struct SelfUpdateResult
    {
        public bool ShouldRestart;
        public string Error;
    }
}
