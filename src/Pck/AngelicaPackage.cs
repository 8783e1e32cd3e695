/*
 * Opens a game package archive that may be split into a primary file and a .pkx continuation,
 * finds its trailer, header and file directory, and then serves lookups by path and extraction of
 * entry bytes. Open wraps the file in a SplitPackageReader, and Read/TryRead try trailer
 * positions, layouts, header shifts and known key sets in a fixed order until one combination
 * yields a consistent directory. TryReadEntries turns each directory record into an entry, and the
 * constructor indexes the entries by normalized path. ExtractEntry removes the per-file layers in
 * order: file XOR, then word decryption, then inflate when Length exceeds CompressedLength. The
 * package owns the reader and disposes it.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using System.Text;

namespace Perfect_World_Launcher.Pck
{
    public sealed class AngelicaPackage : IDisposable
    {
        /// <summary>
        /// Size of the optional prefix at file offset 0: three little-endian uints, read by
        /// GetMetadataEndCandidates and again by TryRead.
        /// </summary>
        internal const int SafeHeaderSize = 12;
        /// <summary>
        /// Width of the zero-terminated path field at the start of every decoded directory record;
        /// in the game layout the file offset field starts right after it.
        /// </summary>
        internal const int FileNameSize = 260;
        internal const uint SafeTag1 = 1305093103u;
        internal const uint SafeTag2 = 1453361591u;
        /// <summary>
        /// High bit of header Flags; when set, ExtractEntry runs DecryptInPlace over each extracted
        /// slice.
        /// </summary>
        internal const uint EncryptFlag = 0x80000000u;
        internal const uint DirXorFlag = 0x40u;  // dir content XOR layer
        internal const uint FileXorFlag = 0x20u; // per-file content XOR layer

        /// <summary>
        /// Code page 936 is used to decode entry names and to hash paths in FileSeed, and its
        /// CodePage number also seeds UnmaskKeyBlob, so changing this encoding changes key
        /// unmasking as well as names.
        /// </summary>
        internal static readonly Encoding PathEncoding = Encoding.GetEncoding(936);

        /// <summary>
        /// Header of 0x114 bytes with an extra word at 8 (DisabledOffset), so its later fields sit
        /// 4 bytes further than in the game layout; decoded directory records must be exactly 0x120
        /// bytes; versions 0x20002 and 0x20003 are accepted.
        /// </summary>
        private static readonly PackageLayout FilePackageLayout = new PackageLayout
        {
            HeaderSize = 0x114,
            EntrySize = 0x120,
            AlternateEntrySize = null,
            Versions = new[] { 0x20002u, 0x20003u },
            EntryOffsetFieldOffset = 0x0C,
            FlagsFieldOffset = 0x10,
            DescriptionOffset = 0x14,
            DescriptionLength = 0xFC,
            GuardByte1Offset = 0x110,
            FileOffsetFieldOffset = 0x10C,
            FileLengthFieldOffset = 0x110,
            FileCompressedLengthFieldOffset = 0x114,
            IsFileLayout = true
        };
        /// <summary>
        /// Header of 0x110 bytes; decoded directory records may be 0x114 or 0x110 bytes, and
        /// TryParseFileEntry tries both sizes in that order. Only version 0x20002 is accepted.
        /// </summary>
        private static readonly PackageLayout GamePackageLayout = new PackageLayout
        {
            HeaderSize = 0x110,
            EntrySize = 0x114,
            AlternateEntrySize = 0x110,
            Versions = new[] { 0x20002u },
            EntryOffsetFieldOffset = 8,
            FlagsFieldOffset = 0x0C,
            DescriptionOffset = 0x10,
            DescriptionLength = 0xFC,
            GuardByte1Offset = 0x10C,
            FileOffsetFieldOffset = FileNameSize,
            FileLengthFieldOffset = 0x108,
            FileCompressedLengthFieldOffset = 0x10C,
            IsFileLayout = false
        };
        /// <summary>
        /// Extra distances from the trailer end back to the header start, tried after the layout's
        /// natural shift of HeaderSize + 8.
        /// </summary>
        private static readonly int[] AdditionalMetadataShifts = new[] { 40578 };

        /// <summary>
        /// Fields decoded by ReadHeader from the raw header bytes; EntryOffset is EntryOffsetMasked
        /// XORed with the FtoKey of the key set being tried.
        /// </summary>
        public sealed class AngelicaPackageHeader
        {
            public uint GuardByte0;
            public uint Version;
            /// <summary>
            /// Read only for the file layout; stays 0 for the game layout.
            /// </summary>
            public uint DisabledOffset;
            public uint EntryOffsetMasked;
            public uint EntryOffset;
            public uint Flags;
            public string Description;
            public uint GuardByte1;

            public bool IsEncrypted { get { return (Flags & EncryptFlag) != 0; } }
        }

        /// <summary>
        /// One candidate key set. TryRead tries each entry of KnownKeys in order, and the first
        /// whose guard words match and whose directory parses completely becomes the package's
        /// Algorithm.
        /// </summary>
        public sealed class ProtectionKeys
        {
            public readonly string Name;
            /// <summary>
            /// Key1 and CheckKey unmask the two size words in front of each directory record.
            /// </summary>
            public readonly uint Key1;
            public readonly uint CheckKey;
            /// <summary>
            /// XORed with the header's masked entry-offset field to get the directory start.
            /// </summary>
            public readonly uint FtoKey;
            /// <summary>
            /// Both guard values must equal the header words at offset 0 and at GuardByte1Offset.
            /// </summary>
            public readonly uint GuardByte0;
            public readonly uint GuardByte1;
            public readonly uint SafeTag1;
            public readonly uint SafeTag2;

            public ProtectionKeys(string name, uint key1, uint checkKey, uint ftoKey, uint guardByte0, uint guardByte1, uint safeTag1, uint safeTag2)
            {
                this.Name = name;
                this.Key1 = key1;
                this.CheckKey = checkKey;
                this.FtoKey = ftoKey;
                this.GuardByte0 = guardByte0;
                this.GuardByte1 = guardByte1;
                this.SafeTag1 = safeTag1;
                this.SafeTag2 = safeTag2;
            }
        }

        /// <summary>
        /// The key table is unmasked once, on first use by TryRead; Lazy with a factory uses its
        /// thread-safe default mode, so concurrent first opens build it only once.
        /// </summary>
        private static readonly Lazy<ProtectionKeys[]> KnownKeys = new Lazy<ProtectionKeys[]>(BuildKnownKeys);

        // Key table, masked at rest and unmasked by UnmaskKeyBlob.
        private const string ProtectedKeyBlob = "aw7p72LV9pU9FTMwx+0dQSWLGOq6OgI3ITORwVO25DGiKgHS84vaObo3KFsB49LfEsp8qTG+F2nzZg9ThfkVSTQd1d8l3P1sIceLi23MRaUTPw2Pb71zkL2i7fS0N1+7QJSpmF7tsrKhZxoeqwrC/aMKPVpbVxplmVZUyEn0A/weiqpPB22TJkHxn0w=";

        // Directory data XOR keystream. Symmetric: encoding == decoding. Applied on the
        // raw compressed slice, before decompress. Key derivation:
        //   seed = (DirBase ^ DirSalt1) ^ RotL(CompSize * 0x9E3779B1, 7)
        //          ^ RotL((Index+1) * 0x85EBCA77, 13) ^ DirSalt2, guarded so seed != 0.
        internal static void ApplyDirectoryKeystream(byte[] buffer, uint dirBaseOffset, uint index, uint compSize)
        {
            // A 32-bit xorshift (13/17/5) stepped before every byte, so even the first byte uses
            // an advanced state; only the low 8 bits are XORed in, and running it again with the
            // same arguments restores the input.
            uint state = DirSeed(dirBaseOffset, index, compSize);
            int len = buffer.Length;
            for (int i = 0; i < len; i++)
            {
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
                buffer[i] ^= (byte)(state & 0xFF);
            }
        }

        // XorShift64 keystream (13/7/17), seed = FNV-1a(path) mixed with Offset, Length and FileSalt.
        internal static void ApplyFileKeystream(byte[] buffer, string path, uint offset, uint length)
        {
            ulong state = FileSeed(path, offset, length);
            int len = buffer.Length;
            for (int i = 0; i < len; i++)
            {
                // The state is stepped before each byte, and the low 8 bits are XORed into it.
                // Decoding needs the same path, offset and Length that were used when encoding;
                // ExtractEntry passes the entry's uncompressed Length even though the buffer holds
                // the stored slice.
                state ^= state << 13;
                state ^= state >> 7;
                state ^= state << 17;
                buffer[i] ^= (byte)(state & 0xFFUL);
            }
        }

        private const uint DirSalt1 = 1305093103u;
        private const uint DirSalt2 = 1453361591u;
        private const ulong FileSalt = 8868980338939693393UL;
        private const ulong FnvOffsetBasis = 14695981039346656037UL;
        private const ulong FnvPrime = 1099511628211UL;

        /// <summary>
        /// Callers pass rotation counts between 3 and 13.
        /// </summary>
        private static uint RotL32(uint x, int r) { return (x << r) | (x >> (32 - r)); }

        /// <summary>
        /// Mixes the directory start, the record index and the record size into a 32-bit seed; in
        /// the default unchecked context the products wrap modulo 2^32. Index + 1 keeps record 0
        /// from zeroing its term.
        /// </summary>
        private static uint DirSeed(uint dirBaseOffset, uint index, uint compSize)
        {
            uint seed = dirBaseOffset ^ DirSalt1;
            seed ^= RotL32(compSize * 0x9E3779B1u, 7);
            seed ^= RotL32((index + 1u) * 0x85EBCA77u, 13);
            seed ^= DirSalt2;
            // An all-zero xorshift state only ever produces zero, which would leave the data
            // unchanged, so a fixed nonzero seed replaces it.
            if (seed == 0) seed = 0xA5A5A5A5u;
            return seed;
        }

        /// <summary>
        /// FNV-1a over the code page 936 bytes of the path, with ASCII A–Z lowered, so "Data\A.txt"
        /// and "data\a.txt" seed identically. A null or empty path hashes to the offset basis
        /// alone. The lowering applies to any byte in 65..90, including the second byte of a
        /// double-byte character.
        /// </summary>
        private static ulong FileSeed(string path, uint offset, uint length)
        {
            ulong h = FnvOffsetBasis;
            if (!string.IsNullOrEmpty(path))
            {
                byte[] pb = PathEncoding.GetBytes(path);
                for (int i = 0; i < pb.Length; i++)
                {
                    byte b = pb[i];
                    if (b >= 65 && b <= 90) b += 32; // 'A'-'Z' alpha-case-insensitive
                    h ^= b;
                    h *= FnvPrime;
                }
            }
            ulong seed = h;
            // Offset and length are widened to 64 bits before multiplying, so their full 32-bit
            // values reach the seed.
            seed ^= (ulong)offset * 0x9E3779B97F4A7C15UL;
            seed ^= (ulong)length * 13787848793156543929UL;
            seed ^= FileSalt;
            // Same zero-state guard as DirSeed: a zero xorshift state would produce a keystream of
            // zeros.
            if (seed == 0) seed = 11936128518282651045UL;
            return seed;
        }

        /// <summary>
        /// Offset is an absolute position in the combined primary-plus-.pkx address space. Length
        /// is the uncompressed size and CompressedLength the stored size; TryParseFileEntry forces
        /// CompressedLength to 0 when Length is 0, and to Length when it was stored as 0.
        /// </summary>
        public sealed class AngelicaFileEntry
        {
            public readonly string Path;
            public readonly uint Offset;
            public readonly uint Length;
            public readonly uint CompressedLength;

            public AngelicaFileEntry(string path, uint offset, uint length, uint compressedLength)
            {
                this.Path = path;
                this.Offset = offset;
                this.Length = length;
                this.CompressedLength = compressedLength;
            }
        }

        /// <summary>
        /// Each *Offset field is a byte position inside the raw header or inside a decoded
        /// directory record.
        /// </summary>
        internal sealed class PackageLayout
        {
            public int HeaderSize;
            public int EntrySize;
            public int? AlternateEntrySize;
            public uint[] Versions;
            public int EntryOffsetFieldOffset;
            public int FlagsFieldOffset;
            public int DescriptionOffset;
            public int DescriptionLength;
            public int GuardByte1Offset;
            public int FileOffsetFieldOffset;
            public int FileLengthFieldOffset;
            public int FileCompressedLengthFieldOffset;
            public bool IsFileLayout;
        }

        private readonly SplitPackageReader _reader;
        /// <summary>
        /// Keys come from NormalizeLookupPath and compare OrdinalIgnoreCase, so lookups ignore
        /// case, slash direction, surrounding spaces and leading backslashes.
        /// </summary>
        private readonly Dictionary<string, AngelicaFileEntry> _byPath;

        public AngelicaPackageHeader Header { get; private set; }
        public IReadOnlyList<AngelicaFileEntry> Entries { get; private set; }
        public ProtectionKeys Algorithm { get; private set; }
        /// <summary>
        /// Diagnostic values that TryRead sets right after construction; they describe the
        /// combination of trailer end, header position and layout that succeeded.
        /// </summary>
        internal PackageLayout LayoutInfo { get; private set; }
        internal long MetadataEndOffset { get; private set; }
        internal long HeaderOffset { get; private set; }
        /// <summary>
        /// True only when the prefix's first word equals SafeTag1 and its second word equals the
        /// trailer end that was used.
        /// </summary>
        internal bool HasSafeHeader { get; private set; }
        internal int FileCount { get; private set; }

        private AngelicaPackage(SplitPackageReader reader, AngelicaPackageHeader header, IReadOnlyList<AngelicaFileEntry> entries, ProtectionKeys algorithm)
        {
            _reader = reader;
            Header = header;
            Entries = entries;
            Algorithm = algorithm;
            _byPath = new Dictionary<string, AngelicaFileEntry>(entries.Count, StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < entries.Count; i++)
            {
                string key = NormalizeLookupPath(entries[i].Path);
                // The indexer lets a later entry with the same normalized path replace an earlier
                // one without throwing, while Entries still keeps both.
                _byPath[key] = entries[i];
            }
        }

        public void Dispose()
        {
            if (_reader != null) _reader.Dispose();
        }

        /// <summary>
        /// A .pkx sibling of the given path is picked up automatically. If no combination parses,
        /// InvalidDataException is thrown; on any failure the reader is disposed here, and on
        /// success the returned package takes ownership of it.
        /// </summary>
        public static AngelicaPackage Open(string path)
        {
            var reader = new SplitPackageReader(path);
            try
            {
                return Read(reader);
            }
            catch
            {
                reader.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The lookup path is normalized the same way as stored paths, so "/Textures/A.dds" finds
        /// an entry stored as "textures\a.dds".
        /// </summary>
        public bool TryGetEntry(string lookupPath, out AngelicaFileEntry entry)
        {
            return _byPath.TryGetValue(NormalizeLookupPath(lookupPath), out entry);
        }

        public byte[] ExtractEntry(AngelicaFileEntry entry)
        {
            if (entry.Length == 0)
            {
                return new byte[0];
            }

            // Reads the smaller of the two sizes: Length 5000 with CompressedLength 1200 reads
            // 1200 bytes and inflates them, while Length 300 with CompressedLength 300 reads 300
            // bytes that are returned as they are.
            uint read = entry.Length <= entry.CompressedLength ? entry.Length : entry.CompressedLength;
            // The checked cast makes a slice over int.MaxValue throw OverflowException instead of
            // becoming a negative count.
            byte[] buffer = _reader.ReadBytes(entry.Offset, checked((int)read));
            // Per-file XOR layer (symmetric), removed before decrypt/decompress.
            if ((Header.Flags & FileXorFlag) != 0)
            {
                // The seed uses entry.Length, not buffer.Length, so it must match what was used
                // when the file was written.
                ApplyFileKeystream(buffer, entry.Path, entry.Offset, entry.Length);
            }
            // The decryption key depends on the slice length, so the buffer must be exactly the
            // stored slice; 1–3 trailing bytes beyond a multiple of 4 are left as they are.
            DecryptInPlace(buffer, buffer.Length, Header.IsEncrypted);

            // Compression is inferred only from the sizes; no flag marks it.
            if (entry.Length > entry.CompressedLength)
            {
                byte[] inflated;
                // The zlib-wrapped form is tried first, then raw deflate. The inflated size is not
                // compared with Length here.
                if (TryDecompress(buffer, true, out inflated) || TryDecompress(buffer, false, out inflated))
                {
                    return inflated;
                }
                throw new InvalidDataException("Failed to decompress pck entry: " + entry.Path);
            }

            return buffer;
        }

        public string ComputeEntrySha256(AngelicaFileEntry entry)
        {
            return ComputeEntrySha256(entry, null);
        }

        /// <summary>
        /// The whole entry is extracted into memory first and then hashed in 1 MiB chunks, so
        /// onRead reports bytes hashed per chunk rather than bytes read from disk. For an empty
        /// entry the loop is skipped and onRead is never called.
        /// </summary>
        public string ComputeEntrySha256(AngelicaFileEntry entry, Action<int> onRead)
        {
            byte[] bytes = ExtractEntry(entry);
            using (SHA256 sha = SHA256.Create())
            {
                int offset = 0;
                while (offset < bytes.Length)
                {
                    int count = Math.Min(1048576, bytes.Length - offset);
                    sha.TransformBlock(bytes, offset, count, null, 0);
                    if (onRead != null) onRead(count);
                    offset += count;
                }
                // Finalizing with an empty block is required before Hash becomes available.
                sha.TransformFinalBlock(new byte[0], 0, 0);
                var sb = new StringBuilder(sha.Hash.Length * 2);
                for (int i = 0; i < sha.Hash.Length; i++)
                {
                    // "x2" yields a 64-character lowercase hex string.
                    sb.Append(sha.Hash[i].ToString("x2"));
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Search order: trailer-end candidates in ascending order; for each of them the game
        /// layout before the file layout, and for each layout the natural shift before the extra
        /// ones. The first success wins. For a plain file of length L with no usable prefix, the
        /// header is first read at L - 0x118.
        /// </summary>
        private static AngelicaPackage Read(SplitPackageReader reader)
        {
            foreach (long metadataEndOffset in GetMetadataEndCandidates(reader))
            {
                foreach (int metadataShift in GetMetadataShiftCandidates(GamePackageLayout))
                {
                    AngelicaPackage package;
                    if (TryRead(reader, metadataEndOffset, metadataShift, GamePackageLayout, out package))
                    {
                        return package;
                    }
                }
                foreach (int metadataShift in GetMetadataShiftCandidates(FilePackageLayout))
                {
                    AngelicaPackage package;
                    if (TryRead(reader, metadataEndOffset, metadataShift, FilePackageLayout, out package))
                    {
                        return package;
                    }
                }
            }

            throw new InvalidDataException("Cannot read Angelica package header.");
        }

        /// <summary>
        /// The trailer is the 8 bytes just before metadataEndOffset: an int32 file count, then a
        /// uint32 version. The header sits metadataShift bytes before the end.
        /// </summary>
        private static bool TryRead(SplitPackageReader reader, long metadataEndOffset, int metadataShift, PackageLayout layout, out AngelicaPackage package)
        {
            package = null;
            // The shift must at least cover the header plus the trailer, and the end must be at
            // least the shift, so headerOffset cannot go negative.
            if (metadataShift < layout.HeaderSize + 8 || metadataEndOffset < metadataShift)
            {
                return false;
            }

            uint version = reader.ReadUInt32(metadataEndOffset - 4);
            bool versionOk = false;
            for (int i = 0; i < layout.Versions.Length; i++)
            {
                if (layout.Versions[i] == version)
                {
                    versionOk = true;
                    break;
                }
            }
            if (!versionOk)
            {
                return false;
            }

            // Negative counts are rejected; a count of 0 is accepted and gives an empty package.
            int fileCount = reader.ReadInt32(metadataEndOffset - 8);
            if (fileCount < 0)
            {
                return false;
            }

            // With an end of 0x10000 and the game shift of 0x118, the header is at 0xFEE8 and runs
            // to 0xFFF8, where the count sits, followed by the version at 0xFFFC.
            long headerOffset = metadataEndOffset - metadataShift;
            byte[] rawHeader = reader.ReadBytes(headerOffset, layout.HeaderSize);
            // The same raw bytes are re-decoded for every key set, because only FtoKey and the
            // guard values differ between them.
            foreach (ProtectionKeys keys in KnownKeys.Value)
            {
                AngelicaPackageHeader candidateHeader = ReadHeader(rawHeader, layout, keys);
                if (!IsHeaderMatch(candidateHeader, keys))
                {
                    continue;
                }

                IReadOnlyList<AngelicaFileEntry> candidateEntries;
                // A directory that fails to parse moves on to the next key set instead of failing
                // the whole read.
                if (!TryReadEntries(reader, candidateHeader, headerOffset, fileCount, layout, keys, out candidateEntries))
                {
                    continue;
                }

                package = new AngelicaPackage(reader, candidateHeader, candidateEntries, keys);
                package.LayoutInfo = layout;
                package.MetadataEndOffset = metadataEndOffset;
                package.HeaderOffset = headerOffset;
                package.FileCount = fileCount;
                // The prefix check is repeated here only to set HasSafeHeader; it does not affect
                // which candidate is accepted.
                if (reader.Length >= SafeHeaderSize)
                {
                    byte[] sh = reader.ReadBytes(0, SafeHeaderSize);
                    uint t1 = ReadU32LE(sh, 0), t2 = ReadU32LE(sh, 4);
                    package.HasSafeHeader = (t1 == SafeTag1 && t2 == (uint)metadataEndOffset);
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Collects up to three possible trailer ends: the uint at offset 4, the second prefix word
        /// when the first equals SafeTag1, and the total length. SortedSet removes duplicates and
        /// yields them in ascending order.
        /// </summary>
        private static IEnumerable<long> GetMetadataEndCandidates(SplitPackageReader reader)
        {
            SortedSet<long> candidates = new SortedSet<long>();
            if (reader.Length >= 8)
            {
                // A 32-bit field, so this candidate can never point past 4 GiB.
                uint legacyEnd = reader.ReadUInt32(4);
                if (legacyEnd > 0 && legacyEnd <= reader.Length)
                {
                    candidates.Add(legacyEnd);
                }
            }
            if (reader.Length >= SafeHeaderSize)
            {
                byte[] safeHeader = reader.ReadBytes(0, SafeHeaderSize);
                uint metadataEnd = ReadU32LE(safeHeader, 0);
                uint safeEnd = ReadU32LE(safeHeader, 4);
                uint safeTag = ReadU32LE(safeHeader, 8);
                if (metadataEnd == SafeTag1 && safeEnd > 0 && safeEnd <= reader.Length)
                {
                    candidates.Add(safeEnd);
                }
                else if (metadataEnd == SafeTag1 && safeTag == SafeTag2 && safeEnd > 0 && safeEnd <= reader.Length)
                {
                    candidates.Add(safeEnd);
                }
            }
            // The combined length of both parts is always included as the last resort.
            candidates.Add(reader.Length);
            return candidates;
        }

        /// <summary>
        /// The natural shift is HeaderSize plus the 4-byte count and the 4-byte version; extra
        /// shifts equal to it are not yielded twice.
        /// </summary>
        private static IEnumerable<int> GetMetadataShiftCandidates(PackageLayout layout)
        {
            int primary = layout.HeaderSize + 4 + 4;
            yield return primary;
            for (int i = 0; i < AdditionalMetadataShifts.Length; i++)
            {
                if (AdditionalMetadataShifts[i] != primary)
                {
                    yield return AdditionalMetadataShifts[i];
                }
            }
        }

        /// <summary>
        /// Pure decoding, with no checks; the description is ASCII up to the first zero byte, or
        /// the whole field if it has none.
        /// </summary>
        private static AngelicaPackageHeader ReadHeader(byte[] bytes, PackageLayout layout, ProtectionKeys keys)
        {
            int descLength = layout.DescriptionLength;
            int descOffset = layout.DescriptionOffset;
            int zero = -1;
            for (int i = 0; i < descLength; i++)
            {
                if (bytes[descOffset + i] == 0) { zero = i; break; }
            }
            int descLen = zero >= 0 ? zero : descLength;
            uint entryMasked = ReadU32LE(bytes, layout.EntryOffsetFieldOffset);
            return new AngelicaPackageHeader
            {
                GuardByte0 = ReadU32LE(bytes, 0),
                Version = ReadU32LE(bytes, 4),
                DisabledOffset = layout.IsFileLayout ? ReadU32LE(bytes, 8) : 0u,
                EntryOffsetMasked = entryMasked,
                EntryOffset = entryMasked ^ keys.FtoKey,
                Flags = ReadU32LE(bytes, layout.FlagsFieldOffset),
                Description = Encoding.ASCII.GetString(bytes, descOffset, descLen),
                GuardByte1 = ReadU32LE(bytes, layout.GuardByte1Offset)
            };
        }

        /// <summary>
        /// Accepts the header when both guard words equal the key set's values and the unmasked
        /// entry offset is not 0xFFFFFFFF.
        /// </summary>
        private static bool IsHeaderMatch(AngelicaPackageHeader header, ProtectionKeys keys)
        {
            if (header.GuardByte0 != keys.GuardByte0 || header.GuardByte1 != keys.GuardByte1)
            {
                return false;
            }
            if (header.EntryOffset >= uint.MaxValue)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// The directory lies between EntryOffset and headerOffset. Each record is two masked size
        /// words followed by a body of that size, and the records follow one another with no gaps.
        /// </summary>
        private static bool TryReadEntries(SplitPackageReader reader, AngelicaPackageHeader header, long headerOffset, int fileCount, PackageLayout layout, ProtectionKeys keys, out IReadOnlyList<AngelicaFileEntry> entries)
        {
            entries = null;
            if (fileCount == 0)
            {
                entries = new AngelicaFileEntry[0];
                return true;
            }
            // The directory has to start before the header.
            if ((uint)header.EntryOffset >= headerOffset)
            {
                return false;
            }

            long entryPosition = header.EntryOffset;
            List<AngelicaFileEntry> parsed = new List<AngelicaFileEntry>(fileCount);
            for (int i = 0; i < fileCount; i++)
            {
                if (entryPosition + 8 > headerOffset)
                {
                    return false;
                }
                uint key1 = reader.ReadUInt32(entryPosition);
                uint checkKey = reader.ReadUInt32(entryPosition + 4);
                // Both words encode the same size: if word0 ^ Key1 = 0x90, word1 must equal 0x90 ^
                // CheckKey ^ Key1. A mismatch means wrong keys or a wrong position. The size must
                // be 1..EntrySize, because a body is stored either at its full decoded size or
                // compressed smaller.
                uint compSize = key1 ^ keys.Key1;
                uint xorCheck = (checkKey ^ keys.CheckKey ^ keys.Key1);
                if (compSize != xorCheck || compSize == 0 || compSize > layout.EntrySize)
                {
                    return false;
                }
                // compSize is at most EntrySize here, so the int cast cannot overflow.
                byte[] recordData = reader.ReadBytes(entryPosition + 8, (int)compSize);
                // Directory XOR layer (symmetric), removed before decompress (0x40).
                if ((header.Flags & DirXorFlag) != 0)
                {
                    // The seed uses the unmasked directory start, the record index and the body
                    // size, so the same body placed elsewhere decodes differently.
                    ApplyDirectoryKeystream(recordData, header.EntryOffset, (uint)i, compSize);
                }
                AngelicaFileEntry entry;
                if (!TryParseFileEntry(recordData, compSize, layout, out entry))
                {
                    return false;
                }
                parsed.Add(entry);
                // Advances past the 8-byte size prefix and the body to the next record.
                entryPosition += 8 + compSize;
            }

            long entryEnd = header.EntryOffset;
            for (int i = 0; i < parsed.Count; i++)
            {
                AngelicaFileEntry entry = parsed[i];
                if (entry.Length == 0) continue;
                // Ranges must end before the entry table.
                uint read = entry.Length <= entry.CompressedLength ? entry.Length : entry.CompressedLength;
                // Offset 0x100 with 0x50 bytes to read ends at 0x150, which must not exceed the
                // directory start; the sum is done in long so it cannot wrap.
                if ((long)entry.Offset + read > entryEnd)
                {
                    return false;
                }
            }
            entries = parsed;
            return true;
        }

        /// <summary>
        /// A body equal to the expected size is taken as stored; otherwise it must inflate to
        /// exactly that size. Sizes are tried in order, and the first that yields a named, nonzero
        /// record wins.
        /// </summary>
        private static bool TryParseFileEntry(byte[] recordData, uint compressedLength, PackageLayout layout, out AngelicaFileEntry entry)
        {
            entry = null;
            int[] candidates = layout.AlternateEntrySize.HasValue
                ? new[] { layout.EntrySize, layout.AlternateEntrySize.Value }
                : new[] { layout.EntrySize };
            for (int ci = 0; ci < candidates.Length; ci++)
            {
                int expected = candidates[ci];
                byte[] data;
                if (compressedLength == expected)
                {
                    data = recordData;
                }
                else if (!TryDecompressEntry(recordData, expected, out data))
                {
                    continue;
                }

                int zero = -1;
                for (int i = 0; i < FileNameSize; i++) { if (data[i] == 0) { zero = i; break; } }
                int nameLen = zero >= 0 ? zero : FileNameSize;
                // The name is decoded with code page 936 and trimmed.
                string path = PathEncoding.GetString(data, 0, nameLen).Trim();
                // An empty name rejects this size and moves on to the next one.
                if (string.IsNullOrEmpty(path)) continue;
                path = path.Replace('/', '\\'); // Windows path separator

                uint offset = ReadU32LE(data, layout.FileOffsetFieldOffset);
                uint length = ReadU32LE(data, layout.FileLengthFieldOffset);
                uint compLength = ReadU32LE(data, layout.FileCompressedLengthFieldOffset);
                // A record with offset, length and compressed length all zero is rejected; if no
                // size works, the whole directory fails.
                if (offset == 0 && length == 0 && compLength == 0)
                {
                    continue;
                }
                if (length == 0)
                {
                    compLength = 0;
                }
                else if (compLength == 0)
                {
                    compLength = length;
                }

                entry = new AngelicaFileEntry(path, offset, length, compLength);
                return true;
            }
            return false;
        }

        /// <summary>
        /// Each 4-byte group is read big-endian, its 16-bit halves are swapped, and it is XORed
        /// with a key that depends only on length. For length 8, bytes AA BB CC DD become
        /// 0xCCDDAABB before the XOR.
        /// </summary>
        private static void DecryptInPlace(byte[] buffer, int length, bool encrypted)
        {
            if (!encrypted)
            {
                return;
            }
            uint rollingKey = (uint)(length + 1939341995);
            for (int i = 0; i + 3 < length; i += 4)
            {
                uint word = ((uint)buffer[i] << 24) | ((uint)buffer[i + 1] << 16) | ((uint)buffer[i + 2] << 8) | buffer[i + 3];
                word = (word << 16) | ((word >> 16) & 0xFFFFu);
                word ^= rollingKey;
                buffer[i] = (byte)(word >> 24);
                buffer[i + 1] = (byte)(word >> 16);
                buffer[i + 2] = (byte)(word >> 8);
                buffer[i + 3] = (byte)(word);
            }
        }

        /// <summary>
        /// The inverse of DecryptInPlace: XOR first, then swap the halves, so decrypting an
        /// encrypted buffer of the same length restores it.
        /// </summary>
        internal static void EncryptInPlace(byte[] buffer, int length, bool encrypted)
        {
            if (!encrypted)
            {
                return;
            }
            uint rollingKey = (uint)(length + 1939341995);
            for (int i = 0; i + 3 < length; i += 4)
            {
                uint word = ((uint)buffer[i] << 24) | ((uint)buffer[i + 1] << 16) | ((uint)buffer[i + 2] << 8) | buffer[i + 3];
                word ^= rollingKey;
                word = (word << 16) | ((word >> 16) & 0xFFFFu);
                buffer[i] = (byte)(word >> 24);
                buffer[i + 1] = (byte)(word >> 16);
                buffer[i + 2] = (byte)(word >> 8);
                buffer[i + 3] = (byte)(word);
            }
        }

        /// <summary>
        /// Requiring the exact output size lets TryParseFileEntry reject the wrong size candidates.
        /// </summary>
        private static bool TryDecompressEntry(byte[] data, int expectedLength, out byte[] bytes)
        {
            if (TryDecompress(data, true, out bytes) && bytes.Length == expectedLength)
            {
                return true;
            }
            return TryDecompress(data, false, out bytes) && bytes.Length == expectedLength;
        }

        /// <summary>
        /// With wrap true, the 2-byte zlib header and the 4-byte trailing checksum are skipped, not
        /// checked, so more than 6 bytes are needed. Any exception returns false, so corrupt data
        /// and the wrong mode look the same to callers.
        /// </summary>
        private static bool TryDecompress(byte[] data, bool wrap, out byte[] bytes)
        {
            bytes = null;
            try
            {
                MemoryStream source;
                if (wrap)
                {
                    if (data.Length <= 6)
                    {
                        return false;
                    }
                    source = new MemoryStream(data, 2, data.Length - 6, false);
                }
                else
                {
                    source = new MemoryStream(data, 0, data.Length, false);
                }
                using (MemoryStream ms = source)
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
                using (MemoryStream output = new MemoryStream())
                {
                    byte[] buf = new byte[81920];
                    int n;
                    while ((n = ds.Read(buf, 0, buf.Length)) > 0)
                    {
                        output.Write(buf, 0, n);
                    }
                    bytes = output.ToArray();
                    return true;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Decodes the base64 table, unmasks it in place and reads five consecutive 28-byte
        /// records; the array order is the order TryRead tries them in.
        /// </summary>
        private static ProtectionKeys[] BuildKnownKeys()
        {
            byte[] raw = Convert.FromBase64String(ProtectedKeyBlob);
            UnmaskKeyBlob(raw);
            ProtectionKeys[] keys = new ProtectionKeys[5];
            int off = 0;
            keys[0] = ReadProtectionKeys(raw, ref off, DecodeName(2815620790u, 7));
            keys[1] = ReadProtectionKeys(raw, ref off, DecodeName(2643826066u, 7));
            keys[2] = ReadProtectionKeys(raw, ref off, DecodeName(2330318528u, 13));
            keys[3] = ReadProtectionKeys(raw, ref off, DecodeName(2403663409u, SafeHeaderSize));
            keys[4] = ReadProtectionKeys(raw, ref off, DecodeName(2403663409u, SafeHeaderSize));
            // Clears the unmasked bytes once copied; the values remain in the ProtectionKeys
            // objects.
            Array.Clear(raw, 0, raw.Length);
            return keys;
        }

        /// <summary>
        /// Reads seven little-endian uints and advances offset by 28 for the next record.
        /// </summary>
        private static ProtectionKeys ReadProtectionKeys(byte[] raw, ref int offset, string name)
        {
            uint key1 = ReadU32LE(raw, offset); offset += 4;
            uint check = ReadU32LE(raw, offset); offset += 4;
            uint fto = ReadU32LE(raw, offset); offset += 4;
            uint guard0 = ReadU32LE(raw, offset); offset += 4;
            uint guard1 = ReadU32LE(raw, offset); offset += 4;
            uint safe1 = ReadU32LE(raw, offset); offset += 4;
            uint safe2 = ReadU32LE(raw, offset); offset += 4;
            return new ProtectionKeys(name, key1, check, fto, guard0, guard1, safe1, safe2);
        }

        /// <summary>
        /// XOR keystream: the starting state mixes fixed values with PathEncoding.CodePage, and
        /// each byte mixes in its index, rotates and adds, then takes byte (i &amp; 3) of the
        /// state. Running it twice restores the input.
        /// </summary>
        private static void UnmaskKeyBlob(byte[] raw)
        {
            uint state = 878933700u;
            state ^= RotL32(3831069388u, 11);
            state ^= 0x10000000u;
            state ^= (uint)(PathEncoding.CodePage * 668265261L);
            for (int i = 0; i < raw.Length; i++)
            {
                state ^= (uint)((i + 165) * 2146121005L);
                state = RotL32(state, 5) + 1821285621u;
                raw[i] ^= (byte)((state >> (8 * (i & 3))) & 0xFF);
            }
        }

        /// <summary>
        /// Builds length characters of 7-bit codes; codes below 32 are mapped into 'A'..'Z'.
        /// </summary>
        private static string DecodeName(uint packed, int length)
        {
            char[] chars = new char[length];
            uint state = packed ^ 3285377520u;
            for (int i = 0; i < length; i++)
            {
                state = RotL32(state, 3) + 0x9E3779B9;
                uint code = ((packed >> ((i & 3) * 8)) ^ state) & 0x7Fu;
                chars[i] = (char)(code < 32 ? 65u + (code % 26u) : code);
            }
            return new string(chars);
        }

        /// <summary>
        /// Callers must keep off + 3 within the array, otherwise IndexOutOfRangeException is
        /// thrown.
        /// </summary>
        private static uint ReadU32LE(byte[] b, int off)
        {
            return (uint)(b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24));
        }

        /// <summary>
        /// Case is not folded here; the dictionary's OrdinalIgnoreCase comparer handles it. Null or
        /// empty input gives an empty string.
        /// </summary>
        internal static string NormalizeLookupPath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return string.Empty;
            }
            string n = path.Replace('/', '\\').Trim();
            while (n.Length > 0 && n[0] == '\\')
            {
                n = n.Substring(1);
            }
            return n;
        }
    }

    /// <summary>
    /// Presents the primary file and an optional .pkx file as one address space: offsets below
    /// MaxPrimaryPackageSize read the primary, and offsets from there on read the secondary at
    /// offset minus that boundary.
    /// </summary>
    public sealed class SplitPackageReader : IDisposable
    {
        private const long MaxPrimaryPackageSize = 0x7FFFFF00L;

        private readonly PackagePart _primary;
        private readonly PackagePart _secondary;

        public SplitPackageReader(string primaryPath)
        {
            _primary = PackagePart.Open(primaryPath);
            // "models.pck" becomes "models.pkx"; a missing or empty .pkx is ignored.
            string secondaryPath = Path.ChangeExtension(primaryPath, ".pkx");
            if (!string.IsNullOrEmpty(secondaryPath) && File.Exists(secondaryPath) && new FileInfo(secondaryPath).Length > 0)
            {
                // The primary part is disposed before rethrowing, because a failing constructor
                // leaves the caller nothing to dispose.
                try { _secondary = PackagePart.Open(secondaryPath); }
                catch { _primary.Dispose(); throw; }
            }
        }

        public long Length
        {
            get { return _primary.Length + (_secondary != null ? _secondary.Length : 0); }
        }

        public bool HasSecondaryPart
        {
            get { return _secondary != null; }
        }

        public byte[] ReadBytes(long offset, int length)
        {
            byte[] result = new byte[length];
            ReadAt(offset, result, 0, length);
            return result;
        }

        public uint ReadUInt32(long offset)
        {
            byte[] tmp = new byte[4];
            ReadAt(offset, tmp, 0, 4);
            // Little-endian, like ReadU32LE.
            return (uint)(tmp[0] | (tmp[1] << 8) | (tmp[2] << 16) | (tmp[3] << 24));
        }

        public int ReadInt32(long offset)
        {
            // The bits are reinterpreted, so 0xFFFFFFFF reads as -1, which TryRead rejects as a
            // count.
            return (int)ReadUInt32(offset);
        }

        public void Dispose()
        {
            if (_secondary != null) _secondary.Dispose();
            if (_primary != null) _primary.Dispose();
        }

        /// <summary>
        /// A read may span both parts: at offset boundary - 4 with count 10, 4 bytes come from the
        /// end of the primary and 6 from offset 0 of the secondary.
        /// </summary>
        private void ReadAt(long offset, byte[] destination, int destOffset, int count)
        {
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (count == 0)
            {
                return;
            }

            int remaining = count;
            if (offset < MaxPrimaryPackageSize)
            {
                // The minimum is at most remaining, which is an int, so the cast cannot overflow.
                int primaryCount = (int)Math.Min(remaining, MaxPrimaryPackageSize - offset);
                _primary.Read(offset, destination, destOffset, primaryCount);
                destOffset += primaryCount;
                remaining -= primaryCount;
                offset += primaryCount;
            }

            if (remaining > 0)
            {
                if (_secondary == null)
                {
                    throw new EndOfStreamException("Archive expects a secondary .pkx part but it was not found.");
                }
                _secondary.Read(offset - MaxPrimaryPackageSize, destination, destOffset, remaining);
            }
        }

        /// <summary>
        /// Reads through a read-only memory-mapped view when one can be created, and otherwise
        /// through a FileStream guarded by a lock.
        /// </summary>
        private sealed class PackagePart : IDisposable
        {
            private readonly MemoryMappedFile _mmf;
            private readonly MemoryMappedViewAccessor _view;
            private readonly FileStream _stream;
            /// <summary>
            /// Set only in stream mode; it keeps each Position-then-Read pair together when threads
            /// read at the same time.
            /// </summary>
            private readonly object _streamLock;

            public long Length { get; private set; }

            private PackagePart(MemoryMappedFile mmf, MemoryMappedViewAccessor view, long length)
            {
                _mmf = mmf;
                _view = view;
                Length = length;
            }

            private PackagePart(FileStream stream, long length)
            {
                _stream = stream;
                _streamLock = new object();
                Length = length;
            }

            public static PackagePart Open(string path)
            {
                // The length is captured once here, and every Read checks its bounds against it.
                long length = new FileInfo(path).Length;
                FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, false);
                MemoryMappedFile mmf = null;
                MemoryMappedViewAccessor view = null;
                try
                {
                    // leaveOpen false makes the mapping own fs, so disposing it also closes fs.
                    // Capacity 0 means the file size, so an empty file makes this throw and takes
                    // the fallback.
                    mmf = MemoryMappedFile.CreateFromFile(fs, null, 0,
                        MemoryMappedFileAccess.Read, null,
                        HandleInheritability.None, false);
                    view = mmf.CreateViewAccessor(0, 0, MemoryMappedFileAccess.Read);
                    return new PackagePart(mmf, view, length);
                }
                catch
                {
                    if (view != null) view.Dispose();
                    if (mmf != null) mmf.Dispose();
                    // When mmf was never created, fs is still open and is reused; otherwise
                    // disposing mmf closed it.
                    if (mmf == null)
                    {
                        // fall back to plain stream if MMF creation failed
                        return new PackagePart(fs, length);
                    }
                    // Re-open a fresh stream for the stream-based fallback path
                    fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, false);
                    return new PackagePart(fs, length);
                }
            }

            public void Read(long offset, byte[] destination, int destOffset, int count)
            {
                // Bounds are checked against the length taken at open, before either read path
                // runs.
                if (offset + count > Length)
                {
                    throw new EndOfStreamException("Unexpected end of file while reading archive.");
                }

                if (_view != null)
                {
                    // ReadArray returns how many elements it copied; a short copy is treated as
                    // end of file.
                    int read = _view.ReadArray<byte>(offset, destination, destOffset, count);
                    if (read != count)
                    {
                        throw new EndOfStreamException("Unexpected end of file while reading archive.");
                    }
                    return;
                }

                lock (_streamLock)
                {
                    _stream.Position = offset;
                    int total = 0;
                    while (total < count)
                    {
                        // A FileStream may return fewer bytes than asked for, so the loop
                        // continues until count is reached; a return of 0 means end of file.
                        int read = _stream.Read(destination, destOffset + total, count - total);
                        if (read == 0)
                        {
                            throw new EndOfStreamException("Unexpected end of file while reading archive.");
                        }
                        total += read;
                    }
                }
            }

            public void Dispose()
            {
                // Only one mode is set: view and mapping, or stream; the null checks skip the
                // other.
                if (_view != null) _view.Dispose();
                if (_mmf != null) _mmf.Dispose();
                if (_stream != null) _stream.Dispose();
            }
        }
    }
}
