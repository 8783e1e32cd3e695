/*
 * Tests GameLauncher's account .bat handling, the choice of what Play starts, and key parsing.
 * Bats are written, read back and renamed through WriteBat and ReadBats, and a hand-written bat
 * must parse too. BuildStarts either starts selected bats that exist or falls back to the client
 * executable, and throws when that is missing. ParseKey turns key text into a Windows Forms Keys
 * value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.Services;
using Xunit;

namespace Launcher.Tests
{
    public class GameLauncherTests
    {
        [Fact]
        public void An_account_bat_is_written_read_back_and_renamed()
        {
            string game = TestFiles.NewDir();
            var settings = new LauncherSettings();
            var bat = new BatInfo { Name = "Main", Login = "hero", Password = "p@ss", Role = "Воїн", Emblem = "dragon" };
            // The thread culture is switched for the write and read, then restored in finally so
            // other tests on this thread are unaffected.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("uk"); // as App sets it
            BatInfo read;
            try
            {
                GameLauncher.WriteBat(game, bat, settings);
                read = GameLauncher.ReadBats(game).Single();
            }
            finally { Thread.CurrentThread.CurrentCulture = culture; }
            Assert.Equal(new[] { "Main", "hero", "p@ss", "Воїн", "dragon" }, new[] { read.Name, read.Login, read.Password, read.Role, read.Emblem });
            // The written bat changes into the element folder and starts the client with the
            // settings' BatArgs followed by user:hero.
            Assert.Contains("cd element", File.ReadAllText(read.Path));
            Assert.Contains("start elementclient.exe " + settings.BatArgs + " user:hero", File.ReadAllText(read.Path));

            // Writing the read-back account under a new name must leave only Twink.bat; Main.bat
            // disappears rather than staying beside it.
            read.Name = "Twink";
            GameLauncher.WriteBat(game, read, settings);
            Assert.Equal(new[] { "Twink.bat" }, Directory.GetFiles(game).Select(Path.GetFileName));
        }

        [Fact]
        public void A_hand_written_bat_is_read()
        {
            string game = TestFiles.NewDir();
            // This bat uses the 64-bit client name and carries extra arguments. The account name
            // comes from the file name, and user:, pwd: and role: fill the fields.
            File.WriteAllText(Path.Combine(game, "Alt.bat"),
                "@echo off\r\ncd element\r\nstart elementclient_64.exe startbypatcher game:cpw user:alt pwd:secret role:Mage\r\n");

            BatInfo bat = GameLauncher.ReadBats(game).Single();
            Assert.Equal("Alt", bat.Name);
            Assert.Equal("alt", bat.Login);
            Assert.Equal("secret", bat.Password);
            Assert.Equal("Mage", bat.Role);
            // The line has no emblem part, so Emblem stays null rather than an empty string.
            Assert.Null(bat.Emblem);
        }

        [Fact]
        public void Play_starts_only_the_selected_bats_that_exist()
        {
            string game = TestFiles.NewDir();
            var settings = new LauncherSettings();
            foreach (string name in new[] { "A", "B", "C" }) GameLauncher.WriteBat(game, new BatInfo { Name = name }, settings);
            // Gone.bat is selected but was never written, and A.bat exists but is not selected.
            settings.SelectedBats.AddRange(new[] { "B.bat", "Gone.bat", "C.bat" });

            var starts = GameLauncher.BuildStarts(game, settings);
            // The missing file is dropped and the result keeps the selection order, B then C.
            Assert.Equal(new[] { "B.bat", "C.bat" }, starts.Select(s => Path.GetFileName(s.FileName)));
            // Bats run from the game folder itself, since each bat changes into element on its
            // own.
            Assert.All(starts, s => Assert.Equal(game, s.WorkingDirectory));
        }

        [Fact]
        public void Play_without_accounts_starts_the_client_with_the_plain_args()
        {
            string game = TestFiles.NewDir();
            var settings = new LauncherSettings { Client64 = true, PlainArgs = "startbypatcher game:cpw" };
            // With no bats and no client file, the call throws, and the message names the file
            // chosen by Client64.
            var missing = Assert.Throws<InvalidOperationException>(() => GameLauncher.BuildStarts(game, settings));
            Assert.Contains("elementclient_64.exe", missing.Message);

            string element = Path.Combine(game, "element");
            Directory.CreateDirectory(element);
            // An empty file is enough, because the check only looks for the file's presence.
            File.WriteAllText(Path.Combine(element, "elementclient_64.exe"), "");
            var start = GameLauncher.BuildStarts(game, settings).Single();
            Assert.Equal(Path.Combine(element, "elementclient_64.exe"), start.FileName);
            Assert.Equal("startbypatcher game:cpw", start.Arguments);
            // The client runs from the element folder with PlainArgs passed unchanged.
            Assert.Equal(element, start.WorkingDirectory);
            // A game folder that does not exist throws as well.
            Assert.Throws<InvalidOperationException>(() => GameLauncher.BuildStarts(Path.Combine(game, "none"), settings));
        }

        [Fact]
        public void The_console_key_is_read_as_a_windows_forms_keys_text()
        {
            Assert.Equal(System.Windows.Forms.Keys.Shift | System.Windows.Forms.Keys.Oem3, GameLauncher.ParseKey("Shift+Oem3"));
        }
    }
}
