using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Perfect_World_Launcher.Helpers
{
    /// <summary>SHA-256 of files (plain or gzip) as lower-case hex, and the gzip helpers of the download.</summary>
    internal static class Sha256Hasher
    {
        private const int BlockSize = 1 << 20;

        public static string Compute(string path, CancellationToken token, Action<int> onRead = null)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BlockSize))
                return Compute(fs, token, onRead);
        }

        /// <summary>Hash of the unpacked bytes; onRead gets each unpacked block's byte count.</summary>
        public static string ComputeOfGzip(string path, CancellationToken token, Action<int> onRead = null)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BlockSize))
            using (var gz = new GZipStream(fs, CompressionMode.Decompress))
                return Compute(gz, token, onRead);
        }

        /// <summary>Throws InvalidDataException when the file does not start with the gzip magic 1F 8B.</summary>
        public static void EnsureGzipMagic(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (fs.ReadByte() != 0x1F || fs.ReadByte() != 0x8B)
                    throw new InvalidDataException("Not a gzip file: " + Path.GetFileName(path));
            }
        }

        public static void DecompressGzipFile(string src, string dst, CancellationToken token)
        {
            string tmp = dst + ".tmp";
            using (var fs = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.Read, BlockSize))
            using (var gz = new GZipStream(fs, CompressionMode.Decompress))
            using (var outFs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, BlockSize))
            {
                byte[] buffer = new byte[BlockSize];
                int read;
                while ((read = gz.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    outFs.Write(buffer, 0, read);
                }
            }
            if (File.Exists(dst)) File.Delete(dst);
            File.Move(tmp, dst);
        }

        public static byte[] ReadAllGzipBytes(string path)
        {
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var gz = new GZipStream(fs, CompressionMode.Decompress))
            using (var ms = new MemoryStream())
            {
                gz.CopyTo(ms);
                return ms.ToArray();
            }
        }

        private static string Compute(Stream stream, CancellationToken token, Action<int> onRead)
        {
            using (var sha = SHA256.Create())
            {
                byte[] buffer = new byte[BlockSize];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    sha.TransformBlock(buffer, 0, read, null, 0);
                    onRead?.Invoke(read);
                }
                sha.TransformFinalBlock(buffer, 0, 0);
                var sb = new StringBuilder(64);
                foreach (byte b in sha.Hash) sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }
    }
}
