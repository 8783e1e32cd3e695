using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Perfect_World_Launcher.Storage
{
    /// <summary>
    /// In-memory verification cache (<c>installed.version</c>): key - fingerprint of
    /// the file relative path and, for pck, the <c>entryPath</c> inside it; value - a
    /// prefix of the SHA-256 of the content, size and mtime of the source file. Lets
    /// us skip recomputing SHA-256 every time we re-check an installation when
    /// (size, mtime) are unchanged.
    ///
    /// Layout in <c>installed.version</c>:
    /// <code>
    /// c=&lt;16-hex key&gt; &lt;16-hex sha prefix&gt; &lt;16-hex size&gt; &lt;16-hex mtimeUtcTicks&gt;
    /// </code>
    /// Only the first 16 hex digits of the SHA-256 are stored.
    /// </summary>
    public sealed class VerifyCache
    {
        /// <summary>
        /// ShaPrefix is compared against the first 16 hex digits of a fresh SHA-256; a Size or
        /// MTimeTicks mismatch means the file must be hashed again.
        /// </summary>
        public sealed class Entry
        {
            public string ShaPrefix;   // 16 hex chars lowercase
            public long Size;
            public long MTimeTicks;
        }

        private readonly Dictionary<string, Entry> _map = new Dictionary<string, Entry>(StringComparer.Ordinal);
        private readonly object _lock = new object();

        public const string LinePrefix = "c=";
        private const int FieldHexLen = 16;

        /// <summary>
        /// Key of a loose file: fingerprint of its relative path, normalized to
        /// forward slashes, lowercase, no leading slash.
        /// </summary>
        public static string LooseKey(string installRelativePath)
        {
            // The "L" and "P" tags and the \x01 separator keep loose-file and pck keys apart even
            // when their paths concatenate to the same text.
            return Fingerprint("L\x01" + Normalize(installRelativePath));
        }

        /// <summary>
        /// pck key: pckRelativePath + entryPath (both normalized).
        /// </summary>
        public static string PckKey(string pckRelativePath, string entry)
        {
            return Fingerprint("P\x01" + Normalize(pckRelativePath) + "\x01" + Normalize(entry));
        }

        /// <summary>
        /// Null and empty both normalise to "", so they give the same key. Lowercasing makes keys
        /// case-insensitive, as Windows paths are.
        /// </summary>
        private static string Normalize(string p)
        {
            if (string.IsNullOrEmpty(p)) return string.Empty;
            string s = p.Replace('\\', '/').Trim().TrimStart('/');
            return s.ToLowerInvariant();
        }

        /// <summary>
        /// Compressed 16-hex fingerprint of a UTF-8 string — the first 8 bytes of
        /// its SHA-256, mapping logical keys (paths and separators) to a stable
        /// 64-bit key space.
        /// </summary>
        private static string Fingerprint(string raw)
        {
            // Eight hash bytes become 16 lowercase hex characters, which matches the field width
            // that LoadFromLines requires.
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(raw ?? string.Empty));
                var sb = new StringBuilder(FieldHexLen);
                for (int i = 0; i < FieldHexLen / 2; i++) sb.Append(hash[i].ToString("x2"));
                return sb.ToString();
            }
        }

        public bool TryGet(string key, out Entry entry)
        {
            lock (_lock) { return _map.TryGetValue(key, out entry); }
        }

        public void Set(string key, string sha256, long size, long mtimeTicks)
        {
            if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(sha256)) return;
            // Shorter hashes are silently ignored; only the first 16 characters are kept,
            // lowercased, so stored prefixes compare ordinally.
            if (sha256.Length < FieldHexLen) return;
            lock (_lock)
            {
                _map[key] = new Entry
                {
                    ShaPrefix = sha256.Substring(0, FieldHexLen).ToLowerInvariant(),
                    Size = size,
                    MTimeTicks = mtimeTicks,
                };
            }
        }

        public void Remove(string key)
        {
            lock (_lock) { _map.Remove(key); }
        }

        /// <summary>
        /// Removes every key not in validKeys; an empty set clears the cache, while null leaves it
        /// unchanged.
        /// </summary>
        public void PruneTo(HashSet<string> validKeys)
        {
            if (validKeys == null) return;
            lock (_lock)
            {
                var dead = new List<string>();
                foreach (var kv in _map)
                    if (!validKeys.Contains(kv.Key)) dead.Add(kv.Key);
                foreach (var k in dead) _map.Remove(k);
            }
        }

        public int Count { get { lock (_lock) { return _map.Count; } } }

        public void LoadFromLines(IEnumerable<string> lines)
        {
            if (lines == null) return;
            lock (_lock)
            {
                // A load replaces the whole map. Malformed lines are skipped rather than failing,
                // and a repeated key keeps the last line seen.
                _map.Clear();
                foreach (var raw in lines)
                {
                    if (raw == null) continue;
                    string t = raw.Trim();
                    if (t.Length == 0 || t[0] == '#') continue;
                    if (!t.StartsWith(LinePrefix, StringComparison.Ordinal)) continue;
                    // Splits on single spaces, so a double space yields an empty field and the
                    // line is rejected by the count or length check.
                    string[] f = t.Substring(LinePrefix.Length).Split(' ');
                    if (f.Length != 4) continue;
                    if (f[0].Length != FieldHexLen || f[1].Length != FieldHexLen
                        || f[2].Length != FieldHexLen || f[3].Length != FieldHexLen) continue;
                    ulong size, mt;
                    if (!ulong.TryParse(f[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out size)) continue;
                    if (!ulong.TryParse(f[3], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out mt)) continue;
                    // Size and mtime are stored as ulong hex and cast back, so negative values
                    // survive a save and load unchanged. ShaPrefix keeps the case found in the
                    // file.
                    _map[f[0]] = new Entry
                    {
                        ShaPrefix = f[1],
                        Size = (long)size,
                        MTimeTicks = (long)mt,
                    };
                }
            }
        }

        public void AppendTo(StringBuilder sb)
        {
            if (sb == null) return;
            lock (_lock)
            {
                foreach (var kv in _map)
                {
                    Entry v = kv.Value;
                    // Every field is fixed at 16 hex characters, so LoadFromLines accepts each
                    // line this writes.
                    sb.Append(LinePrefix)
                      .Append(kv.Key).Append(' ')
                      .Append(v.ShaPrefix).Append(' ')
                      .Append(((ulong)v.Size).ToString("x16", CultureInfo.InvariantCulture)).Append(' ')
                      .Append(((ulong)v.MTimeTicks).ToString("x16", CultureInfo.InvariantCulture)).Append('\n');
                }
            }
        }
    }
}
