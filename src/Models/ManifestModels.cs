/*
 * JSON contracts for an update manifest. A Manifest names a base URL, executable and version, and
 * lists ManifestFile entries with size, hash and optional pack-archive placement. It may also
 * carry a LauncherUpdateInfo describing a launcher update. Properties map to lowercase JSON keys.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Perfect_World_Launcher.Models
{
    [DataContract]
    public class ManifestFile
    {
        [DataMember(Name = "url")]
        public string Url { get; set; }

        [DataMember(Name = "path")]
        public string Path { get; set; }

        [DataMember(Name = "size")]
        public long Size { get; set; }

        /// <summary>
        /// Omitted on output when zero, and a manifest without compressedSize reads back as 0.
        /// </summary>
        [DataMember(Name = "compressedSize", EmitDefaultValue = false)]
        public long CompressedSize { get; set; }

        [DataMember(Name = "sha256")]
        public string Sha256 { get; set; }

        /// <summary>
        /// Pck and PckEntry are written even when null, unlike the members marked EmitDefaultValue
        /// = false.
        /// </summary>
        [DataMember(Name = "pck")]
        public string Pck { get; set; }

        [DataMember(Name = "pckEntry")]
        public string PckEntry { get; set; }
    }

    [DataContract]
    public class LauncherUpdateInfo
    {
        [DataMember(Name = "version", EmitDefaultValue = false)]
        public string Version { get; set; }

        [DataMember(Name = "url", EmitDefaultValue = false)]
        public string Url { get; set; }

        [DataMember(Name = "sha256", EmitDefaultValue = false)]
        public string Sha256 { get; set; }

        [DataMember(Name = "size", EmitDefaultValue = false)]
        public long Size { get; set; }
    }

    [DataContract]
    public class Manifest
    {
        [DataMember(Name = "baseUrl")]
        public string BaseUrl { get; set; }

        [DataMember(Name = "executable")]
        public string Executable { get; set; }

        [DataMember(Name = "version")]
        public string Version { get; set; }

        [DataMember(Name = "files")]
        public List<ManifestFile> Files { get; set; }

        /// <summary>
        /// Optional: null when the manifest has no launcher block, and left out on output in that
        /// case.
        /// </summary>
        [DataMember(Name = "launcher", EmitDefaultValue = false)]
        public LauncherUpdateInfo Launcher { get; set; }
    }
}
