/*
 * Checks settings persistence and client arguments. A hand-written settings file with out-of-range
 * and partial values must load normalized and survive a save and reload, and EnsureClientArgs must
 * add the required client arguments without duplicating them.
 */
using System.IO;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.Services;
using Perfect_World_Launcher.Storage;
using Xunit;

namespace Launcher.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void A_settings_file_loads_normalized_and_saved_settings_load_back()
        {
            // Called for its side effect: it runs the TestFiles static constructor, which
            // redirects the settings location to a test folder before SettingsStore.DataDir is
            // read.
            TestFiles.NewDir();
            Directory.CreateDirectory(SettingsStore.DataDir);
            File.WriteAllText(Path.Combine(SettingsStore.DataDir, "settings.json"),
                "{\"leadMinutes\":-5,\"windowGap\":90,\"unfreezeDelay\":0,\"afterLaunch\":\"Tray\",\"batArgs\":\"nocheck console:0\",\"selectedBats\":null}");

            LauncherSettings s = SettingsStore.LoadSettings();
            // These assertions expect normalized values: -5 minutes becomes 30, a gap of 90
            // becomes 60, a delay of 0 becomes 1, "Tray" maps to AfterTray, console:0 becomes
            // console:1 behind a leading startbypatcher, and a null list becomes empty.
            Assert.Equal(30, s.LeadMinutes);
            Assert.Equal(60, s.WindowGap);
            Assert.Equal(1, s.UnfreezeDelay);
            Assert.Equal(LauncherSettings.AfterTray, s.AfterLaunch);
            Assert.Equal("startbypatcher nocheck console:1", s.BatArgs);
            Assert.True(s.Notify);                 // missing members keep their defaults
            Assert.Equal("Shift+Oem3", s.ConsoleKey);
            Assert.Empty(s.SelectedBats);

            s.GameDir = @"D:\Games\PW";
            s.SelectedBats.Add("Main.bat");
            s.Client64 = true;
            SettingsStore.SaveSettings(s);
            LauncherSettings back = SettingsStore.LoadSettings();
            Assert.Equal(@"D:\Games\PW", back.GameDir);
            Assert.Equal(new[] { "Main.bat" }, back.SelectedBats);
            Assert.True(back.Client64);
        }

        [Fact]
        public void EnsureClientArgs_adds_what_the_client_needs_once()
        {
            // An already complete string comes back unchanged, and an empty one gets both
            // arguments.
            Assert.Equal("startbypatcher game:cpw console:1", GameLauncher.EnsureClientArgs("game:cpw"));
            Assert.Equal("startbypatcher nocheck console:1", GameLauncher.EnsureClientArgs("startbypatcher nocheck console:1"));
            Assert.Equal("startbypatcher console:1", GameLauncher.EnsureClientArgs(""));
        }
    }
}
