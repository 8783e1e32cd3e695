/*
 * Serializable per-file download state. A DownloadItem holds its source, destination, size and a
 * list of byte-range ChunkInfo records, plus hash and pack-archive fields, so progress can be
 * written out and read back. SizeAccounted and BytesCounted have no DataMember, so they are not
 * written and read back as false and zero.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Perfect_World_Launcher.Models
{
    [DataContract]
    public class ChunkInfo
    {
        [DataMember] public long Start { get; set; }
        [DataMember] public long End { get; set; }
        [DataMember] public long Downloaded { get; set; }

        /// <summary>
        /// End is inclusive, so a chunk with Start 0 and End 99 has Length 100.
        /// </summary>
        public long Length { get { return End - Start + 1; } }
        /// <summary>
        /// Uses &gt;= so an over-counted Downloaded still reads as complete: with Length 100, a
        /// Downloaded of 100 or more is complete.
        /// </summary>
        public bool IsComplete { get { return Downloaded >= Length; } }
    }

    [DataContract]
    public class DownloadItem
    {
        [DataMember] public string Url { get; set; }
        [DataMember] public string FilePath { get; set; }
        [DataMember] public long TotalSize { get; set; }
        [DataMember] public bool SupportsRanges { get; set; }
        [DataMember] public List<ChunkInfo> Chunks { get; set; }
        [DataMember] public bool Completed { get; set; }

        [DataMember] public string Sha256 { get; set; }
        [DataMember] public string PckPath { get; set; }
        [DataMember] public string PckEntry { get; set; }
        [DataMember] public long OriginalSize { get; set; }
        [DataMember] public long CompressedSize { get; set; }
        [DataMember] public string FinalPath { get; set; }

        // Not persisted.
        public bool SizeAccounted { get; set; }
        /// <summary>Bytes this item has added to the downloaded total in this run.</summary>
        public long BytesCounted { get; set; }

        public DownloadItem()
        {
            // A newly constructed item has an empty chunk list rather than null, so ranges can be
            // added without a null check.
            Chunks = new List<ChunkInfo>();
        }
    }
}
