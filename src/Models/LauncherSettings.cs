/*
 * Stored launcher preferences with built-in defaults. SetDefaults runs in the constructor and
 * also, through the OnDeserializing hook, before a stored file is read. Normalize is a separate
 * pass that repairs blank or out-of-range values, and nothing in this class calls it.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Perfect_World_Launcher.Models
{
    [DataContract]
    public class LauncherSettings
    {
        /// <summary>
        /// These are the only values Normalize accepts for AfterLaunch; anything else is replaced
        /// by AfterTray.
        /// </summary>
        public const string AfterTray = "tray";
        public const string AfterClose = "close";
        public const string AfterNone = "none";

        [DataMember(Name = "notify")]
        public bool Notify { get; set; }

        [DataMember(Name = "leadMinutes")]
        public int LeadMinutes { get; set; }

        [DataMember(Name = "sound")]
        public bool Sound { get; set; }

        [DataMember(Name = "overGame")]
        public bool OverGame { get; set; }

        [DataMember(Name = "afterLaunch")]
        public string AfterLaunch { get; set; }

        [DataMember(Name = "windowGap")]
        public int WindowGap { get; set; }

        [DataMember(Name = "unfreezeDelay")]
        public int UnfreezeDelay { get; set; }

        [DataMember(Name = "unfreeze")]
        public bool Unfreeze { get; set; }

        [DataMember(Name = "gameDir")]
        public string GameDir { get; set; }

        [DataMember(Name = "selectedBats")]
        public List<string> SelectedBats { get; set; }

        [DataMember(Name = "mutedEvents")]
        public List<string> MutedEvents { get; set; }

        [DataMember(Name = "consoleKey")]
        public string ConsoleKey { get; set; }

        [DataMember(Name = "unfreezeCommand")]
        public string UnfreezeCommand { get; set; }

        [DataMember(Name = "plainArgs")]
        public string PlainArgs { get; set; }

        [DataMember(Name = "batArgs")]
        public string BatArgs { get; set; }

        [DataMember(Name = "client64")]
        public bool Client64 { get; set; }

        public LauncherSettings()
        {
            SetDefaults();
        }

        [OnDeserializing]
        private void OnDeserializing(StreamingContext context)
        {
            // Members missing from an older settings file keep their factory
            // defaults instead of deserializing to null or zero fields.
            SetDefaults();
        }

        /// <summary>
        /// Each call creates new list instances, so two settings objects built this way do not
        /// share SelectedBats or MutedEvents.
        /// </summary>
        private void SetDefaults()
        {
            Notify = true;
            LeadMinutes = 30;
            Sound = true;
            OverGame = true;
            AfterLaunch = AfterTray;
            WindowGap = 5;
            UnfreezeDelay = 10;
            Unfreeze = true;
            GameDir = null;
            SelectedBats = new List<string>();
            MutedEvents = new List<string>();
            ConsoleKey = "Shift+Oem3";
            UnfreezeCommand = "d_rendernofocus";
            PlainArgs = "startbypatcher nocheck game:cpw console:1";
            BatArgs = "startbypatcher nocheck game:cpw console:1";
            Client64 = false;
        }

        /// <summary>
        /// Repairs values that defaults alone cannot cover, such as members stored explicitly as
        /// null or out of range. GameDir and the boolean flags are left untouched.
        /// </summary>
        public void Normalize()
        {
            if (SelectedBats == null) SelectedBats = new List<string>();
            if (MutedEvents == null) MutedEvents = new List<string>();
            // A non-positive lead is reset to 30 rather than clamped, so 0 and -5 both become 30.
            if (LeadMinutes <= 0) LeadMinutes = 30;
            // WindowGap is clamped to 1–60 and UnfreezeDelay to 1–120. A gap of 0 becomes 1, a gap
            // of 75 becomes 60, and a delay of 200 becomes 120.
            if (WindowGap < 1) WindowGap = 1;
            if (WindowGap > 60) WindowGap = 60;
            if (UnfreezeDelay < 1) UnfreezeDelay = 1;
            if (UnfreezeDelay > 120) UnfreezeDelay = 120;
            // The comparison is case-sensitive, so null or "Tray" also falls back to AfterTray.
            if (AfterLaunch != AfterTray && AfterLaunch != AfterClose && AfterLaunch != AfterNone) AfterLaunch = AfterTray;
            if (string.IsNullOrWhiteSpace(ConsoleKey)) ConsoleKey = "Shift+Oem3";
            if (string.IsNullOrWhiteSpace(UnfreezeCommand)) UnfreezeCommand = "d_rendernofocus";
            // Only null is replaced here. An empty or blank argument string is kept as is, unlike
            // ConsoleKey and UnfreezeCommand.
            if (PlainArgs == null) PlainArgs = "startbypatcher nocheck game:cpw console:1";
            if (BatArgs == null) BatArgs = "startbypatcher nocheck game:cpw console:1";
            // Runs after the null check, so EnsureClientArgs receives a non-null string, and its
            // return value replaces BatArgs.
            BatArgs = Perfect_World_Launcher.Services.GameLauncher.EnsureClientArgs(BatArgs);
        }
    }
}
