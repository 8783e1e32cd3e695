/*
 * Checks ContentService against local files, a loopback server and a fixed clock. It covers three
 * things: loading launcher content and caching it, parsing an online count from differently shaped
 * replies, and building today's event list and reminders. Because every event test uses the same
 * Now, each expected weekday, state and order is fixed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.Services;
using Perfect_World_Launcher.Storage;
using Xunit;

namespace Launcher.Tests
{
    public class ContentTests
    {
        [Fact]
        public async Task Content_is_read_from_a_local_file_and_from_the_server_and_cached()
        {
            TestFiles.NewDir();
            // FetchAsync(null) is given no address, so both files are placed in the test binary's
            // folder. The assertions show that this is where it looks: first for launcher.json,
            // then for the address in content.url.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string local = Path.Combine(baseDir, "launcher.json");
            string contentUrl = Path.Combine(baseDir, "content.url");
            try
            {
                File.WriteAllText(local, "{\"announcement\":\"локально\"}");
                Assert.Equal("локально", (await ContentService.FetchAsync(null)).Announcement);
                // The local file is removed before the server part, so the second fetch can only
                // get its announcement through the address written to content.url.
                File.Delete(local);

                using (var server = new LoopbackServer())
                {
                    server.Add("launcher.json", "{\"announcement\":\"з сервера\",\"events\":[{\"name\":\"Бос\",\"time\":\"20:00\",\"days\":[1,2]}]}");
                    File.WriteAllText(contentUrl, server.Url + "launcher.json");
                    Assert.Equal("з сервера", (await ContentService.FetchAsync(null)).Announcement);
                }
                // By now the server is disposed, so this can only pass if the server's content was
                // saved to the cache during the fetch.
                LauncherContent cached = SettingsStore.LoadContentCache();
                Assert.Equal("з сервера", cached.Announcement);
                Assert.Equal(new[] { 1, 2 }, cached.Events.Single().Days);
            }
            finally
            {
                // Both files are deleted again in every case so later FetchAsync(null) calls see
                // neither. File.Delete does not throw on a missing file, so deleting local a
                // second time is harmless.
                File.Delete(local);
                File.Delete(contentUrl);
            }
        }

        [Fact]
        public async Task The_online_count_is_read_from_a_number_json_or_text()
        {
            using (var server = new LoopbackServer())
            {
                // Each reply shape has its own expected count. The padded " 57\n" must be trimmed
                // to 57. From the JSON, "online" ("128", a string) is taken, not "max" 500. From
                // the text, 42 before the slash is taken, not 200. A reply with no digits gives
                // null.
                server.Add("plain", " 57\n");
                server.Add("json", "{\"max\":500,\"online\":\"128\"}");
                server.Add("text", "Гравців: 42 / 200");
                server.Add("none", "немає даних");
                Assert.Equal(57, await ContentService.FetchOnlineAsync(server.Url + "plain"));
                Assert.Equal(128, await ContentService.FetchOnlineAsync(server.Url + "json"));
                Assert.Equal(42, await ContentService.FetchOnlineAsync(server.Url + "text"));
                Assert.Null(await ContentService.FetchOnlineAsync(server.Url + "none"));
            }
        }

        // Wednesday, 2026-12-16, 15:00; Wednesday is day 3.
        private static readonly DateTime Now = new DateTime(2026, 12, 16, 15, 0, 0);

        private static LauncherEvent Ev(string name, string time, int duration = 60, string date = null, params int[] days)
        {
            // An empty days argument becomes a null Days list, not an empty one. The "later" case
            // below shows that such an event, with no date either, appears today.
            return new LauncherEvent { Name = name, Time = time, Duration = duration, Date = date, Days = days.Length > 0 ? days.ToList() : null };
        }

        [Fact]
        public void Today_holds_dated_weekday_and_daily_events_sorted_with_their_state()
        {
            // The cases to exclude are "dated tomorrow", which has the right weekday, 3, but a
            // date that overrides it; "monday", which lists days 1 and 7; and "no time", whose
            // time does not parse.
            var events = new List<LauncherEvent>
            {
                Ev("later", "18:00"),
                Ev("dated today", "16:00", date: "2026-12-16"),
                Ev("dated tomorrow", "16:00", date: "2026-12-17", days: new[] { 3 }),
                Ev("wednesday", "14:30", 60, null, 3),
                Ev("monday", "14:30", 60, null, 1, 7),
                Ev("ended", "09:00"),
                Ev("no time", "вечір"),
            };

            List<TodayEvent> today = ContentService.TodayEvents(events, Now);
            // Results come in time order: 09:00, 14:30, 16:00, 18:00.
            Assert.Equal(new[] { "ended", "wednesday", "dated today", "later" }, today.Select(t => t.Event.Name));
            // State at 15:00: "ended" ran 09:00 to 10:00, so it is done; "wednesday" runs 14:30 to
            // 15:30, so it is live; the rest have not started and have an empty kind.
            Assert.Equal(new[] { "done", "live", "", "" }, today.Select(t => t.Kind));
            // Only the first event that has not started, "dated today" at 16:00, is marked as
            // next; "later" is not.
            Assert.Equal(new[] { false, false, true, false }, today.Select(t => t.IsNext));
        }

        [Fact]
        public void A_reminder_is_due_within_the_lead_time_unless_muted_and_only_once()
        {
            // Relative to 15:00: "soon" is 20 minutes ahead, "far" is 60, "muted" is 10 but gets
            // Id m1, and "running" (14:50 to 15:50) has already begun.
            var events = new List<LauncherEvent> { Ev("soon", "15:20"), Ev("far", "16:00"), Ev("muted", "15:10"), Ev("running", "14:50") };
            events[2].Id = "m1";
            List<TodayEvent> today = ContentService.TodayEvents(events, Now);
            var reminded = new HashSet<string>();

            // With a 30-minute lead, only "soon" qualifies: "far" is outside the lead, "muted" has
            // its Id in the mute list, and "running" has already started.
            var due = ContentService.DueReminders(today, Now, 30, new List<string> { "m1" }, reminded);
            Assert.Equal(new[] { "soon" }, due.Select(t => t.Event.Name));
            // One minute later, with no mute list but the same reminded set, "soon" is not
            // returned again. That set is the only state shared with the first call.
            Assert.DoesNotContain(ContentService.DueReminders(today, Now.AddMinutes(1), 30, null, reminded), t => t.Event.Name == "soon");
        }
    }
}
