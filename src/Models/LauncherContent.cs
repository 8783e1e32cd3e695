/*
 * Data contracts for launcher content read from JSON: announcement text and URLs, a set of
 * external links, video entries and scheduled events. Each member maps to a lowercase JSON name.
 * EmitDefaultValue = false means null strings and lists, and a zero Duration, are left out when an
 * instance is serialized. LauncherEvent adds a computed Key that is not part of the contract.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Perfect_World_Launcher.Models
{
    [DataContract]
    public class LauncherContent
    {
        [DataMember(Name = "announcement", EmitDefaultValue = false)]
        public string Announcement { get; set; }

        [DataMember(Name = "announcementUrl", EmitDefaultValue = false)]
        public string AnnouncementUrl { get; set; }

        [DataMember(Name = "onlineUrl", EmitDefaultValue = false)]
        public string OnlineUrl { get; set; }

        [DataMember(Name = "manifestUrl", EmitDefaultValue = false)]
        public string ManifestUrl { get; set; }

        [DataMember(Name = "clanIconsUrl", EmitDefaultValue = false)]
        public string ClanIconsUrl { get; set; }

        /// <summary>
        /// Links is a nested object. When the JSON omits it, Links stays null, so readers must
        /// check it before reading any link.
        /// </summary>
        [DataMember(Name = "links", EmitDefaultValue = false)]
        public LauncherLinks Links { get; set; }

        /// <summary>
        /// Videos and Events are lists of nested contracts, and either may be null when the JSON
        /// omits it.
        /// </summary>
        [DataMember(Name = "videos", EmitDefaultValue = false)]
        public List<LauncherVideo> Videos { get; set; }

        [DataMember(Name = "events", EmitDefaultValue = false)]
        public List<LauncherEvent> Events { get; set; }
    }

    [DataContract]
    public class LauncherLinks
    {
        [DataMember(Name = "site", EmitDefaultValue = false)]
        public string Site { get; set; }

        [DataMember(Name = "cabinet", EmitDefaultValue = false)]
        public string Cabinet { get; set; }

        [DataMember(Name = "forum", EmitDefaultValue = false)]
        public string Forum { get; set; }

        [DataMember(Name = "discord", EmitDefaultValue = false)]
        public string Discord { get; set; }

        [DataMember(Name = "telegram", EmitDefaultValue = false)]
        public string Telegram { get; set; }

        [DataMember(Name = "tiktok", EmitDefaultValue = false)]
        public string TikTok { get; set; }

        [DataMember(Name = "instagram", EmitDefaultValue = false)]
        public string Instagram { get; set; }

        [DataMember(Name = "youtube", EmitDefaultValue = false)]
        public string YouTube { get; set; }

        /// <summary>
        /// This is a single string, separate from the top-level Videos list of LauncherVideo
        /// entries.
        /// </summary>
        [DataMember(Name = "videos", EmitDefaultValue = false)]
        public string Videos { get; set; }
    }

    [DataContract]
    public class LauncherVideo
    {
        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string Url { get; set; }

        [DataMember(Name = "title", EmitDefaultValue = false)]
        public string Title { get; set; }

        [DataMember(Name = "author", EmitDefaultValue = false)]
        public string Author { get; set; }

        [DataMember(Name = "date", EmitDefaultValue = false)]
        public string Date { get; set; }

        [DataMember(Name = "thumb", EmitDefaultValue = false)]
        public string Thumb { get; set; }
    }

    [DataContract]
    public class LauncherEvent
    {
        [DataMember(Name = "id", EmitDefaultValue = false)]
        public string Id { get; set; }

        [DataMember(Name = "name", EmitDefaultValue = false)]
        public string Name { get; set; }

        [DataMember(Name = "place", EmitDefaultValue = false)]
        public string Place { get; set; }

        [DataMember(Name = "icon", EmitDefaultValue = false)]
        public string Icon { get; set; }

        /// <summary>
        /// Time and Date are kept as raw strings, with no parsing or format check here.
        /// </summary>
        [DataMember(Name = "time", EmitDefaultValue = false)]
        public string Time { get; set; }

        [DataMember(Name = "date", EmitDefaultValue = false)]
        public string Date { get; set; }

        /// <summary>
        /// Day numbers are stored as given, with no range check.
        /// </summary>
        [DataMember(Name = "days", EmitDefaultValue = false)]
        public List<int> Days { get; set; }

        /// <summary>
        /// Zero is omitted on output, and a missing value reads back as zero.
        /// </summary>
        [DataMember(Name = "duration", EmitDefaultValue = false)]
        public int Duration { get; set; }

        /// <summary>
        /// Id when present, otherwise name plus time.
        /// </summary>
        public string Key
        {
            // A non-blank Id wins and is trimmed, so " e1 " gives "e1". A blank or whitespace Id
            // falls back to Name@Time: Name "Boss" and Time "20:00" give "Boss@20:00". With both
            // null the key is "@", so all such events share one key.
            get { return !string.IsNullOrWhiteSpace(Id) ? Id.Trim() : ((Name ?? "") + "@" + (Time ?? "")).Trim(); }
        }
    }
}
