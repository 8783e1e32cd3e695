/*
 * Round-trips WriteOrReplaceEntries for both pck formats. Each test starts from an empty archive,
 * writes First, then Second, which replaces one entry and adds one, and AssertEntries checks the
 * result. The Angelica test also writes two spellings of one path in a single call. The Ely test
 * also checks that no .elybak file is left behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Perfect_World_Launcher.Pck;
using Xunit;

namespace Launcher.Tests
{
    public class PckTests
    {
        /// <summary>
        /// One path has non-ASCII characters and one payload is 3000 bytes, so names outside ASCII
        /// and larger entries must survive a write and read.
        /// </summary>
        private static readonly Dictionary<string, byte[]> First = new Dictionary<string, byte[]>
        {
            { @"surfaces\iconset\iconlist_guild.txt", Encoding.ASCII.GetBytes("guild_1.dds") },
            { @"surfaces\图标\名字.txt", Encoding.UTF8.GetBytes(new string('z', 3000)) },
        };
        /// <summary>
        /// Second shares iconlist_guild.txt with First, with longer content, and adds new.dds.
        /// </summary>
        private static readonly Dictionary<string, byte[]> Second = new Dictionary<string, byte[]>
        {
            { @"surfaces\iconset\iconlist_guild.txt", Encoding.ASCII.GetBytes("guild_1.dds\r\nguild_2.dds") },
            { @"surfaces\iconset\new.dds", new byte[] { 1, 2, 3 } },
        };

        /// <summary>The second write replaced one entry and added one; the first write's other entry stays.</summary>
        private static void AssertEntries(int count, Func<string, byte[]> extract)
        {
            // The count is three: First's two entries plus new.dds. The replaced entry must not
            // appear twice.
            Assert.Equal(3, count);
            foreach (var e in Second) Assert.Equal(e.Value, extract(e.Key));
            // Only First's entry that Second did not replace is checked against First's bytes.
            foreach (var e in First)
                if (!Second.ContainsKey(e.Key)) Assert.Equal(e.Value, extract(e.Key));
        }

        [Fact]
        public void Angelica_entries_are_written_replaced_and_read_back()
        {
            string pck = Path.Combine(TestFiles.NewDir(), "surfaces.pck");
            PckFiles.EmptyAngelica(pck);
            AngelicaPackageWriter.WriteOrReplaceEntries(pck, First);
            AngelicaPackageWriter.WriteOrReplaceEntries(pck, Second);

            using (var pkg = AngelicaPackage.Open(pck))
                AssertEntries(pkg.Entries.Count, name =>
                {
                    AngelicaPackage.AngelicaFileEntry entry;
                    // The entry name is passed as the assertion message, so a failure shows which
                    // path was missing.
                    Assert.True(pkg.TryGetEntry(name, out entry), name);
                    return pkg.ExtractEntry(entry);
                });

            // Two spellings of one path: the later payload is written and verified.
            AngelicaPackageWriter.WriteOrReplaceEntries(pck, new Dictionary<string, byte[]>
                { { "surfaces/iconset/new.dds", new byte[] { 9 } }, { @"surfaces\iconset\new.dds", new byte[] { 8, 8 } } });
            using (var pkg = AngelicaPackage.Open(pck))
            {
                AngelicaPackage.AngelicaFileEntry entry;
                Assert.True(pkg.TryGetEntry(@"surfaces\iconset\new.dds", out entry));
                Assert.Equal(new byte[] { 8, 8 }, pkg.ExtractEntry(entry));
            }
        }

        [Fact]
        public void Ely_entries_are_written_replaced_and_read_back()
        {
            string pck = Path.Combine(TestFiles.NewDir(), "surfaces.pck");
            PckFiles.EmptyEly(pck);
            // A freshly created empty Ely file is already recognised as the Ely format.
            Assert.True(ElyPackage.IsEly(pck));
            ElyPackage.WriteOrReplaceEntries(pck, First, null);
            ElyPackage.WriteOrReplaceEntries(pck, Second, null);

            using (var pkg = ElyPackage.Open(pck))
                AssertEntries(pkg.Entries.Count, name =>
                {
                    ElyPackage.Entry entry;
                    Assert.True(pkg.TryGetEntry(name, out entry), name);
                    return pkg.Extract(entry);
                });
            // After both writes, no .elybak file remains beside the archive.
            Assert.False(File.Exists(pck + ".elybak"));
        }
    }
}
