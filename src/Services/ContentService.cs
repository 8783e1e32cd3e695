using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Perfect_World_Launcher.Helpers;
using Perfect_World_Launcher.Models;
using Perfect_World_Launcher.Storage;

namespace Perfect_World_Launcher.Services
{
    /// <summary>Для публікації новин/відео без випуску лаунчера — сам знайде launcher.json у файлах лаунчера.</summary>
    internal static class ContentService
    {
        public const string DefaultContentUrl = "https://update.launcher.example/launcher.json";

        /// <summary>Пріоритет: файл <c>content.url</c> поруч із лаунчером → вбудований DefaultContentUrl.</summary>
        public static string ResolveContentUrl()
        {
            // Any failure reading content.url (access denied, bad path) falls through to the
            // built-in address, so this method never throws.
            try
            {
                var local = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "content.url");
                if (System.IO.File.Exists(local))
                {
                    var u = System.IO.File.ReadAllText(local).Trim();
                    // A file holding only whitespace counts as absent and also falls back to
                    // DefaultContentUrl.
                    if (!string.IsNullOrEmpty(u)) return u;
                }
            }
            catch { }
            return DefaultContentUrl;
        }

        /// <summary>Вбудовані посилання, якими доповнюється вміст із сайту.</summary>
        public static LauncherContent Defaults()
        {
            return new LauncherContent
            {
                Links = new LauncherLinks
                {
                    Site = "https://launcher.example/",
                    Cabinet = "https://cabinet.launcher.example/",
                    Forum = "https://forum.launcher.example/",
                    Discord = "https://discord.gg/INVITE_CODE",
                    Telegram = "https://t.me/CHANNEL_NAME"
                }
            };
        }

        /// <summary>Якщо дані з сайту не підхопилися (сторінку ще не опублікували) — лишаємо вбудоване, щоб порожнеча не з'їдала вміст.</summary>
        public static LauncherContent WithDefaults(LauncherContent c)
        {
            var d = Defaults();
            if (c == null) return d;
            // A missing Links block is replaced whole. Otherwise each blank field is filled one by
            // one, so links set by the site are kept.
            if (c.Links == null) c.Links = d.Links;
            else
            {
                if (string.IsNullOrWhiteSpace(c.Links.Site)) c.Links.Site = d.Links.Site;
                if (string.IsNullOrWhiteSpace(c.Links.Cabinet)) c.Links.Cabinet = d.Links.Cabinet;
                if (string.IsNullOrWhiteSpace(c.Links.Forum)) c.Links.Forum = d.Links.Forum;
                if (string.IsNullOrWhiteSpace(c.Links.Discord)) c.Links.Discord = d.Links.Discord;
                if (string.IsNullOrWhiteSpace(c.Links.Telegram)) c.Links.Telegram = d.Links.Telegram;
            }
            // The passed object is changed in place and returned. Only a null input gets a fresh
            // object.
            return c;
        }

        /// <summary>
        /// A single shared client for the whole process, with a 10 s timeout per request.
        /// </summary>
        static readonly HttpClient Http = CreateClient();

        static HttpClient CreateClient()
        {
            var c = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                AutomaticDecompression = System.Net.DecompressionMethods.GZip |
                                        System.Net.DecompressionMethods.Deflate
            });
            c.Timeout = TimeSpan.FromSeconds(10);
            c.DefaultRequestHeaders.UserAgent.ParseAdd("AldaTix/1.0");
            return c;
        }

        public static async Task<LauncherContent> FetchAsync(Action<string> log)
        {
            string url = ResolveContentUrl();
            try
            {
                var local = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? "", "launcher.json");
                // A launcher.json next to the exe takes priority. If there is none and content.url
                // names an existing local file, that file is read instead of downloading.
                if (!System.IO.File.Exists(local) && System.IO.File.Exists(url))
                    local = url;
                if (System.IO.File.Exists(local))
                {
                    log?.Invoke("Новини та розклад узято з локального файлу");
                    // Local content is not written to the cache; only a successful web download
                    // is.
                    return Json.Parse<LauncherContent>(System.IO.File.ReadAllText(local, Encoding.UTF8));
                }

                // Кеш-бастинг: до адреси додається поточний час.
                string sep = url.Contains("?") ? "&" : "?";
                // Example: ".../launcher.json" becomes ".../launcher.json?t=638..."; an address
                // that already has a query gets "&t=" instead.
                var json = await Http.GetStringAsync(url + sep + "t=" + DateTime.UtcNow.Ticks).ConfigureAwait(false);
                var parsed = Json.Parse<LauncherContent>(json);
                // Parse may yield null. A null result is returned but never overwrites the saved
                // cache.
                if (parsed != null) SettingsStore.SaveContentCache(parsed);
                return parsed;
            }
            catch (Exception)
            {
                log?.Invoke("Не вдалося завантажити новини й розклад із сайту — показую збережені");
                // Null tells the caller to fall back to cached content. Network, timeout and parse
                // errors all land here.
                return null;
            }
        }

        // Джерело може віддати чисте число, JSON із полем "online" або довільний текст —
        // тоді береться перше число з тексту.
        static readonly System.Text.RegularExpressions.Regex OnlineJsonRx =
            new System.Text.RegularExpressions.Regex(@"""online""\s*:\s*""?(\d+)",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// Example: "Players: 57 / 200" yields 57, the first number in the text.
        /// </summary>
        static readonly System.Text.RegularExpressions.Regex FirstNumberRx =
            new System.Text.RegularExpressions.Regex(@"\d+");

        /// <summary>Живий онлайн — текст або JSON за вказаною адресою.</summary>
        public static async Task<int?> FetchOnlineAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            try
            {
                string sep = url.Contains("?") ? "&" : "?";
                var s = (await Http.GetStringAsync(url + sep + "t=" + DateTime.UtcNow.Ticks).ConfigureAwait(false)).Trim();
                // A value outside int range fails every parse below and ends as null, not as an
                // exception.
                if (int.TryParse(s, out var n)) return n;
                var m = OnlineJsonRx.Match(s);
                // Matches both "online": 128 and "online": "128".
                if (m.Success && int.TryParse(m.Groups[1].Value, out n)) return n;
                m = FirstNumberRx.Match(s);
                if (m.Success && int.TryParse(m.Value, out n)) return n;
            }
            catch { }
            // Null means unknown, for a blank address, a failed request or a response with no
            // digits.
            return null;
        }

        /// <summary>Превʼю ролика YouTube (з посилання на відео) — з перелічених інших платформ картинок немає.</summary>
        public static string YouTubeThumb(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            // The video id must be exactly 11 characters; "youtu.be/abcdefghijk" gives
            // ".../vi/abcdefghijk/hqdefault.jpg".
            var m = System.Text.RegularExpressions.Regex.Match(url,
                @"(?:youtu\.be/|v=|/shorts/|/embed/|/live/)([A-Za-z0-9_\-]{11})");
            return m.Success ? "https://img.youtube.com/vi/" + m.Groups[1].Value + "/hqdefault.jpg" : null;
        }

        public static string Platform(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "Відео";
            // The check is on a substring anywhere in the address, so case and path position do
            // not matter.
            var u = url.ToLowerInvariant();
            if (u.Contains("youtube.com") || u.Contains("youtu.be")) return "YouTube";
            if (u.Contains("tiktok.com")) return "TikTok";
            if (u.Contains("instagram.com")) return "Instagram";
            if (u.Contains("twitch.tv")) return "Twitch";
            return "Відео";
        }

        /// <summary>Today's events by time. An event is on today when its Date is today; else when
        /// its Days hold today's number (Monday 1 ... Sunday 7); with neither it is daily.</summary>
        public static List<TodayEvent> TodayEvents(IEnumerable<LauncherEvent> events, DateTime now)
        {
            var list = new List<TodayEvent>();
            if (events == null) return list;
            string today = now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            int day = ((int)now.DayOfWeek + 6) % 7 + 1;
            foreach (var e in events)
            {
                if (e == null) continue;
                if (!string.IsNullOrWhiteSpace(e.Date)) { if (e.Date.Trim() != today) continue; }
                else if (e.Days != null && e.Days.Count > 0 && !e.Days.Contains(day)) continue;
                DateTime t;
                // An event without a readable HH:mm time has no place on the schedule.
                if (!DateTime.TryParseExact((e.Time ?? "").Trim(), "H:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) continue;
                DateTime start = now.Date + t.TimeOfDay;
                DateTime end = start.AddMinutes(Math.Max(0, e.Duration));
                list.Add(new TodayEvent { Event = e, Start = start, Kind = now >= end ? "done" : now >= start ? "live" : "" });
            }
            list.Sort((a, b) => a.Start.CompareTo(b.Start));
            var next = list.FirstOrDefault(x => x.Start > now);
            if (next != null) next.IsNext = true;
            return list;
        }

        /// <summary>The events that start within leadMinutes, are not muted and were not yet
        /// reminded of today; each one returned is added to <paramref name="reminded"/>.</summary>
        public static List<TodayEvent> DueReminders(IEnumerable<TodayEvent> today, DateTime now, int leadMinutes,
            ICollection<string> muted, ISet<string> reminded)
        {
            var due = new List<TodayEvent>();
            foreach (var t in today)
            {
                double minutes = (t.Start - now).TotalMinutes;
                if (minutes < 0 || minutes > leadMinutes) continue;
                if (muted != null && muted.Contains(t.Event.Key)) continue;
                if (!reminded.Add(t.Event.Key + "|" + now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture))) continue;
                due.Add(t);
            }
            return due;
        }
    }

    /// <summary>An event on today's schedule.</summary>
    internal sealed class TodayEvent
    {
        public LauncherEvent Event;
        public DateTime Start;
        /// <summary>"done" once the event has ended, "live" while it runs, else empty.</summary>
        public string Kind;
        /// <summary>The first event still to come.</summary>
        public bool IsNext;
    }
}
