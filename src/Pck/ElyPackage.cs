/*
 * Reads and rewrites a package whose bytes may span a .pck file and a .pkx continuation, addressed
 * as one logical byte range through the nested Logical class. As the code reads and writes it, the
 * range holds an optional 12-byte record at offset 0 (tag plus end offset), the file data, a run
 * of entry blocks, a 280-byte header and an 8-byte tail (entry count, version) ending at End. Open
 * decodes the tail, header and blocks into Entries and a lookup keyed by normalized name, which
 * ReadStored and Extract then use. WriteOrReplaceEntries first replays any leftover journal, then
 * copies the old index region into a new journal and writes new data over that region. It then
 * appends a rebuilt index and header, truncates, rewrites the offset-0 record and flushes before
 * deleting the journal; RecoverIfNeeded uses that journal to restore the previous index.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Perfect_World_Launcher.Pck
{
    /// <summary>Пакет: файлы .pck и продолжение .pkx, GBK-имена, deflate-индекс.</summary>
    public sealed class ElyPackage : IDisposable
    {
        /// <summary>Сейф-запись, сообщающая верхний предел файла.</summary>
        public const uint SafeTag = 0x4DCA23EFu;
        /// <summary>Сигнатура начала заголовка.</summary>
        public const uint GuardByte0 = 0xFDFDFEEEu;
        /// <summary>Сигнатура конца заголовка.</summary>
        public const uint GuardByte1 = 0xF00DBEEFu;
        public const uint Mask = unchecked((uint)-1466731422);  // 0xA8937462
        public const uint Check = 0x59374231u;
        public const ulong Mask64 = 0xFFFFFFFFA8937462UL;
        public const uint Version = 0x00020003u;

        public const int HeaderSize = 280; // signature + list + reserved + version
        public const int EntrySize = 288;  // 260 name + 8 offset + 4 + 4 + reserved
        public const int NameSize = 260;

        static Encoding _gbk;
        /// <summary>
        /// Resolved lazily and cached; if the runtime cannot supply code page 936, names are
        /// decoded and encoded as UTF-8 instead, both on read and on write.
        /// </summary>
        static Encoding Gbk
        {
            get
            {
                if (_gbk == null)
                {
                    try { _gbk = Encoding.GetEncoding(936); }
                    catch { _gbk = Encoding.UTF8; }
                }
                return _gbk;
            }
        }

        public sealed class Entry
        {
            public string Name;            // как записано в пакете (с регистром)
            public long Offset;            // смещение данных ЛОГИЧЕСКИ (включая .pkx)
            public uint Length;            // распакованная длина
            public uint CompressedLength;  // длина в архиве (= Length, если не сжат)
        }

        readonly Logical _io;
        /// <summary>
        /// Keyed by Normalize(name) with ordinal comparison, so lookups ignore case and slash
        /// style; if two entries normalize alike, the later one in the index wins here while
        /// Entries keeps both.
        /// </summary>
        readonly Dictionary<string, Entry> _byName = new Dictionary<string, Entry>(StringComparer.Ordinal);

        public List<Entry> Entries { get; private set; }
        public long IndexOffset { get; private set; }
        /// <summary>
        /// Position just past the 8-byte tail; the tail starts at End - 8 and the header at End - 8
        /// - HeaderSize.
        /// </summary>
        public long End { get; private set; } // логическое смещение подписи

        ElyPackage(Logical io) { _io = io; }

        public void Dispose() { _io.Dispose(); }

        /// <summary>Нормализация относительного пути: разделители «\», регистр опущен.</summary>
        public static string Normalize(string path)
        {
            // Trim runs before TrimStart, so " /Data/A.DDS" becomes "\Data\A.DDS", then
            // "data\a.dds"; null gives an empty string.
            return (path ?? "").Replace('/', '\\').Trim().TrimStart('\\').ToLowerInvariant();
        }

        public static bool IsEly(string pckPath)
        {
            try
            {
                using (var io = new Logical(pckPath, false))
                {
                    long end = ReadEnd(io);
                    // 300 equals 12 + 280 + 8, the offset-0 record, header and tail around an
                    // empty index; anything shorter, or an end past the real length, cannot be a
                    // package of this layout.
                    if (end < 300 || end > io.Length) return false;
                    if (BitConverter.ToUInt32(io.Read(end - 8, 8), 4) != Version) return false;
                    // Both probes mirror ReadIndex: the version in the tail's second word, then
                    // the header's first word, found HeaderSize bytes before the tail.
                    return BitConverter.ToUInt32(io.Read(end - 8 - HeaderSize, 8), 0) == GuardByte0;
                }
            }
            catch { return false; }
        }

        static long ReadEnd(Logical io)
        {
            byte[] probe = io.Read(0, 12);
            // Without the tag, the whole logical length is taken as the end; with it, bytes 4–11
            // give the end, so bytes written after that offset are ignored.
            if (BitConverter.ToUInt32(probe, 0) != SafeTag) return io.Length;
            return (long)BitConverter.ToUInt64(probe, 4);
        }

        public static ElyPackage Open(string pckPath)
        {
            return Open(pckPath, false);
        }

        static ElyPackage Open(string pckPath, bool write)
        {
            // Opened before the instance exists so that a failing ReadIndex can still close the
            // files before the exception is rethrown.
            var io = new Logical(pckPath, write);
            try
            {
                var p = new ElyPackage(io);
                p.ReadIndex();
                return p;
            }
            catch { io.Dispose(); throw; }
        }

        void ReadIndex()
        {
            End = ReadEnd(_io);
            byte[] tail = _io.Read(End - 8, 8);
            int entryCount = BitConverter.ToInt32(tail, 0);
            uint ver = BitConverter.ToUInt32(tail, 4);
            if (ver != Version)
                throw new InvalidDataException("Не тот формат пакета (версия " +
                    ver.ToString("x") + ")");

            byte[] head = _io.Read(End - 8 - HeaderSize, HeaderSize);
            uint sig = BitConverter.ToUInt32(head, 0);
            if (sig != GuardByte0)
                throw new InvalidDataException("Испорчен заголовок пакета");

            long key = unchecked((long)BitConverter.ToUInt64(head, 8));
            // Decodes the header word with the same XOR that WriteOrReplaceEntries applies when it
            // stores the offset.
            IndexOffset = key ^ unchecked((long)Mask64);
            long indexLength = End - 8 - HeaderSize - IndexOffset;
            // Each entry block takes at least 8 bytes of prefix, so more entries than indexLength
            // / 8 cannot fit; an offset below 12 would overlap the offset-0 record.
            if (IndexOffset < 12 || indexLength < 0 || entryCount < 0 || entryCount > indexLength / 8)
                throw new InvalidDataException("Испорчен список файлов пакета");

            // checked makes an index region longer than int.MaxValue fail with OverflowException
            // instead of wrapping.
            byte[] index = _io.Read(IndexOffset, checked((int)indexLength));
            var list = new List<Entry>(entryCount);
            int p = 0;
            for (int i = 0; i < entryCount; i++)
            {
                if (index.Length - p < 8)
                    throw new InvalidDataException("Испорчен список файлов пакета");
                // The first word is the block length XOR Mask; the second word is written by
                // WriteOrReplaceEntries but not checked here.
                uint blockLen = BitConverter.ToUInt32(index, p) ^ Mask;
                p += 8; // длина + check
                if (blockLen > (uint)(index.Length - p))
                    throw new InvalidDataException("Испорчен список файлов пакета");
                byte[] stored = new byte[blockLen];
                Buffer.BlockCopy(index, p, stored, 0, (int)blockLen);
                p += (int)blockLen;

                // Blocks shorter than EntrySize are taken as zlib-wrapped and inflated to at most
                // 288 bytes; full-size blocks are taken as the raw record, matching how the writer
                // chooses between the two.
                byte[] raw = stored.Length < EntrySize ? ZInflate(stored, EntrySize) : stored;
                if (raw.Length < EntrySize)
                    throw new InvalidDataException("Испорчен список файлов пакета");
                // The name runs to the first zero within the 260-byte field, or fills the whole
                // field when there is none.
                int nameEnd = Array.IndexOf(raw, (byte)0, 0, NameSize);
                if (nameEnd < 0) nameEnd = NameSize;
                string name = Gbk.GetString(raw, 0, nameEnd);
                var e = new Entry
                {
                    Name = name,
                    Offset = (long)BitConverter.ToUInt64(raw, 264),
                    Length = BitConverter.ToUInt32(raw, 272),
                    CompressedLength = BitConverter.ToUInt32(raw, 276)
                };
                list.Add(e);
                _byName[Normalize(name)] = e;
            }
            Entries = list;
        }

        public bool TryGetEntry(string name, out Entry e)
        {
            return _byName.TryGetValue(Normalize(name), out e);
        }

        /// <summary>Сырые (возможно сжатые deflate) байты записи.</summary>
        public byte[] ReadStored(Entry e)
        {
            if (e.Length == 0) return new byte[0];
            // Zero-length entries are served without touching the file; otherwise the shorter of
            // the two lengths is read, e.g. Length 1000 and CompressedLength 400 reads 400 bytes.
            return _io.Read(e.Offset, checked((int)Math.Min(e.CompressedLength, e.Length)));
        }

        /// <summary>Распакованные байты записи.</summary>
        public byte[] Extract(Entry e)
        {
            byte[] stored = ReadStored(e);
            // A stored length equal to the full length means the writer kept the data
            // uncompressed, so no inflation is attempted.
            if (e.CompressedLength >= e.Length) return stored;
            // Inflation is capped at Length, so a stream expanding beyond the recorded size throws
            // instead of growing without bound.
            return ZInflate(stored, checked((int)e.Length));
        }

        public string ComputeEntrySha256(Entry e)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Extract(e));
                var sb = new StringBuilder(64);
                // Yields 64 lowercase hex characters over the extracted, not the stored, bytes.
                foreach (byte b in hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        /// <summary>Перезапись (или добавление) нескольких записей с пересборкой индекса.
        /// Перед изменением пакет защищается журналом (.elybak): полный снимок области
        /// индекса — если процесс оборвётся в любой момент, следующий запуск откатит
        /// файл к последней исправной подписи. Пакет может оказаться целиком в .pck
        /// (небольшой) либо разделённым на .pck/.pkx — пишем через слой Logical.</summary>
        public static void WriteOrReplaceEntries(string pckPath, IDictionary<string, byte[]> files, Action<string> log)
        {
            // An empty or null set returns before any journal is written, so nothing changes and
            // nothing is logged.
            if (files == null || files.Count == 0) return;
            // Недоделанный прошлый заход — сначала возвращаем файл к целому состоянию
            RecoverIfNeeded(pckPath, log);

            string journal = pckPath + ".elybak";
            using (ElyPackage p = Open(pckPath, true))
            {
                // Covers the index blocks, the header and the tail, everything from IndexOffset to
                // End, which is the region the new data will overwrite.
                byte[] oldIndex = p._io.Read(p.IndexOffset, checked((int)(p.End - p.IndexOffset)));
                using (FileStream fs = new FileStream(journal, FileMode.Create, FileAccess.Write, FileShare.None))
                using (BinaryWriter bw = new BinaryWriter(fs))
                {
                    bw.Write(0x59424C45u);
                    bw.Write(p.IndexOffset);
                    bw.Write(p.End);
                    bw.Write(oldIndex.Length);
                    bw.Write(oldIndex);
                    bw.Flush();
                    // Flush(true) pushes the journal to disk before the first write to the
                    // package, so a crash after this point always leaves a complete snapshot to
                    // roll back from.
                    fs.Flush(true);
                }

                // Новые данные пишутся с места старого индекса; его копия лежит в журнале.
                long dataOffset = p.IndexOffset;
                var entries = new List<Entry>(p.Entries);
                var index = new Dictionary<string, int>(StringComparer.Ordinal);
                // Maps each normalized name to its position, so a replaced file keeps its slot in
                // the index order.
                for (int i = 0; i < entries.Count; i++) index[Normalize(entries[i].Name)] = i;

                foreach (var kv in files)
                {
                    // Slashes are unified but case is kept and no trimming happens, unlike
                    // Normalize; the stored name is what goes into a new entry.
                    string name = kv.Key.Replace('/', '\\').TrimStart('\\');
                    byte[] raw = kv.Value ?? new byte[0];
                    byte[] sc = raw.Length == 0 ? raw : ZDeflate(raw);
                    // Compressed bytes are kept only when shorter, e.g. 100 raw bytes deflating to
                    // 40 store 40; if deflate gives 108, the raw 100 are stored and
                    // CompressedLength equals Length, which Extract reads as uncompressed.
                    byte[] stored = sc.Length < raw.Length ? sc : raw;
                    p._io.Write(dataOffset, stored);
                    var ne = new Entry { Name = name, Offset = dataOffset, Length = (uint)raw.Length, CompressedLength = (uint)stored.Length };
                    int idx;
                    // Replacing keeps the name spelling already in the package; if two keys of
                    // files normalize alike, the later one takes the same slot.
                    if (index.TryGetValue(Normalize(name), out idx)) { ne.Name = entries[idx].Name; entries[idx] = ne; }
                    else { index[Normalize(name)] = entries.Count; entries.Add(ne); }
                    dataOffset += stored.Length;
                }

                long newIndexOffset = dataOffset;
                long end;
                using (MemoryStream ms = new MemoryStream())
                using (BinaryWriter bw = new BinaryWriter(ms))
                {
                    foreach (var e in entries)
                    {
                        byte[] raw = new byte[EntrySize];
                        byte[] nb = Gbk.GetBytes(e.Name);
                        // At most 259 name bytes are allowed, so the 260-byte field always ends
                        // with at least one zero for the reader's terminator search.
                        if (nb.Length >= NameSize) throw new InvalidDataException("Слишком длинное имя файла: " + e.Name);
                        Buffer.BlockCopy(nb, 0, raw, 0, nb.Length);
                        Buffer.BlockCopy(BitConverter.GetBytes((ulong)e.Offset), 0, raw, 264, 8);
                        Buffer.BlockCopy(BitConverter.GetBytes(e.Length), 0, raw, 272, 4);
                        Buffer.BlockCopy(BitConverter.GetBytes(e.CompressedLength), 0, raw, 276, 4);
                        byte[] sc = ZDeflate(raw);
                        // Uses the same EntrySize rule as ReadIndex: only a block shorter than 288
                        // bytes will be inflated when read back.
                        if (sc.Length >= EntrySize) sc = raw;
                        uint blockLength = (uint)sc.Length ^ Mask;
                        bw.Write(blockLength);
                        // The second word is the first XOR Check; ReadIndex skips it when parsing.
                        bw.Write(blockLength ^ Check);
                        bw.Write(sc);
                    }

                    byte[] filler = new byte[NameSize - 8];
                    byte[] copyr = Encoding.ASCII.GetBytes("Angelica File Package, Perfect World Co. Ltd. 2002~2008. All Rights Reserved. ");
                    // The ASCII text is cut to the 252-byte filler and the rest stays zero.
                    Buffer.BlockCopy(copyr, 0, filler, 0, Math.Min(copyr.Length, filler.Length));
                    bw.Write(GuardByte0);
                    bw.Write(Version);
                    // Inverse of the decode in ReadIndex, so applying the XOR again returns
                    // newIndexOffset.
                    bw.Write((ulong)(newIndexOffset ^ unchecked((long)Mask64)));
                    bw.Write((uint)0);
                    bw.Write(filler);
                    bw.Write(GuardByte1);
                    bw.Write(0);
                    bw.Write(entries.Count);
                    bw.Write(Version);
                    bw.Flush();
                    p._io.Write(newIndexOffset, ms.ToArray());
                    // Header plus tail add 288 bytes, so an empty index at offset 12 would end at
                    // 300.
                    end = newIndexOffset + ms.Length;
                }

                // Drops bytes left beyond the new end; if the end now fits below MaxPrimary,
                // Logical also removes the .pkx.
                p._io.SetLength(end);
                byte[] safe = new byte[12];
                Buffer.BlockCopy(BitConverter.GetBytes(SafeTag), 0, safe, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((ulong)end), 0, safe, 4, 8);
                // The offset-0 record is rewritten only after the index and header are in place,
                // so it never points to an end whose tail has not been written yet.
                p._io.Write(0, safe);
                p._io.Flush();
            }
            // The journal is deleted only after Flush. A failed deletion is reported, since the next
            // run would roll the finished update back to the previous state.
            File.Delete(journal);
            if (log != null) log(string.Format("Pck(ely) {0}: записано {1} файл(ов).", Path.GetFileName(pckPath), files.Count));
        }

        /// <summary>Если рядом с пакетом лежит журнал (процесс обрывался посреди записи),
        /// возвращаем файл к последней исправной подписи.</summary>
        public static void RecoverIfNeeded(string pckPath, Action<string> log)
        {
            string journal = pckPath + ".elybak";
            // No journal means the last update either finished or never began.
            if (!File.Exists(journal)) return;
            long oldIndexOffset, oldEnd;
            byte[] oldIndex;
            using (BinaryReader br = new BinaryReader(File.OpenRead(journal)))
            {
                if (br.ReadUInt32() != 0x59424C45u) throw new InvalidDataException("Испорчен " + journal);
                oldIndexOffset = br.ReadInt64();
                oldEnd = br.ReadInt64();
                int len = br.ReadInt32();
                oldIndex = br.ReadBytes(len);
                // The recorded length must match and reach exactly from the old index offset to
                // the old end; otherwise the exception leaves the journal in place and the package
                // untouched.
                if (oldIndex.Length != len || oldIndexOffset + len != oldEnd) throw new InvalidDataException("Испорчен " + journal);
            }
            using (Logical io = new Logical(pckPath, true))
            {
                // Writes back the old index, header and tail over whatever new data replaced them;
                // repeating this after another interruption writes the same bytes again.
                io.Write(oldIndexOffset, oldIndex);
                io.SetLength(oldEnd);
                byte[] safe = new byte[12];
                Buffer.BlockCopy(BitConverter.GetBytes(SafeTag), 0, safe, 0, 4);
                Buffer.BlockCopy(BitConverter.GetBytes((ulong)oldEnd), 0, safe, 4, 8);
                io.Write(0, safe);
                io.Flush();
            }
            // Deleted only after the restored state is flushed, so a crash before this line just
            // repeats the recovery next time.
            File.Delete(journal);
            if (log != null) log(string.Format("Pck(ely) {0}: восстановлен после прерванного обновления.", Path.GetFileName(pckPath)));
        }

        /// <summary>Граница разреза между .pck и .pkx.</summary>
        public static long MaxPrimary = 0x7FFFFF00L;

        /// <summary>Виртуальный файл пакета: .pck + продолжение .pkx,
        /// как у штатного клиента для пакетов больше 2 ГБ. Запись рвёт логическое
        /// смещение на границе MaxPrimary.</summary>
        sealed class Logical : IDisposable
        {
            readonly string _pkxPath;
            readonly bool _write;
            FileStream _pck, _pkx;

            public Logical(string pckPath, bool write)
            {
                _write = write;
                _pkxPath = Path.ChangeExtension(pckPath, ".pkx");
                // Writers allow others only to read, while readers tolerate a concurrent writer.
                _pck = new FileStream(pckPath, FileMode.Open,
                    write ? FileAccess.ReadWrite : FileAccess.Read, write ? FileShare.Read : FileShare.ReadWrite, 1 << 16);
                if (File.Exists(_pkxPath))
                {
                    try
                    {
                        _pkx = new FileStream(_pkxPath, FileMode.Open,
                            write ? FileAccess.ReadWrite : FileAccess.Read, write ? FileShare.Read : FileShare.ReadWrite, 1 << 16);
                    }
                    catch { _pck.Dispose(); throw; }
                }
            }

            /// <summary>
            /// With a .pkx present the length assumes .pck holds exactly MaxPrimary bytes, which
            /// Write and SetLength pad it to.
            /// </summary>
            public long Length { get { return _pkx == null ? _pck.Length : MaxPrimary + _pkx.Length; } }

            public byte[] Read(long off, int n)
            {
                byte[] buf = new byte[n];
                int done = 0;
                while (done < n)
                {
                    long abs = off + done;
                    FileStream fs; long inPos; long avail;
                    // Without a .pkx every offset reads from .pck; with one, a read in .pck stops
                    // at the boundary and the loop continues in .pkx, e.g. 10 bytes from
                    // MaxPrimary - 4 take 4 from .pck and 6 from .pkx.
                    if (abs < MaxPrimary || _pkx == null) { fs = _pck; inPos = abs; avail = _pkx == null ? long.MaxValue : MaxPrimary - abs; }
                    else { fs = _pkx; inPos = abs - MaxPrimary; avail = long.MaxValue; }
                    fs.Position = inPos;
                    int want = (int)Math.Min(n - done, avail);
                    int got = fs.Read(buf, done, want);
                    // Running out of bytes before n is treated as a truncated package.
                    if (got <= 0) throw new EndOfStreamException("Пакет обрезан");
                    done += got;
                }
                return buf;
            }

            FileStream Pkx()
            {
                if (_pkx == null)
                    _pkx = new FileStream(_pkxPath, FileMode.Create, FileAccess.ReadWrite, FileShare.Read, 1 << 16);
                return _pkx;
            }

            public void Write(long off, byte[] data)
            {
                int done = 0;
                while (done < data.Length)
                {
                    long abs = off + done;
                    if (abs < MaxPrimary)
                    {
                        int inseg = (int)Math.Min(data.Length - done, MaxPrimary - abs);
                        _pck.Position = abs;
                        _pck.Write(data, done, inseg);
                        done += inseg;
                    }
                    else
                    {
                        // Pads .pck up to the boundary first so that .pkx positions stay aligned
                        // with logical offsets.
                        if (_pck.Length < MaxPrimary) _pck.SetLength(MaxPrimary);
                        FileStream b = Pkx();
                        b.Position = abs - MaxPrimary;
                        b.Write(data, done, data.Length - done);
                        done = data.Length;
                    }
                }
            }

            public void SetLength(long len)
            {
                if (len <= MaxPrimary)
                {
                    _pck.SetLength(len);
                    if (_pkx != null)
                    {
                        _pkx.Dispose(); _pkx = null;
                        // A deletion failure is ignored; the handle is already closed and the
                        // field cleared.
                        try { File.Delete(_pkxPath); } catch { }
                    }
                }
                else
                {
                    if (_pck.Length < MaxPrimary) _pck.SetLength(MaxPrimary);
                    Pkx().SetLength(len - MaxPrimary);
                }
            }

            public void Flush()
            {
                // Flush(true) asks the OS to write its buffers to disk, which the journal ordering
                // above relies on.
                _pck.Flush(true);
                if (_pkx != null) _pkx.Flush(true);
            }

            public void Dispose()
            {
                if (_pck != null) _pck.Dispose();
                if (_pkx != null) _pkx.Dispose();
                // Clearing the fields makes a second Dispose call do nothing.
                _pck = _pkx = null;
            }
        }

        static byte[] ZInflate(byte[] z, int expected)
        {
            // Input too short to hold the two-byte zlib header is returned unchanged; the trailing
            // checksum is not verified.
            if (z.Length < 2) return z;
            using (var src = new MemoryStream(z, 2, z.Length - 2))
            using (var ds = new DeflateStream(src, CompressionMode.Decompress))
            using (var dst = new MemoryStream(Math.Max(expected, 16)))
            {
                byte[] buf = new byte[81920];
                int n;
                while ((n = ds.Read(buf, 0, buf.Length)) > 0)
                {
                    // Output shorter than expected is returned as is; callers check lengths where
                    // it matters.
                    if (dst.Length + n > expected)
                        throw new InvalidDataException("Распакованные данные длиннее ожидаемого");
                    dst.Write(buf, 0, n);
                }
                return dst.ToArray();
            }
        }

        static byte[] ZDeflate(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                // Wraps raw deflate in the zlib format: a two-byte header before the stream and a
                // big-endian Adler-32 of the input after it.
                ms.WriteByte(0x78); ms.WriteByte(0x9C);
                using (var ds = new DeflateStream(ms, CompressionLevel.Optimal, leaveOpen: true))
                    ds.Write(data, 0, data.Length);
                uint a = Adler32(data);
                ms.WriteByte((byte)(a >> 24)); ms.WriteByte((byte)(a >> 16));
                ms.WriteByte((byte)(a >> 8)); ms.WriteByte((byte)a);
                return ms.ToArray();
            }
        }

        static uint Adler32(byte[] d)
        {
            uint a = 1, b = 0;
            int i = 0, n = d.Length;
            while (i < n)
            {
                // Reducing modulo 65521 after every 3800 bytes keeps both sums inside uint range;
                // empty input gives 1.
                int s = Math.Min(3800, n - i);
                for (int k = 0; k < s; k++) { a += d[i++]; b += a; }
                a %= 65521; b %= 65521;
            }
            return (b << 16) | a;
        }
    }
}
