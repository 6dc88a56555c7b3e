/*
 * Builds zip packages for the tests and checks that ZIP.UnZipFiles extracts them. MakeZip writes
 * each name and text pair as an entry, and a slash in a name makes a subfolder. TempDir gives
 * every call a new folder under the system temp path.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace F4Updater.Tests
{
    public class ZipTests
    {
        internal static string TempDir()
        {
            return Directory.CreateTempSubdirectory("f4u").FullName;
        }

        internal static void MakeZip(string path, params string[] nameAndContent)
        {
            using (ZipArchive zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The arguments alternate entry name and text, so the loop steps by two.
                for (int i = 0; i < nameAndContent.Length; i += 2)
                {
                    using (StreamWriter w = new StreamWriter(zip.CreateEntry(nameAndContent[i]).Open()))
                    {
                        w.Write(nameAndContent[i + 1]);
                    }
                }
            }
        }

        [Fact]
        public void UnZipFiles_MakesFolder_OverwritesFiles_DeletesZipByDefault()
        {
            string tmp = TempDir();
            string zip = Path.Combine(tmp, "p.zip");
            string dest = Path.Combine(tmp, "app");
            MakeZip(zip, "a.txt", "nowy", "sub/b.txt", "pod");

            // With false as the third argument, the zip is kept, and the destination folder is
            // created.
            new ZIP().UnZipFiles(zip, dest, false);
            Assert.Equal("pod", File.ReadAllText(Path.Combine(dest, "sub", "b.txt")));
            Assert.True(File.Exists(zip));

            File.WriteAllText(Path.Combine(dest, "a.txt"), "stary");
            // Called with the default, it overwrites existing files and deletes the zip.
            new ZIP().UnZipFiles(zip, dest);
            Assert.Equal("nowy", File.ReadAllText(Path.Combine(dest, "a.txt")));
            Assert.False(File.Exists(zip));
        }

        [Fact]
        public void UnZipFiles_IOException_RethrownUnlessStaleTmpFound()
        {
            string tmp = TempDir();
            string zip = Path.Combine(tmp, "p.zip");
            string dest = Path.Combine(tmp, "app");
            MakeZip(zip, "a.txt", "nowy");
            // A folder with the entry's name makes writing a.txt fail with IOException.
            Directory.CreateDirectory(Path.Combine(dest, "a.txt"));

            Assert.Throws<IOException>(() => new ZIP().UnZipFiles(zip, dest));

            string stale = Path.Combine(dest, "a.txt.tmp");
            // With a leftover a.txt.tmp present, the call still throws an IOException or a
            // subtype, and the .tmp file is removed.
            File.WriteAllText(stale, "stary");
            Assert.ThrowsAny<IOException>(() => new ZIP().UnZipFiles(zip, dest));
            Assert.False(File.Exists(stale));
        }
    }
}
