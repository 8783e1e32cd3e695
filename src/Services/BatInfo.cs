/*
 * Holds one account's .bat fields as plain public values.
 */
namespace Perfect_World_Launcher.Services
{
    /// <summary>Account entry backed by a .bat file.</summary>
    internal sealed class BatInfo
    {
        public string Path;
        public string Name;
        public string Login;
        public string Password;
        public string Role;
        public string Emblem;

        /// <summary>
        /// For Name "alt" this gives "alt.bat"; Path is not consulted.
        /// </summary>
        public string FileName { get { return Name + ".bat"; } }
    }
}
