/*
 * Rewrites an Angelica .pck archive, and its optional .pkx continuation, so that the given
 * internal paths hold the given payloads. WriteOrReplaceEntries takes an in-process write gate for
 * the path. The core then reads the current directory, drops requests whose stored bytes already
 * match, and chooses between two strategies: appending new payloads where the old directory began,
 * or compacting everything into fresh .compact files. The append path first copies the old
 * directory tail into a .dirbak file, so a failed write or verification can put it back, and
 * TryRecoverFromDirBak replays a leftover .dirbak on the next run. SplitWriter maps one logical
 * offset space onto the primary file up to MaxPrimaryPackageSize and the .pkx beyond it, and both
 * strategies re-open the result and check every requested entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Threading;

namespace Perfect_World_Launcher.Pck
{
    /// <summary>
    /// Writes Angelica .pck archives so payloads are readable by the game client.
    /// </summary>
    public static class AngelicaPackageWriter
    {
        /// <summary>
        /// Logical offsets below this value live in the primary file, and offsets at or above it
        /// live in the .pkx at (offset minus this value). SplitWriter, WriteDirBak and the
        /// end-of-file computation for split archives all rely on this boundary.
        /// </summary>
        private const long MaxPrimaryPackageSize = 2147483392L;
        /// <summary>
        /// RestoreFromDirBak rejects any backup whose first four bytes do not read back,
        /// little-endian, as this value.
        /// </summary>
        private const uint DirBakMagic = 0x4B41424D;
        private const uint DirBakVersion = 1;
        /// <summary>
        /// Fixed .dirbak prefix length: 4 magic + 4 version + 4 hasSecondary + 4 pad + 8 entry
        /// offset + 8 logical EOF + 12 old header + 8 tail length = 52. WriteDirBak and
        /// RestoreFromDirBak use exactly these offsets.
        /// </summary>
        private const int DirBakHeaderSize = 52;

        // Serializes access to each .pck path within this process: readers share access,
        // a writer is exclusive. The dictionary itself is guarded by locking on it.
        private static readonly Dictionary<string, ArchiveAccessGate> _pckLocks =
            new Dictionary<string, ArchiveAccessGate>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reader/writer gate built on Monitor that prefers writers: once a writer is queued, new
        /// readers wait, so a steady flow of readers cannot hold a writer off. It does not track
        /// owners, so a thread holding a read lock must not ask for the write lock on the same
        /// gate; that wait would never end.
        /// </summary>
        private sealed class ArchiveAccessGate
        {
            private readonly object _syncRoot = new object();
            /// <summary>
            /// _readers counts holders of shared access, _waitingWriters counts writers blocked in
            /// EnterWriteLock, and _writerActive is true while one writer holds exclusive access.
            /// All three are read and changed only under _syncRoot.
            /// </summary>
            private int _readers;
            private int _waitingWriters;
            private bool _writerActive;

            public IDisposable EnterReadLock()
            {
                lock (_syncRoot)
                {
                    // Readers wait for queued writers as well as an active one, which is what
                    // gives writers priority. The condition is rechecked in a loop because
                    // PulseAll wakes every waiter.
                    while (_writerActive || _waitingWriters > 0)
                        Monitor.Wait(_syncRoot);
                    _readers++;
                }
                return new Releaser(this, false);
            }

            public IDisposable EnterWriteLock()
            {
                lock (_syncRoot)
                {
                    // The writer registers before waiting so readers arriving meanwhile hold back.
                    // The finally decrements it even if Monitor.Wait throws (for example on thread
                    // interrupt); otherwise readers would keep waiting on a writer that no longer
                    // exists.
                    _waitingWriters++;
                    try
                    {
                        while (_writerActive || _readers > 0)
                            Monitor.Wait(_syncRoot);
                        _writerActive = true;
                    }
                    finally { _waitingWriters--; }
                }
                return new Releaser(this, true);
            }

            private void ExitReadLock()
            {
                lock (_syncRoot)
                {
                    _readers--;
                    // Only the last reader leaving can let a writer in, so waking waiters before
                    // the count reaches zero would achieve nothing.
                    if (_readers == 0) Monitor.PulseAll(_syncRoot);
                }
            }

            private void ExitWriteLock()
            {
                lock (_syncRoot)
                {
                    _writerActive = false;
                    // Wakes queued writers and blocked readers alike; each rechecks its own loop
                    // condition, so either one writer proceeds or, if no writer is waiting, all
                    // readers do.
                    Monitor.PulseAll(_syncRoot);
                }
            }

            /// <summary>
            /// Returned by both Enter methods; disposing it releases exactly once. A second Dispose
            /// finds _gate null and returns, so it cannot push the reader count below zero or clear
            /// another writer's flag.
            /// </summary>
            private sealed class Releaser : IDisposable
            {
                private ArchiveAccessGate _gate;
                private readonly bool _write;
                public Releaser(ArchiveAccessGate gate, bool write)
                {
                    _gate = gate;
                    _write = write;
                }
                public void Dispose()
                {
                    var g = _gate;
                    if (g == null) return;
                    _gate = null;
                    if (_write) g.ExitWriteLock();
                    else g.ExitReadLock();
                }
            }
        }

        /// <summary>
        /// Keys the gate by full path so different spellings of one file share a gate, falling back
        /// to the raw string if GetFullPath throws. Gates are never removed, so one stays in the
        /// dictionary per distinct path for the life of the process.
        /// </summary>
        private static ArchiveAccessGate GetPckLock(string pckPath)
        {
            string key;
            try
            {
                key = Path.GetFullPath(pckPath);
            }
            catch
            {
                key = pckPath;
            }
            lock (_pckLocks)
            {
                ArchiveAccessGate gate;
                if (!_pckLocks.TryGetValue(key, out gate))
                {
                    gate = new ArchiveAccessGate();
                    _pckLocks[key] = gate;
                }
                return gate;
            }
        }

        /// <summary>
        /// Shared access for other code in the assembly that reads an archive; disposing the
        /// returned object releases it. It blocks while WriteOrReplaceEntries holds the write gate
        /// for the same path.
        /// </summary>
        internal static IDisposable EnterReadLock(string pckPath)
        {
            return GetPckLock(pckPath).EnterReadLock();
        }

        private static IDisposable EnterWriteLock(string pckPath)
        {
            return GetPckLock(pckPath).EnterWriteLock();
        }

        // Sharing and lock violations are retried with a growing delay, since another
        // process (e.g. the game client) may hold the archive briefly.
        private static bool IsSharingViolation(IOException ex)
        {
            // IOExceptions raised by the Windows file APIs carry the Win32 error code in the low
            // 16 bits of HResult.
            int code = ex.HResult & 0xFFFF;
            return code == 32 /*ERROR_SHARING_VIOLATION*/ || code == 33 /*ERROR_LOCK_VIOLATION*/;
        }

        /// <summary>
        /// Opens a FileStream, retrying up to eight times on a sharing violation, a lock violation
        /// or denied access. It sleeps 50, 100, 200, 300, 500, 750, 1000 and 1500 ms after each
        /// failure, about 4.4 s in all. Any other exception escapes at once. When all attempts
        /// fail, the last caught exception is rethrown.
        /// </summary>
        private static FileStream OpenWithShareRetry(string path, FileMode mode, FileAccess access, FileShare share)
        {
            int[] delays = { 50, 100, 200, 300, 500, 750, 1000, 1500 };
            Exception last = null;
            for (int attempt = 0; attempt < delays.Length; attempt++)
            {
                try
                {
                    return new FileStream(path, mode, access, share);
                }
                catch (IOException ex) when (IsSharingViolation(ex))
                {
                    last = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    last = ex;
                }
                // The sleep also runs after the final failed attempt, before the exception is
                // rethrown.
                try { Thread.Sleep(delays[attempt]); } catch { }
            }
            if (last is IOException io) throw io;
            if (last is UnauthorizedAccessException ua) throw ua;
            throw new IOException("Failed to open " + path);
        }

        /// <summary>
        /// Same schedule and exception filter as OpenWithShareRetry, wrapped around
        /// AngelicaPackage.Open for the read-only passes over an archive that another process may
        /// hold briefly.
        /// </summary>
        private static AngelicaPackage OpenAngelicaWithRetry(string pckPath)
        {
            int[] delays = { 50, 100, 200, 300, 500, 750, 1000, 1500 };
            Exception last = null;
            for (int attempt = 0; attempt < delays.Length; attempt++)
            {
                try
                {
                    return AngelicaPackage.Open(pckPath);
                }
                catch (IOException ex) when (IsSharingViolation(ex))
                {
                    last = ex;
                }
                catch (UnauthorizedAccessException ex)
                {
                    last = ex;
                }
                try { Thread.Sleep(delays[attempt]); } catch { }
            }
            if (last is IOException io) throw io;
            if (last is UnauthorizedAccessException ua) throw ua;
            throw new IOException("Failed to open " + pckPath);
        }

        /// <summary>
        /// Replaces or appends entries by internal path (backslashes, PC paths).
        /// </summary>
        public static void WriteOrReplaceEntries(
            string pckPath,
            IDictionary<string, byte[]> entries,
            Action<string> log = null)
        {
            // A null or empty entries dictionary returns before the gate is taken, so it never
            // waits on another writer.
            if (string.IsNullOrEmpty(pckPath)) throw new ArgumentNullException("pckPath");
            if (entries == null || entries.Count == 0) return;

            // Take the per-file write lock so a concurrent reader in this process cannot
            // observe the archive truncated/rebuilt mid-job.
            using (EnterWriteLock(pckPath))
            {
                // Everything inside runs under the exclusive gate, including leftover recovery,
                // the read pass, the rewrite and verification. A reader in this process never sees
                // the truncated intermediate state.
                WriteOrReplaceEntriesCore(pckPath, entries, log);
            }
        }

        /// <summary>
        /// Pipeline: recover any leftover .dirbak; read the directory and classify each request as
        /// unchanged, replacing an existing entry, or new; measure reclaimable space; then compact
        /// or append. Because the append path writes only at or after the old directory offset,
        /// retained payload bytes never move and their directory records are reused unchanged.
        /// </summary>
        private static void WriteOrReplaceEntriesCore(
            string pckPath,
            IDictionary<string, byte[]> entries,
            Action<string> log)
        {
            // Swaps only the extension, so "client\data.pck" becomes "client\data.pkx" in the same
            // folder.
            string pkxPath = Path.ChangeExtension(pckPath, ".pkx");

            // Self-heal an archive left behind by a previous crashed/incomplete run: if a
            // leftover .dirbak exists the directory/header may be half-written.
            TryRecoverFromDirBak(pckPath, log);

            // A split archive is recognised only by a .pkx existing beside the .pck. This decides
            // how the old logical end is computed below.
            bool hasSplitSource = !string.IsNullOrEmpty(pkxPath) && File.Exists(pkxPath);

            AngelicaPackage.PackageLayout layout;
            AngelicaPackage.ProtectionKeys keys;
            AngelicaPackage.AngelicaPackageHeader header;
            List<AngelicaPackage.AngelicaFileEntry> existing;
            long entryOffset;
            bool hasSafeHeader;

            // requested maps the normalized path to its payload, case-insensitively. Keys that
            // normalize to the same path collapse, and the one enumerated later wins; a null
            // payload becomes an empty array. replaceIdx maps an index in existing to the payload
            // that will replace it.
            var requested = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
            var replaceIdx = new Dictionary<int, byte[]>();
            int skipped = 0;
            // Resolve existing entries (compare-and-skip) in a read-only pass.
            using (AngelicaPackage pkg = OpenAngelicaWithRetry(pckPath))
            {
                layout = pkg.LayoutInfo;
                keys = pkg.Algorithm;
                header = pkg.Header;
                // The entry list is copied into a new List so it stays usable after the package is
                // disposed at the end of the using block.
                existing = new List<AngelicaPackage.AngelicaFileEntry>(pkg.Entries);
                entryOffset = header.EntryOffset;
                hasSafeHeader = pkg.HasSafeHeader;

                foreach (KeyValuePair<string, byte[]> kv in entries)
                {
                    // Keys that normalize to an empty string are dropped without error and never
                    // written.
                    string key = AngelicaPackage.NormalizeLookupPath(kv.Key);
                    if (string.IsNullOrEmpty(key)) continue;
                    requested[key] = kv.Value ?? new byte[0];
                }

                for (int i = 0; i < existing.Count; i++)
                {
                    // Each match is removed from requested, so afterwards requested holds only
                    // paths absent from the archive. If two existing entries normalize to one
                    // path, only the first one finds the request.
                    string r = AngelicaPackage.NormalizeLookupPath(existing[i].Path);
                    byte[] newData;
                    if (!requested.TryGetValue(r, out newData)) continue;

                    // Identical payloads are skipped so the archive is not rewritten needlessly.
                    if ((int)existing[i].Length == newData.Length)
                    {
                        // Stored bytes are extracted only when the lengths agree, to avoid reading
                        // every entry. An extraction failure counts as "different", so the entry
                        // is rewritten instead of aborting the job.
                        byte[] current = null;
                        try { current = pkg.ExtractEntry(existing[i]); }
                        catch { current = null; }
                        if (current != null && ByteArraysEqual(current, newData))
                        {
                            requested.Remove(r);
                            skipped++;
                            continue;
                        }
                    }

                    // Keying by index lets the write pass give the new payload the same directory
                    // slot, which keeps directory order stable.
                    replaceIdx[i] = newData;
                    requested.Remove(r);
                }
            }

            // File sizes are read after the package is disposed, but still under the write gate,
            // so no writer in this process can change them in between.
            long srcPrimaryLen = new FileInfo(pckPath).Length;
            long srcSecondaryLen = hasSplitSource ? new FileInfo(pkxPath).Length : 0;
            // For a split archive the logical end is the full primary limit plus the .pkx length,
            // whatever the primary's actual size. A 10485760-byte .pkx gives 2147483392 + 10485760
            // = 2157969152.
            long oldLogicalEOF = hasSplitSource ? (MaxPrimaryPackageSize + srcSecondaryLen) : srcPrimaryLen;
            // The old directory offset is where the append path truncates and starts writing. An
            // offset past the logical end would grow the file with garbage, and a negative one
            // cannot be truncated to.
            if (entryOffset < 0 || entryOffset > oldLogicalEOF)
                throw new InvalidDataException("Archive header.EntryOffset is out of range; refusing to rewrite.");

            // When every request matched byte for byte, nothing is written and no .dirbak is
            // created.
            if (replaceIdx.Count == 0 && requested.Count == 0)
            {
                if (log != null)
                    log("Skipped " + Path.GetFileName(pckPath) + ": " + skipped + " entries already up to date.");
                return;
            }

            // Measure how much of the payload area is dead or about to be replaced.
            long retained = 0, replaceTailOld = 0;
            // Splits the stored bytes of all entries into kept (retained) and
            // about-to-be-superseded (replaceTailOld).
            for (int i = 0; i < existing.Count; i++)
            {
                long stored = GetStoredLength(existing[i]);
                if (replaceIdx.ContainsKey(i)) replaceTailOld += stored;
                else retained += stored;
            }
            // protectedTail is the part of the area before the directory that no entry's stored
            // length accounts for, such as payloads left orphaned by earlier appends. It is
            // clamped at 0 when entries overlap. reducibleTail adds the bytes of entries being
            // replaced, giving the space a compaction would reclaim.
            long protectedTail = entryOffset - (retained + replaceTailOld);
            if (protectedTail < 0) protectedTail = 0;
            long reducibleTail = protectedTail + replaceTailOld;

            // Raw lengths are used, which is an upper bound, because WritePayload keeps the
            // compressed form only when it is smaller.
            long newPayload = 0;
            foreach (byte[] b in replaceIdx.Values) newPayload += (b == null ? 0 : b.Length);
            foreach (byte[] b in requested.Values) newPayload += (b == null ? 0 : b.Length);
            long projected = entryOffset + newPayload;

            // A full rebuild is chosen when the reclaimable space is large (absolutely or
            // relative to the payload area), or when appending would push offsets past the
            // 32-bit range while there is space to reclaim.
            bool fullRewrite = (reducibleTail >= (64L << 20)
                                    && reducibleTail * 4 >= Math.Max(1L, entryOffset))
                               || reducibleTail >= (256L << 20)
                               || (reducibleTail > 0 && projected >= 0xFBFFFFFFL);

            // Example: entryOffset 200 MiB and reducibleTail 70 MiB meet the first clause (70 ≥ 64
            // and 280 ≥ 200), so the archive is compacted. The same 70 MiB against a 400 MiB
            // payload area (280 < 400) is appended unless the projected end crosses the last
            // threshold.
            if (fullRewrite)
            {
                CompactRewriteEntries(pckPath, pkxPath, hasSplitSource, layout, keys, header,
                    hasSafeHeader, existing, replaceIdx, requested, entries, log);
                return;
            }

            // Backup just the old directory + header (small), so a failure mid-rewrite can
            // restore the archive from the backup without holding a second copy of the tail.
            string dirBakPath = pckPath + ".dirbak";
            // The backup is written before any archive byte changes and outside the try below. If
            // WriteDirBak throws, the archive is untouched and no restore is attempted.
            WriteDirBak(dirBakPath, pckPath, pkxPath, hasSplitSource, entryOffset, oldLogicalEOF);

            bool verified = false;
            bool producedSplit = false;
            bool restoreTried = false;
            try
            {
                // Opens the existing pair with FileShare.None. The retry helper waits out other
                // handles, such as a reader in another process.
                using (var dst = new SplitWriter(pckPath, pkxPath, true))
                {
                    // The .dirbak holds [entryOffset, oldLogicalEOF) verbatim, so this
                    // truncation can be undone.
                    dst.TruncateTo(entryOffset);
                    // New payloads overwrite the old directory starting at its offset. Retained
                    // entries all end at or before that offset, so their recorded offsets stay
                    // valid.
                    dst.Seek(entryOffset);

                    bool encrypted = header.IsEncrypted;
                    // The header flags are carried over unchanged, so the new payloads and
                    // directory use the same protection the archive already had.
                    bool dirXor = (header.Flags & AngelicaPackage.DirXorFlag) != 0;
                    bool fileXor = (header.Flags & AngelicaPackage.FileXorFlag) != 0;

                    // Directory order is the existing entries in their old order, with
                    // replacements in place, followed by new paths in requested's enumeration
                    // order.
                    var outDir = new List<AngelicaPackage.AngelicaFileEntry>(existing.Count + requested.Count);

                    for (int i = 0; i < existing.Count; i++)
                    {
                        AngelicaPackage.AngelicaFileEntry e = existing[i];
                        byte[] payload;
                        if (replaceIdx.TryGetValue(i, out payload))
                        {
                            long newOff = dst.Position;
                            // The checked casts throw OverflowException once an offset no longer
                            // fits in 32 bits. The catch below then restores the archive from the
                            // .dirbak.
                            uint storedLen = WritePayload(dst, payload, encrypted, e.Path, checked((uint)newOff), fileXor);
                            outDir.Add(new AngelicaPackage.AngelicaFileEntry(
                                e.Path, checked((uint)newOff), (uint)payload.Length, storedLen));
                            continue;
                        }

                        // A retained entry whose data runs past the old directory start would be
                        // overwritten by the truncate-and-append. The rewrite aborts, and the
                        // catch restores the archive.
                        if (e.Offset + GetStoredLength(e) > entryOffset)
                        {
                            throw new InvalidDataException("Entry '" + e.Path +
                                "' references data beyond the directory; cannot rewrite this archive.");
                        }
                        outDir.Add(e);
                    }

                    foreach (KeyValuePair<string, byte[]> kv in requested)
                    {
                        long newOff = dst.Position;
                        byte[] data = kv.Value;
                        // New entries are stored under the normalized key with forward slashes
                        // turned into backslashes, not under the caller's exact spelling.
                        string path = kv.Key.Replace('/', '\\');
                        uint storedLen = WritePayload(dst, data, encrypted, path, checked((uint)newOff), fileXor);
                        outDir.Add(new AngelicaPackage.AngelicaFileEntry(
                            path, checked((uint)newOff), (uint)data.Length, storedLen));
                    }

                    // Trailer layout, in order: directory records, header, int32 entry count,
                    // uint32 version. The directory offset is passed into both the directory
                    // keystream and the header.
                    long dirOffset = dst.Position;
                    WriteDirectory(dst, outDir, layout, keys, checked((uint)dirOffset), dirXor);
                    WriteHeader(dst, header, layout, keys, checked((uint)dirOffset));
                    WriteInt32LE(dst, outDir.Count);
                    // A header version of 0 falls back to the layout's first listed version, the
                    // same rule WriteHeader applies.
                    WriteUInt32LE(dst, header.Version != 0 ? header.Version : layout.Versions[0]);

                    long logicalEnd = dst.Position;
                    // Stamp the 12-byte chunk marker when the archive already had a safe
                    // header, or when no retained entry starts inside those bytes.
                    bool keepFullChunk = hasSafeHeader;
                    // The marker stores the logical end in 32 bits, so it is never stamped past
                    // uint.MaxValue. It is also skipped when a retained entry starts inside the
                    // first 12 bytes, because stamping would corrupt that entry.
                    if (!keepFullChunk && logicalEnd <= uint.MaxValue)
                    {
                        bool entryInsideFirstChunk = false;
                        for (int i = 0; i < existing.Count; i++)
                        {
                            if (replaceIdx.ContainsKey(i)) continue;
                            // Only retained entries matter here; replaced and new payloads were
                            // all written at or after the old directory offset.
                            if (existing[i].Offset < HeaderByteLen)
                            {
                                entryInsideFirstChunk = true;
                                break;
                            }
                        }
                        if (!entryInsideFirstChunk) keepFullChunk = true;
                    }

                    if (keepFullChunk && logicalEnd <= uint.MaxValue)
                    {
                        // Marker layout: SafeTag1, logical end, SafeTag2, each 4 bytes
                        // little-endian. A 5000000-byte archive stores 5000000 at bytes 4–7.
                        // WriteAt leaves the write cursor untouched.
                        byte[] chunkSeed = new byte[HeaderByteLen];
                        WriteU32(chunkSeed, 0, AngelicaPackage.SafeTag1);
                        WriteU32(chunkSeed, 4, checked((uint)logicalEnd));
                        WriteU32(chunkSeed, 8, AngelicaPackage.SafeTag2);
                        dst.WriteAt(0, chunkSeed, 0, HeaderByteLen);
                    }

                    // Flush(true) pushes both files to disk before verification opens them through
                    // another handle.
                    dst.Flush();
                    producedSplit = dst.HasSecondary;

                    if (log != null)
                        log("Rewriting " + Path.GetFileName(pckPath)
                            + ": +" + requested.Count + " new, ~" + replaceIdx.Count + " replaced, "
                            + outDir.Count + " total" + (producedSplit ? " (split .pkx)" : "") + ".");
                }

                // Verify the rewritten archive. If anything (extract, length check) fails,
                // restore from the backup taken above.
                try
                {
                    // Runs after the using block has closed the FileShare.None handles, since
                    // otherwise the reopen would hit its own sharing violation.
                    VerifyWrittenEntries(pckPath, entries, log);
                }
                catch (Exception vex)
                {
                    // Setting restoreTried before restoring stops the outer catch filter from
                    // matching this exception, so the restore is not attempted twice.
                    restoreTried = true;
                    try { RestoreFromDirBak(dirBakPath, pckPath, pkxPath, log); }
                    catch (Exception ex2)
                    {
                        throw new InvalidDataException("Pck rewrite verification failed for '" + Path.GetFileName(pckPath) +
                            "' AND rollback failed (" + ex2.Message + "): " + vex.Message, vex);
                    }
                    throw new InvalidDataException(
                        "Pck rewrite verification failed for '" + Path.GetFileName(pckPath) +
                        "', original restored: " + vex.Message, vex);
                }

                // Only after verification passes does the finally delete the .dirbak.
                verified = true;
            }
            catch (Exception wex) when (!restoreTried)
            {
                // A failure while rewriting restores the truncated archive from the backup too.
                try { RestoreFromDirBak(dirBakPath, pckPath, pkxPath, log); }
                catch (Exception ex2)
                {
                    throw new InvalidDataException("Pck rewrite failed for '" + Path.GetFileName(pckPath) +
                        "' AND rollback failed (" + ex2.Message + "): " + wex.Message, wex);
                }
                // Rethrows the write failure after a successful restore. verified is still false,
                // so the .dirbak stays; replaying it on the next run writes the same bytes again
                // and leaves the archive unchanged.
                throw;
            }
            finally
            {
                // Any path that did not verify leaves the backup in place on purpose.
                if (verified)
                {
                    try { if (File.Exists(dirBakPath)) File.Delete(dirBakPath); } catch { }
                }
                // else leave dirbak in place so a TryRecoverFromDirBak on the next run
                // can restore the original archive state.
            }
        }

        /// <summary>
        /// Full rebuild: every referenced payload is copied into fresh primary[+pkx]
        /// .compact files, which are verified before they replace the live pair.
        /// </summary>
        private static void CompactRewriteEntries(
            string pckPath,
            string pkxPath,
            bool srcHasPkx,
            AngelicaPackage.PackageLayout layout,
            AngelicaPackage.ProtectionKeys keys,
            AngelicaPackage.AngelicaPackageHeader header,
            bool hasSafeHeader,
            List<AngelicaPackage.AngelicaFileEntry> existing,
            Dictionary<int, byte[]> replaceIdx,
            Dictionary<string, byte[]> requested,
            IDictionary<string, byte[]> originalEntriesForVerify,
            Action<string> log)
        {
            // Staging files sit beside the live pair ("data.pck.compact", "data.pkx.compact").
            // Stale ones are deleted first because SplitWriter creates the primary with CreateNew,
            // which fails if the file exists.
            string compactPath = pckPath + ".compact";
            string compactPkx = string.IsNullOrEmpty(pkxPath) ? null : pkxPath + ".compact";

            try { if (File.Exists(compactPath)) File.Delete(compactPath); } catch { }
            if (compactPkx != null)
            {
                try { if (File.Exists(compactPkx)) File.Delete(compactPkx); } catch { }
            }

            bool encrypted = header.IsEncrypted;
            bool dirXor = (header.Flags & AngelicaPackage.DirXorFlag) != 0;
            bool fileXor = (header.Flags & AngelicaPackage.FileXorFlag) != 0;

            var outDir = new List<AngelicaPackage.AngelicaFileEntry>(existing.Count + requested.Count);
            bool primarySwapped = false;
            try
            {
                bool producedSplit;
                // The source stays open for reading while the new pair is written. Every retained
                // payload is extracted and passed back through WritePayload at its new offset,
                // because the file keystream takes the offset as input.
                using (AngelicaPackage pkg = AngelicaPackage.Open(pckPath))
                using (var dst = new SplitWriter(compactPath, compactPkx))
                {
                    // The first 12 bytes are reserved for the marker stamped at the end. If the
                    // archive ends past uint.MaxValue they stay as the zero gap the first write
                    // leaves.
                    dst.Seek(HeaderByteLen);
                    for (int i = 0; i < existing.Count; i++)
                    {
                        AngelicaPackage.AngelicaFileEntry e = existing[i];
                        byte[] payload;
                        if (!replaceIdx.TryGetValue(i, out payload))
                        {
                            // Zero-length entries skip extraction and produce a directory record
                            // with a stored length of 0.
                            try { payload = e.Length == 0 ? new byte[0] : pkg.ExtractEntry(e); }
                            catch (Exception ex)
                            {
                                throw new InvalidDataException("Compaction failed while reading entry '" + e.Path +
                                    "' (offset 0x" + e.Offset.ToString("X") + ", stored " + GetStoredLength(e) +
                                    " bytes) from '" + Path.GetFileName(pckPath) + "': " + ex.Message, ex);
                            }
                        }
                        long newOff = dst.Position;
                        uint storedLen = WritePayload(dst, payload ?? new byte[0], encrypted, e.Path, checked((uint)newOff), fileXor);
                        outDir.Add(new AngelicaPackage.AngelicaFileEntry(
                            e.Path, checked((uint)newOff), (uint)(payload == null ? 0 : payload.Length), storedLen));
                    }

                    foreach (KeyValuePair<string, byte[]> kv in requested)
                    {
                        long newOff = dst.Position;
                        byte[] data = kv.Value ?? new byte[0];
                        string path = kv.Key.Replace('/', '\\');
                        uint storedLen = WritePayload(dst, data, encrypted, path, checked((uint)newOff), fileXor);
                        outDir.Add(new AngelicaPackage.AngelicaFileEntry(
                            path, checked((uint)newOff), (uint)data.Length, storedLen));
                    }

                    long dirOffset = dst.Position;
                    WriteDirectory(dst, outDir, layout, keys, checked((uint)dirOffset), dirXor);
                    WriteHeader(dst, header, layout, keys, checked((uint)dirOffset));
                    WriteInt32LE(dst, outDir.Count);
                    WriteUInt32LE(dst, header.Version != 0 ? header.Version : layout.Versions[0]);

                    long logicalEnd = dst.Position;
                    // Unlike the append path, every payload here starts at 12 or later, so the
                    // marker is stamped whenever the length fits in 32 bits.
                    if (logicalEnd <= uint.MaxValue)
                    {
                        byte[] chunkSeed = new byte[HeaderByteLen];
                        WriteU32(chunkSeed, 0, AngelicaPackage.SafeTag1);
                        WriteU32(chunkSeed, 4, checked((uint)logicalEnd));
                        WriteU32(chunkSeed, 8, AngelicaPackage.SafeTag2);
                        dst.WriteAt(0, chunkSeed, 0, HeaderByteLen);
                    }

                    dst.Flush();
                    producedSplit = dst.HasSecondary;
                }

                // Verify the compacted archive BEFORE swapping it in so the original stays
                // intact if anything is off.
                VerifyWrittenEntries(compactPath, originalEntriesForVerify, log);

                // Swap in place. Keep a .compactbak until the replacement is in place.
                string bakPath = pckPath + ".compactbak";
                // Clears a stale backup before File.Replace writes the previous primary to this
                // path.
                try { if (File.Exists(bakPath)) File.Delete(bakPath); } catch { }
                // File.Replace swaps the primary in with a single call. The .pkx is swapped
                // separately afterwards; a failure there puts the old primary back from the bak.
                File.Replace(compactPath, pckPath, bakPath);
                // From this point a failure must put the old primary back, because the live .pck
                // already has the new content while the .pkx may not.
                primarySwapped = true;

                if (!string.IsNullOrEmpty(pkxPath))
                {
                    string pkxBak = pkxPath + ".compactbak";
                    try { if (File.Exists(pkxBak)) File.Delete(pkxBak); } catch { }
                    // Three cases: the new archive spilled and an old .pkx exists, so it is
                    // replaced; it spilled with no old .pkx, so the staging file is moved in; or
                    // it fits in the primary, so the old .pkx is deleted.
                    if (producedSplit)
                    {
                        if (File.Exists(pkxPath))
                        {
                            File.Replace(compactPkx, pkxPath, pkxBak);
                            try { if (File.Exists(pkxBak)) File.Delete(pkxBak); } catch { }
                        }
                        else
                        {
                            File.Move(compactPkx, pkxPath);
                        }
                    }
                    else
                    {
                        // Rebuilt archive fits in the primary file: drop the now-stale
                        // secondary file.
                        if (File.Exists(pkxPath))
                        {
                            File.Delete(pkxPath);
                        }
                    }
                }
                // The primary's backup is removed only after the .pkx step succeeds, so until then
                // the rollback below can still use it.
                try { if (File.Exists(bakPath)) File.Delete(bakPath); } catch { }

                if (log != null)
                    log("Compacted " + Path.GetFileName(pckPath)
                        + ": +" + requested.Count + " new, ~" + replaceIdx.Count + " replaced, "
                        + outDir.Count + " total" + (producedSplit ? " (split .pkx)" : "") + ".");
            }
            catch
            {
                // Any failure removes the partial .compact files. A swapped primary is put back from
                // its bak, so the old primary stays beside the old secondary.
                if (primarySwapped)
                {
                    // Copies the old primary back over the new one, and moves a .pkx backup into
                    // place only when no .pkx remains. Errors here are swallowed so the original
                    // failure is what propagates.
                    try { File.Copy(pckPath + ".compactbak", pckPath, true); File.Delete(pckPath + ".compactbak"); } catch { }
                    try { if (!File.Exists(pkxPath) && File.Exists(pkxPath + ".compactbak")) File.Move(pkxPath + ".compactbak", pkxPath); } catch { }
                }
                // Partial staging files are always removed. The next TryRecoverFromDirBak also
                // deletes any that survive.
                try { if (File.Exists(compactPath)) File.Delete(compactPath); } catch { }
                if (compactPkx != null)
                {
                    try { if (File.Exists(compactPkx)) File.Delete(compactPkx); } catch { }
                }
                throw;
            }
        }

        // ---- dirbak (tail rollback) ----------------------------------------------
        // Format: magic, version 1, hasSecondary, 4 bytes padding, oldEntryOffset,
        // oldLogicalEOF, oldHeader(12), tailLen, then tail bytes.
        // tailLen == oldLogicalEOF - oldEntryOffset (logical, spanning primary/pkx).

        /// <summary>
        /// Self-heal an archive left half-rewritten by a previous crashed/aborted run:
        /// removes stray .compact artifacts and restores the original archive from a
        /// leftover .dirbak.
        /// </summary>
        public static void TryRecoverFromDirBak(string pckPath, Action<string> log = null)
        {
            // A null or empty path is ignored rather than thrown on, unlike WriteOrReplaceEntries.
            if (string.IsNullOrEmpty(pckPath)) return;
            string pkxPath = Path.ChangeExtension(pckPath, ".pkx");

            // Stray compact* files are only ever partial (the real swap removes its bak
            // after a successful Replace/Move).
            string[] artifacts = {
                pckPath + ".compact", pkxPath + ".compact",
                pckPath + ".compactbak", pkxPath + ".compactbak"
            };
            // All four staging and backup names are deleted unconditionally, and deletion errors
            // are ignored.
            foreach (string a in artifacts)
            {
                try { if (File.Exists(a)) File.Delete(a); } catch { }
            }

            string dirBakPath = pckPath + ".dirbak";
            // Without a .dirbak there is nothing to restore; the archive is used as found.
            if (!File.Exists(dirBakPath)) return;

            string pkxForBak = Path.ChangeExtension(pckPath, ".pkx");
            try
            {
                RestoreFromDirBak(dirBakPath, pckPath, pkxForBak, log);
                try { File.Delete(dirBakPath); } catch { }
                if (log != null) log("Recovered " + Path.GetFileName(pckPath) + " from .dirbak.");
            }
            catch (Exception ex)
            {
                // The .dirbak is the only good copy of the old tail, so nothing may be written over it.
                if (log != null) log("Warning: failed to recover " + Path.GetFileName(pckPath) + " from .dirbak: " + ex.Message);
                // Rethrowing stops the caller before it touches the archive, and the .dirbak stays
                // for a later attempt.
                throw;
            }
        }

        /// <summary>
        /// Copies the first 12 bytes and the logical range [oldEntryOffset, oldLogicalEOF) into a
        /// backup. Together these are every byte the append path can change, since it writes only
        /// at or past the old directory offset plus the 12-byte marker.
        /// </summary>
        private static void WriteDirBak(string dirBakPath, string pckPath, string pkxPath,
            bool hasSecondary, long oldEntryOffset, long oldLogicalEOF)
        {
            // Write to a temp file first then move into place, so an abort mid-write cannot
            // leave a half-written .dirbak.
            string tmpPath = dirBakPath + ".tmp";
            // The temporary file is created with CreateNew below, which fails if a previous run
            // left one behind.
            try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }

            // Sources are opened read-only with FileShare.Read and closed before the rewrite
            // reopens them exclusively.
            using (var pri = OpenWithShareRetry(pckPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var pkx = hasSecondary ? OpenWithShareRetry(pkxPath, FileMode.Open, FileAccess.Read, FileShare.Read) : null)
            using (var bak = new FileStream(tmpPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                long tailLen = oldLogicalEOF - oldEntryOffset;

                // Layout: magic(4) version(4) hasSecondary(4) pad(4) oldEntryOffset(8) oldLogicalEOF(8)
                //         oldHeader(12) tailLen(8)  + tail bytes [oldEntryOffset, oldLogicalEOF)
                byte[] prefix = new byte[DirBakHeaderSize];
                WriteU32(prefix, 0, DirBakMagic);
                WriteU32(prefix, 4, DirBakVersion);
                WriteU32(prefix, 8, hasSecondary ? 1u : 0u);
                // Bytes 12–15 stay zero as padding, which keeps the two 8-byte fields aligned to
                // offsets 16 and 24.
                WriteI64(prefix, 16, oldEntryOffset);
                WriteI64(prefix, 24, oldLogicalEOF);
                // oldHeader bytes at [32..44)
                pri.Position = 0;
                int read = 0;
                // A primary shorter than 12 bytes leaves the rest of this slot zero. The restore
                // writes the slot back only when the old logical EOF is at least 12.
                while (read < HeaderByteLen) // stash the current first-12 bytes of the primary
                {
                    int n = pri.Read(prefix, 32 + read, HeaderByteLen - read);
                    if (n == 0) break;
                    read += n;
                }
                WriteI64(prefix, 44, tailLen);
                bak.Write(prefix, 0, prefix.Length);

                byte[] copyBuf = new byte[1024 * 1024];
                long pos = oldEntryOffset;
                while (pos < oldLogicalEOF)
                {
                    FileStream src;
                    long srcOff;
                    long chunk;
                    // Example: oldEntryOffset = limit − 100 and oldLogicalEOF = limit + 50. The
                    // first pass reads 100 bytes from the primary at limit − 100, and the next
                    // reads 50 bytes from the .pkx at offset 0.
                    if (pos < MaxPrimaryPackageSize)
                    {
                        src = pri;
                        srcOff = pos;
                        chunk = Math.Min(oldLogicalEOF, MaxPrimaryPackageSize) - pos;
                    }
                    else
                    {
                        if (pkx == null) throw new EndOfStreamException("Source expects .pkx but it is missing.");
                        src = pkx;
                        srcOff = pos - MaxPrimaryPackageSize;
                        chunk = (oldLogicalEOF - pos);
                    }

                    // Each pass reads at most 1 MiB. A short read just advances pos by less, and a
                    // zero read means the source is shorter than the header claims.
                    int n = (int)Math.Min((long)copyBuf.Length, chunk);
                    src.Position = srcOff;
                    int got = src.Read(copyBuf, 0, n);
                    if (got == 0) throw new EndOfStreamException("Unexpected EOF copying tail at " + pos);
                    bak.Write(copyBuf, 0, got);
                    pos += got;
                }
                // The data reaches disk before the rename, so a completed .dirbak is also fully
                // written.
                bak.Flush(true);
            }

            // Move into place so a concurrent TryRecoverFromDirBak never reads a
            // half-written file.
            try { if (File.Exists(dirBakPath)) File.Delete(dirBakPath); } catch { }
            // File.Move fails if the target exists, which is why any older .dirbak is deleted just
            // before.
            File.Move(tmpPath, dirBakPath);
        }

        /// <summary>
        /// Checks magic, version and tail-length consistency, truncates the pair to the old
        /// directory offset, writes the saved tail back and restores the first 12 bytes. The bytes
        /// before oldEntryOffset are not in the backup; they are left as they are, because the
        /// append path never writes there except in the saved 12-byte slot.
        /// </summary>
        private static void RestoreFromDirBak(string dirBakPath, string pckPath, string pkxPath, Action<string> log)
        {
            if (!File.Exists(dirBakPath)) throw new FileNotFoundException("dirbak missing", dirBakPath);

            using (var bak = new FileStream(dirBakPath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] prefix = new byte[DirBakHeaderSize];
                ReadFully(bak, prefix, 0, prefix.Length);
                if (ReadU32(prefix, 0) != DirBakMagic)
                    throw new InvalidDataException("dirbak magic mismatch");
                uint ver = ReadU32(prefix, 4);
                if (ver != DirBakVersion)
                    throw new InvalidDataException("dirbak version " + ver + " not supported");

                long oldEntryOffset = ReadI64(prefix, 16);
                long oldLogicalEOF = ReadI64(prefix, 24);
                byte[] oldHeader = new byte[HeaderByteLen];
                Buffer.BlockCopy(prefix, 32, oldHeader, 0, HeaderByteLen);
                long tailLen = ReadI64(prefix, 44);
                if (tailLen != (oldLogicalEOF - oldEntryOffset))
                    throw new InvalidDataException("dirbak tail length inconsistent");

                // Open WITH split for restore so the primary truncation and the tail
                // rewrite agree with oldLogicalEOF regardless of this file's pre-state.
                using (var dst = new SplitWriter(pckPath, pkxPath, true))
                {
                    // Truncating below the primary limit deletes the .pkx, and truncating at or
                    // above it recreates it. The pair therefore ends up matching the backup's
                    // split state, whatever state the failed run left.
                    dst.TruncateTo(oldEntryOffset);
                    dst.Seek(oldEntryOffset);

                    byte[] copyBuf = new byte[1024 * 1024];
                    long remaining = tailLen;
                    while (remaining > 0)
                    {
                        int n = (int)Math.Min((long)copyBuf.Length, remaining);
                        // ReadFully throws EndOfStreamException if the backup holds fewer tail
                        // bytes than its header states, leaving the archive truncated and the
                        // .dirbak in place.
                        ReadFully(bak, copyBuf, 0, n);
                        dst.Write(copyBuf, 0, n);
                        remaining -= n;
                    }

                    // Restore the original first-12 bytes, but only if the restored
                    // archive is at least that long.
                    if (oldLogicalEOF >= HeaderByteLen)
                        dst.WriteAt(0, oldHeader, 0, HeaderByteLen);

                    dst.Flush();
                }
            }
        }

        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than asked; zero bytes means end of
        /// stream and throws.
        /// </summary>
        private static void ReadFully(Stream s, byte[] buf, int off, int count)
        {
            int read = 0;
            while (read < count)
            {
                int n = s.Read(buf, off + read, count - read);
                if (n == 0) throw new EndOfStreamException();
                read += n;
            }
        }

        /// <summary>
        /// Little-endian: the least significant byte goes first, matching ReadI64.
        /// </summary>
        private static void WriteI64(byte[] b, int off, long v)
        {
            for (int i = 0; i < 8; i++) b[off + i] = (byte)(v >> (i * 8));
        }

        private static long ReadI64(byte[] b, int off)
        {
            long v = 0;
            for (int i = 0; i < 8; i++) v |= ((long)b[off + i]) << (i * 8);
            return v;
        }

        private static uint ReadU32(byte[] b, int off)
        {
            // Little-endian, matching WriteU32.
            return (uint)(b[off] | (b[off + 1] << 8) | (b[off + 2] << 16) | (b[off + 3] << 24));
        }

        // Byte-length of the archive's leading header chunk.
        private const int HeaderByteLen = 12;

        /// <summary>
        /// Reopens the archive and checks that every requested path exists with the exact requested
        /// length and bytes. It throws InvalidDataException at the first mismatch, and both write
        /// paths treat that as a failed rewrite.
        /// </summary>
        private static void VerifyWrittenEntries(
            string pckPath,
            IDictionary<string, byte[]> entries,
            Action<string> log)
        {
            using (AngelicaPackage pkg = OpenAngelicaWithRetry(pckPath))
            {
                int verified = 0;
                // Keys that normalize to one path were written once, with the later payload.
                var latest = new Dictionary<string, KeyValuePair<string, byte[]>>(StringComparer.OrdinalIgnoreCase);
                // Mirrors the write pass: keys that normalize to the same path are checked only
                // once, against the payload that was actually written.
                foreach (KeyValuePair<string, byte[]> kv in entries) latest[AngelicaPackage.NormalizeLookupPath(kv.Key)] = kv;
                foreach (KeyValuePair<string, byte[]> kv in latest.Values)
                {
                    // Keys normalizing to empty were never written, so they are skipped here too.
                    string key = AngelicaPackage.NormalizeLookupPath(kv.Key);
                    if (string.IsNullOrEmpty(key)) continue;
                    byte[] expected = kv.Value ?? new byte[0];

                    AngelicaPackage.AngelicaFileEntry entry;
                    if (!pkg.TryGetEntry(key, out entry))
                        throw new InvalidDataException("entry not found after rewrite: " + kv.Key);
                    // The length check comes before extraction so a wrong directory record fails
                    // without decoding the payload.
                    if ((int)entry.Length != expected.Length)
                        throw new InvalidDataException("length mismatch for '" + kv.Key + "' (expected " + expected.Length + ", got " + entry.Length + ")");
                    byte[] actual;
                    try { actual = pkg.ExtractEntry(entry); }
                    catch (Exception ex) { throw new InvalidDataException("extract failed for '" + kv.Key + "': " + ex.Message, ex); }
                    if (!ByteArraysEqual(expected, actual))
                        throw new InvalidDataException("payload mismatch for '" + kv.Key + "'");
                    verified++;
                }

                if (log != null) log("Verified " + verified + " entry(ies) in " + Path.GetFileName(pckPath) + ".");
            }
        }

        /// <summary>
        /// Identical references, including two nulls, compare equal; otherwise it is a length check
        /// followed by a byte-by-byte comparison.
        /// </summary>
        private static bool ByteArraysEqual(byte[] a, byte[] b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++)
                if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Bytes an entry occupies on disk. Length 1000 with CompressedLength 400 gives 400;
        /// CompressedLength 1000 gives 1000; Length 0 gives 0 whatever CompressedLength says.
        /// </summary>
        private static long GetStoredLength(AngelicaPackage.AngelicaFileEntry e)
        {
            if (e.Length == 0) return 0;
            return e.Length > e.CompressedLength ? e.CompressedLength : e.Length;
        }

        /// <summary>
        /// Returns the stored length (compressed or raw, before encryption), which becomes the
        /// entry's CompressedLength. Equal Length and CompressedLength therefore mark uncompressed
        /// data.
        /// </summary>
        private static uint WritePayload(SplitWriter dst, byte[] data, bool encrypted, string path, uint offset, bool fileXor)
        {
            // An empty payload writes nothing. Its entry gets stored length 0 at the position
            // where the next payload will start.
            if (data.Length == 0) return 0;

            byte[] stored = TryZlibCompress(data);
            // The compressed form is kept only when strictly smaller. A 100-byte payload that
            // compresses to 100 or more bytes is stored raw.
            if (stored == null || stored.Length >= data.Length)
                stored = data;

            byte[] finalBytes;
            if (encrypted || fileXor)
            {
                // Works on a copy because stored may be the caller's own array, which
                // VerifyWrittenEntries later uses as the expected bytes.
                finalBytes = new byte[stored.Length];
                Buffer.BlockCopy(stored, 0, finalBytes, 0, stored.Length);
                if (encrypted)
                    AngelicaPackage.EncryptInPlace(finalBytes, finalBytes.Length, true);
                if (fileXor)
                    AngelicaPackage.ApplyFileKeystream(finalBytes, path, offset, checked((uint)data.Length));
            }
            else
            {
                finalBytes = stored;
            }

            dst.Write(finalBytes, 0, finalBytes.Length);
            // Encryption and XOR keep the length, so this equals the number of bytes just written.
            return checked((uint)stored.Length);
        }

        /// <summary>Zlib (0x78 0x9C header + deflate + Adler32).</summary>
        private static byte[] TryZlibCompress(byte[] input)
        {
            try
            {
                using (var mem = new MemoryStream(input.Length + 32))
                {
                    mem.WriteByte(0x78);
                    mem.WriteByte(0x9C);
                    // leaveOpen keeps mem usable after the DeflateStream is disposed. Disposing it
                    // flushes the final deflate block before the checksum is appended.
                    using (var def = new DeflateStream(mem, CompressionLevel.Optimal, true))
                        def.Write(input, 0, input.Length);
                    uint adler = Adler32(input);
                    // zlib stores the Adler-32 checksum with the most significant byte first,
                    // unlike the little-endian fields elsewhere in this file.
                    mem.WriteByte((byte)(adler >> 24));
                    mem.WriteByte((byte)(adler >> 16));
                    mem.WriteByte((byte)(adler >> 8));
                    mem.WriteByte((byte)adler);
                    return mem.ToArray();
                }
            }
            catch
            {
                // Any failure returns null, and WritePayload then stores the data raw.
                return null;
            }
        }

        /// <summary>
        /// Adler-32 over the uncompressed bytes. 5552 is the longest run before b can overflow a
        /// uint, so the modulo is applied once per chunk. For "abc": a = 1+97+98+99 = 295 and b =
        /// 98+196+295 = 589, giving 0x024D0127.
        /// </summary>
        private static uint Adler32(byte[] data)
        {
            uint a = 1, b = 0;
            int i = 0;
            while (i < data.Length)
            {
                int chunk = Math.Min(5552, data.Length - i);
                for (int j = 0; j < chunk; j++)
                {
                    a += data[i + j];
                    b += a;
                }
                a %= 65521;
                b %= 65521;
                i += chunk;
            }
            return (b << 16) | a;
        }

        /// <summary>
        /// Each entry is written as an 8-byte prefix followed by a fixed-size record. The prefix
        /// holds the same two words for every entry, derived from the entry size and keys, and the
        /// record holds the path, offset, length and stored length.
        /// </summary>
        private static void WriteDirectory(
            SplitWriter dst,
            List<AngelicaPackage.AngelicaFileEntry> list,
            AngelicaPackage.PackageLayout layout,
            AngelicaPackage.ProtectionKeys keys,
            uint dirBaseOffset,
            bool dirXor)
        {
            uint entrySize = checked((uint)layout.EntrySize);
            uint first = entrySize ^ keys.Key1;
            uint second = entrySize ^ keys.CheckKey ^ keys.Key1;

            var dblk = new byte[8];
            var rec = new byte[layout.EntrySize];
            for (int i = 0; i < list.Count; i++)
            {
                AngelicaPackage.AngelicaFileEntry f = list[i];
                WriteU32(dblk, 0, first);
                WriteU32(dblk, 4, second);
                dst.Write(dblk, 0, 8);

                Array.Clear(rec, 0, rec.Length);
                string path = f.Path ?? string.Empty;
                byte[] pathBytes = AngelicaPackage.PathEncoding.GetBytes(path);
                int pathLen = Math.Min(pathBytes.Length, 259);
                // Path bytes are capped at 259. The record is cleared first, so any bytes after
                // the path are zero.
                Buffer.BlockCopy(pathBytes, 0, rec, 0, pathLen);

                // Field positions come from the layout, so one writer serves every layout
                // AngelicaPackage detects.
                WriteU32(rec, layout.FileOffsetFieldOffset, f.Offset);
                WriteU32(rec, layout.FileLengthFieldOffset, f.Length);
                WriteU32(rec, layout.FileCompressedLengthFieldOffset, f.CompressedLength);

                if (dirXor)
                    AngelicaPackage.ApplyDirectoryKeystream(rec, dirBaseOffset, (uint)i, entrySize);

                dst.Write(rec, 0, rec.Length);
            }
        }

        /// <summary>
        /// Builds the header in one buffer: guard word, version, optional disabled offset, entry
        /// offset XORed with FtoKey, flags, description and a closing guard word. It is written
        /// right after the directory.
        /// </summary>
        private static void WriteHeader(
            SplitWriter dst,
            AngelicaPackage.AngelicaPackageHeader header,
            AngelicaPackage.PackageLayout layout,
            AngelicaPackage.ProtectionKeys keys,
            uint newEntryOffset)
        {
            var plain = new byte[layout.HeaderSize];
            WriteU32(plain, 0, keys.GuardByte0);
            WriteU32(plain, 4, header.Version != 0 ? header.Version : layout.Versions[0]);
            // Only the file layout variant carries the disabled offset at byte 8.
            if (layout.IsFileLayout)
                WriteU32(plain, 8, header.DisabledOffset);

            WriteU32(plain, layout.EntryOffsetFieldOffset, newEntryOffset ^ keys.FtoKey);
            WriteU32(plain, layout.FlagsFieldOffset, header.Flags);

            string desc = header.Description ?? string.Empty;
            byte[] descBytes = Encoding.ASCII.GetBytes(desc);
            // The description is ASCII and capped one byte below the field length, so at least one
            // zero byte always follows it.
            int descLen = Math.Min(descBytes.Length, layout.DescriptionLength - 1);
            Buffer.BlockCopy(descBytes, 0, plain, layout.DescriptionOffset, descLen);

            WriteU32(plain, layout.GuardByte1Offset, keys.GuardByte1);
            dst.Write(plain, 0, plain.Length);
        }

        /// <summary>
        /// Little-endian int32, written at the writer's current position.
        /// </summary>
        private static void WriteInt32LE(SplitWriter s, int v)
        {
            var b = new byte[4];
            b[0] = (byte)(v & 0xFF);
            b[1] = (byte)((v >> 8) & 0xFF);
            b[2] = (byte)((v >> 16) & 0xFF);
            b[3] = (byte)((v >> 24) & 0xFF);
            s.Write(b, 0, 4);
        }

        private static void WriteUInt32LE(SplitWriter s, uint v)
        {
            var b = new byte[4];
            WriteU32(b, 0, v);
            s.Write(b, 0, 4);
        }

        /// <summary>
        /// Little-endian: b[off] holds the lowest byte.
        /// </summary>
        private static void WriteU32(byte[] b, int off, uint v)
        {
            b[off] = (byte)(v & 0xFF);
            b[off + 1] = (byte)((v >> 8) & 0xFF);
            b[off + 2] = (byte)((v >> 16) & 0xFF);
            b[off + 3] = (byte)((v >> 24) & 0xFF);
        }

        /// <summary>Positioned writer over a primary file and a secondary .pkx past the primary size limit.</summary>
        private sealed class SplitWriter : IDisposable
        {
            /// <summary>
            /// Positions are logical. Primary and .pkx form one address space, split at
            /// MaxPrimaryPackageSize, and each physical stream is repositioned on every write.
            /// </summary>
            private readonly string _primaryPath;
            private readonly string _secondaryPath;
            private FileStream _primary;
            private FileStream _secondary;
            /// <summary>
            /// _logicalPos is the write cursor. _logicalLen tracks the logical length, including
            /// growth from Seek, which writes nothing.
            /// </summary>
            private long _logicalPos;
            private long _logicalLen;

            public SplitWriter(string primaryPath, string secondaryPath) : this(primaryPath, secondaryPath, false) { }

            /// <summary>
            /// openExisting opens both files exclusively and sets the length to limit + .pkx size
            /// if a .pkx exists, otherwise to the primary size. Otherwise the primary is created
            /// with CreateNew, and a .pkx appears only once a write crosses the limit.
            /// </summary>
            public SplitWriter(string primaryPath, string secondaryPath, bool openExisting)
            {
                _primaryPath = primaryPath;
                _secondaryPath = secondaryPath;
                if (openExisting)
                {
                    _primary = OpenWithShareRetry(primaryPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                    if (!string.IsNullOrEmpty(secondaryPath) && File.Exists(secondaryPath))
                    {
                        try { _secondary = OpenWithShareRetry(secondaryPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None); }
                        catch { _primary.Dispose(); throw; }
                    }
                    _logicalLen = _secondary != null
                        ? MaxPrimaryPackageSize + _secondary.Length
                        : _primary.Length;
                }
                else
                {
                    _primary = OpenWithShareRetry(primaryPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                }
            }

            public long Position { get { return _logicalPos; } }
            public bool HasSecondary { get { return _secondary != null; } }

            /// <summary>
            /// Seeking past the end raises only the tracked length; the files grow when bytes are
            /// actually written there.
            /// </summary>
            public void Seek(long logical)
            {
                _logicalPos = logical;
                if (_logicalPos > _logicalLen) _logicalLen = _logicalPos;
            }

            /// <summary>
            /// Example: TruncateTo(limit + 500) pads or trims the primary to the limit and sets the
            /// .pkx to 500 bytes. TruncateTo(1000) trims the primary to 1000 bytes and deletes the
            /// .pkx.
            /// </summary>
            public void TruncateTo(long logicalLen)
            {
                if (logicalLen < 0) throw new ArgumentOutOfRangeException("logicalLen");
                // Below the limit the .pkx must not exist, so it is closed and deleted. Deletion
                // errors are ignored.
                if (logicalLen < MaxPrimaryPackageSize)
                {
                    _primary.SetLength(logicalLen);
                    // Remove secondary if present
                    if (_secondary != null)
                    {
                        try { _secondary.Dispose(); } catch { }
                        _secondary = null;
                        try { File.Delete(_secondaryPath); } catch { }
                    }
                }
                else
                {
                    // Ensure primary is exactly MaxPrimaryPackageSize and create secondary sized accordingly
                    if (_primary.Length != MaxPrimaryPackageSize)
                        _primary.SetLength(MaxPrimaryPackageSize);
                    // OpenOrCreate keeps an existing .pkx, and SetLength then trims or extends it
                    // to the exact remainder.
                    if (_secondary == null)
                        _secondary = OpenWithShareRetry(_secondaryPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    _secondary.SetLength(logicalLen - MaxPrimaryPackageSize);
                }
                _logicalLen = logicalLen;
                // The cursor is clamped so later writes do not leave a gap past the new end.
                if (_logicalPos > _logicalLen) _logicalPos = _logicalLen;
            }

            /// <summary>
            /// A write that crosses the boundary is split. 300 bytes at limit − 100 put 100 bytes
            /// at the end of the primary and 200 bytes at .pkx offset 0.
            /// </summary>
            public void Write(byte[] buf, int off, int count)
            {
                long logical = _logicalPos;
                int remaining = count;
                int srcOffset = off;

                while (remaining > 0)
                {
                    FileStream targetStream;
                    long physicalPos;
                    int chunk;

                    if (logical < MaxPrimaryPackageSize)
                    {
                        targetStream = _primary;
                        physicalPos = logical;
                        long availInPrimary = MaxPrimaryPackageSize - logical;
                        chunk = (int)Math.Min(remaining, availInPrimary);
                    }
                    else
                    {
                        // The primary is padded to the full limit when the .pkx is first created,
                        // so logical offsets stay contiguous.
                        EnsureSecondary();
                        targetStream = _secondary;
                        physicalPos = logical - MaxPrimaryPackageSize;
                        chunk = remaining;
                    }

                    targetStream.Position = physicalPos;
                    targetStream.Write(buf, srcOffset, chunk);
                    remaining -= chunk;
                    srcOffset += chunk;
                    logical += chunk;
                }

                _logicalPos = logical;
                if (_logicalPos > _logicalLen) _logicalLen = _logicalPos;
            }

            /// <summary>
            /// Writes bytes to a specific logical position WITHOUT disturbing the current
            /// <see cref="Position"/> cursor. Used to backfill the 12-byte header chunk
            /// marker once the final length is known.
            /// </summary>
            public void WriteAt(long logical, byte[] buf, int off, int count)
            {
                // Writes at an arbitrary position and then restores the cursor, so the marker can
                // be backfilled without disturbing the append position.
                long savedPos = _logicalPos;
                long savedLen = _logicalLen;
                _logicalPos = logical;
                Write(buf, off, count);
                _logicalPos = savedPos;
                if (_logicalLen < savedLen) _logicalLen = savedLen;
            }

            private void EnsureSecondary()
            {
                if (_secondary != null) return;

                // FileMode.Create truncates any existing .pkx, since a writer without a secondary
                // handle has no valid data in that file.
                _secondary = OpenWithShareRetry(_secondaryPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                if (_primary.Length < MaxPrimaryPackageSize)
                    _primary.SetLength(MaxPrimaryPackageSize);
            }

            /// <summary>
            /// Flush(true) writes through to disk, not only to the OS cache, before the callers
            /// reopen or rename the files.
            /// </summary>
            public void Flush()
            {
                _primary.Flush(true);
                if (_secondary != null) _secondary.Flush(true);
            }

            public void Dispose()
            {
                // Each handle is disposed separately with errors ignored, so a failure closing the
                // primary still closes the .pkx.
                try { if (_primary != null) _primary.Dispose(); } catch { }
                try { if (_secondary != null) _secondary.Dispose(); } catch { }
                _primary = null;
                _secondary = null;
            }
        }
    }
}
