/*
 * Test helpers: a loopback HTTP server that serves in-memory or folder files and can fake a
 * truncated download or a HEAD without a length; file helpers that make scratch folders, find the
 * repository's stubs folder, copy trees, and hash and gzip bytes; and builders that write empty
 * .pck archives of both formats. The static constructor of TestFiles redirects XDG_CONFIG_HOME
 * once per process, so TestFiles must be touched before settings paths are read. The server
 * answers on its own background thread, and the lock on _files guards both the path table and the
 * one-shot cut settings shared with test threads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Perfect_World_Launcher.Pck;

namespace Launcher.Tests
{
    /// <summary>Serves added paths, else the files of a folder, on 127.0.0.1; counts GET requests.</summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly string _root;
        /// <summary>
        /// Raised by the server thread with Interlocked and read through Volatile; only GETs of
        /// paths that were found are counted, so 404 answers are not.
        /// </summary>
        private int _gets;
        private string _cutPath;
        private int _cutAfter;

        /// <summary>HEAD answers carry no Content-Length.</summary>
        public bool NoLengthOnHead { get; set; }
        /// <summary>The next GET of the path without a Range header is cut off after so many bytes.</summary>
        public void CutOnce(string path, int after) { lock (_files) { _cutPath = path; _cutAfter = after; } }

        public string Url { get; private set; }
        public int Gets { get { return Volatile.Read(ref _gets); } }

        public LoopbackServer(string root = null)
        {
            _root = root;
            // Binding to port 0 makes the system pick a free port, which is read and then released
            // so HttpListener can take it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // A background thread, so a test run can end while the thread still waits in
            // GetContext.
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Add(string path, byte[] data) { lock (_files) _files[path] = data; }
        public void Add(string path, string text) { Add(path, Encoding.UTF8.GetBytes(text)); }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext ctx;
                // Once Dispose closes the listener, GetContext throws and the thread ends.
                try { ctx = _listener.GetContext(); } catch { return; }
                // A request for /a%20b.pck looks up "a b.pck", so keys match the names passed to
                // Add; added paths win over files of the root folder.
                string path = Uri.UnescapeDataString(ctx.Request.Url.AbsolutePath.TrimStart('/'));
                byte[] data;
                lock (_files) _files.TryGetValue(path, out data);
                if (data == null && _root != null && File.Exists(Path.Combine(_root, path)))
                    data = File.ReadAllBytes(Path.Combine(_root, path));
                // Errors while answering, such as a client that has gone away, are swallowed so
                // the loop keeps serving.
                try
                {
                    if (data == null) ctx.Response.StatusCode = 404;
                    else
                    {
                        // With NoLengthOnHead set, a HEAD gets no length and its connection is
                        // closed after it.
                        if (!NoLengthOnHead || ctx.Request.HttpMethod != "HEAD") ctx.Response.ContentLength64 = data.Length;
                        else ctx.Response.KeepAlive = false;
                        if (ctx.Request.HttpMethod == "GET")
                        {
                            Interlocked.Increment(ref _gets);
                            int cut = 0;
                            lock (_files)
                                if (path == _cutPath && ctx.Request.Headers["Range"] == null) { cut = _cutAfter; _cutPath = null; }
                            if (cut > 0)
                            {
                                // Sends and flushes the first bytes, waits, then aborts so the
                                // client sees a body shorter than Content-Length; continue skips
                                // Close.
                                ctx.Response.OutputStream.Write(data, 0, cut);
                                ctx.Response.OutputStream.Flush();
                                Thread.Sleep(200);
                                ctx.Response.Abort();
                                continue;
                            }
                            ctx.Response.OutputStream.Write(data, 0, data.Length);
                        }
                    }
                    ctx.Response.Close();
                }
                catch { }
            }
        }

        public void Dispose() { _listener.Close(); }
    }

    internal static class TestFiles
    {
        /// <summary>The settings and caches of SettingsStore go to a folder of the tests.</summary>
        static TestFiles()
        {
            // Runs once per process before the first use of TestFiles, so every test shares this
            // settings folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDir());
        }

        public static string NewDir()
        {
            // Each call gives a fresh folder under the temp path, named by a new GUID.
            string dir = Path.Combine(Path.GetTempPath(), "launcher-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>The repository's stubs/ folder.</summary>
        public static string Stubs
        {
            get
            {
                // Walks up from the test binaries' folder; if no ancestor holds stubs,
                // GetDirectoryName returns null at the root and Path.Combine throws.
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
                return Path.Combine(dir, "stubs");
            }
        }

        public static void CopyDir(string from, string to)
        {
            // Directories are made first so each File.Copy target folder exists; target paths come
            // from replacing the source text with the target, and existing files are overwritten.
            foreach (string d in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
                Directory.CreateDirectory(d.Replace(from, to));
            foreach (string f in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
                File.Copy(f, f.Replace(from, to), true);
        }

        public static string Sha(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        public static byte[] Gzip(byte[] data)
        {
            using (var ms = new MemoryStream())
            {
                // The GZipStream is disposed before ToArray so its final block and trailer are in
                // the buffer.
                using (var gz = new GZipStream(ms, CompressionMode.Compress)) gz.Write(data, 0, data.Length);
                return ms.ToArray();
            }
        }
    }

    /// <summary>Minimal empty archives of the two .pck formats that the launcher reads.</summary>
    internal static class PckFiles
    {
        /// <summary>Game layout: 12 bytes before the (empty) entry table, header, entry count 0 and
        /// version; guarded by the first key set of the package's own table.</summary>
        public static void EmptyAngelica(string path)
        {
            // Reads the key table by reflection from the private static KnownKeys field; if that
            // field is renamed or retyped, GetField returns null or the cast fails.
            var table = (Lazy<AngelicaPackage.ProtectionKeys[]>)typeof(AngelicaPackage)
                .GetField("KnownKeys", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            AngelicaPackage.ProtectionKeys keys = table.Value[0];
            // 12 + 0x110 + 8 = 292 bytes, all zero except the values written below.
            var b = new byte[12 + 0x110 + 8];
            Put(b, 12, keys.GuardByte0);
            Put(b, 12 + 4, 0x20002u);
            // Stores the table position 12 XORed with the first key set's FtoKey.
            Put(b, 12 + 8, 12u ^ keys.FtoKey);
            Put(b, 12 + 0x10C, keys.GuardByte1);
            // 12 + 0x114 = 288, so this fills the last four bytes.
            Put(b, 12 + 0x114, 0x20002u);
            File.WriteAllBytes(path, b);
        }

        /// <summary>Safe record, empty index at 12, header, entry count 0 and version.</summary>
        public static void EmptyEly(string path)
        {
            var b = new byte[12 + ElyPackage.HeaderSize + 8];
            Put(b, 0, ElyPackage.SafeTag);
            // The record at the start carries the file's total length.
            Put(b, 4, (uint)b.Length);
            Put(b, 12, ElyPackage.GuardByte0);
            Put(b, 16, ElyPackage.Version);
            // With the index at 12, its position is stored as a 64-bit value XORed with Mask64.
            Array.Copy(BitConverter.GetBytes(12UL ^ ElyPackage.Mask64), 0, b, 20, 8);
            Put(b, 12 + 272, ElyPackage.GuardByte1);
            Put(b, b.Length - 4, ElyPackage.Version);
            File.WriteAllBytes(path, b);
        }

        private static void Put(byte[] b, int offset, uint value)
        {
            // Four bytes in the machine's byte order, which is little-endian on common platforms.
            Array.Copy(BitConverter.GetBytes(value), 0, b, offset, 4);
        }
    }
}
