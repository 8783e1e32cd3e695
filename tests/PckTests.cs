using System.Collections.Generic;
using System.IO;
using System.Text;
using Perfect_World_Launcher.Pck;
using Xunit;

namespace Launcher.Tests
{
    public class PckTests
    {
        private static readonly Dictionary<string, byte[]> First = new Dictionary<string, byte[]>
        {
            { @"surfaces\iconset\iconlist_guild.txt", Encoding.ASCII.GetBytes("guild_1.dds") },
            { @"surfaces\图标\名字.txt", Encoding.UTF8.GetBytes(new string('z', 3000)) },
        };
        private static readonly Dictionary<string, byte[]> Second = new Dictionary<string, byte[]>
        {
            { @"surfaces\iconset\iconlist_guild.txt", Encoding.ASCII.GetBytes("guild_1.dds\r\nguild_2.dds") },
            { @"surfaces\iconset\new.dds", new byte[] { 1, 2, 3 } },
        };

        [Fact]
        public void Angelica_entries_are_written_replaced_and_read_back()
        {
            string pck = Path.Combine(TestFiles.NewDir(), "surfaces.pck");
            PckFiles.EmptyAngelica(pck);
            AngelicaPackageWriter.WriteOrReplaceEntries(pck, First);
            AngelicaPackageWriter.WriteOrReplaceEntries(pck, Second);

            using (var pkg = AngelicaPackage.Open(pck))
            {
                Assert.Equal(3, pkg.Entries.Count);
                foreach (var kv in new[] { First, Second })
                    foreach (var e in kv)
                    {
                        if (kv == First && Second.ContainsKey(e.Key)) continue;
                        AngelicaPackage.AngelicaFileEntry entry;
                        Assert.True(pkg.TryGetEntry(e.Key, out entry), e.Key);
                        Assert.Equal(e.Value, pkg.ExtractEntry(entry));
                    }
            }
        }

        [Fact]
        public void Ely_entries_are_written_replaced_and_read_back()
        {
            string pck = Path.Combine(TestFiles.NewDir(), "surfaces.pck");
            PckFiles.EmptyEly(pck);
            Assert.True(ElyPackage.IsEly(pck));
            ElyPackage.WriteOrReplaceEntries(pck, First, null);
            ElyPackage.WriteOrReplaceEntries(pck, Second, null);

            using (var pkg = ElyPackage.Open(pck))
            {
                Assert.Equal(3, pkg.Entries.Count);
                foreach (var kv in new[] { First, Second })
                    foreach (var e in kv)
                    {
                        if (kv == First && Second.ContainsKey(e.Key)) continue;
                        ElyPackage.Entry entry;
                        Assert.True(pkg.TryGetEntry(e.Key, out entry), e.Key);
                        Assert.Equal(e.Value, pkg.Extract(entry));
                    }
            }
            Assert.False(File.Exists(pck + ".elybak"));
        }
    }
}
