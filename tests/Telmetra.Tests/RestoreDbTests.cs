/*
 * Writes a Restore.dat into a fresh DataFolder and checks how RestoreDb.LoadFileList parses it.
 * Each record has eight pipe-separated fields. A record whose path holds an extra '|' is skipped.
 * Two files with the same hash share one download, and the empty-file hash needs none.
 */
using System.IO;
using System.Linq;
using Telmetra.Data;
using Xunit;

namespace Telmetra.Tests
{
    public class RestoreDbTests
    {
        [Fact]
        public void RestoreDatAsTheWindowWritesIt()
        {
            using (var folder = new DataFolder())
            {
                // Sixty-four hex characters, the length the other records' hashes have.
                string hash = new string('a', 64);
                // hash|size|createTime|lastTime|attribs|templateId|path|name, as MainWindow writes it
                File.WriteAllLines(Path.Combine(folder.Path, "Restore.dat"), new[]
                {
                    hash + "|11|131000000000000000|132000000000000000|32|-1|C:\\Docs\\|a.txt",
                    hash + "|11|131000000000000000|132000000000000000|32|-1|C:\\Copy\\|a.txt",
                    RestoreDb.EmptyFileHash + "|0|131000000000000000|132000000000000000|32|-1|C:\\Docs\\|empty.txt",
                    hash + "|11|1|2|32|-1|C:\\Odd|Dir\\|b.txt",
                });

                var db = new RestoreDb();
                db.LoadFileList();

                // Of four lines, three are restored. The fourth has nine fields because of the '|'
                // in "C:\Odd|Dir\", and it lands in m_SkippedRecords.
                Assert.Equal(3, db.m_FilesToRestore.Count);
                Assert.Single(db.m_SkippedRecords);
                // One download serves both copies of a hash; the empty file needs none.
                Assert.Equal(new[] { hash }, db.m_FilesToDownload.Keys.ToArray());
                // Fields map in order: size 11, the fourth field 132000000000000000 as LastTime,
                // attributes 32, template -1, then path and name. The creation time is not checked
                // here.
                var first = db.m_FilesToRestore[0];
                Assert.Equal(11, first.Size);
                Assert.Equal(132000000000000000, first.LastTime);
                Assert.Equal(32u, first.Attributes);
                Assert.Equal(-1, first.Template);
                Assert.Equal("C:\\Docs\\", first.FilePath);
                Assert.Equal("a.txt", first.Name);
            }
        }
    }
}
