/*
 * Checks FileChecksum's folding of bytes, its rewriting of install paths in config files, its
 * renaming of dbupdate.sql.last, its static cache and cache file, and the main form's scan. xUnit
 * builds a new instance for each test, so every test gets two fresh temporary install folders, and
 * the cache file is deleted before the test and again afterwards. The cache file lives beside the
 * program, in the folder getInstallPath returns.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace PelraNix.Tests
{
    //One class: the cache of FileChecksum is static
    public class FileChecksumTests : IDisposable
    {
        private string cacheFile = frmMain.getInstallPath() + "\\filechecksumcache.bin";
        private string installPath = NewInstallPath();
        private string otherPath = NewInstallPath();

        public FileChecksumTests()
        {
            // ReadCacheFile then finds no cache file, so no test starts from a file left by an
            // earlier test.
            File.Delete(cacheFile);
            FileChecksum.ReadCacheFile();
        }

        public void Dispose()
        {
            File.Delete(cacheFile);
            Directory.Delete(installPath, true);
            Directory.Delete(otherPath, true);
        }

        private static string NewInstallPath()
        {
            // Gives a folder such as "<temp>\<32 hex digits>\" with backslashes only and a
            // trailing separator, which is the form the tests pass as installPath.
            string path = (Path.GetTempPath() + Guid.NewGuid().ToString("N")).Replace("/", "\\") + "\\";
            Directory.CreateDirectory(path + "httpd\\conf");
            Directory.CreateDirectory(path + "php");
            Directory.CreateDirectory(path + "www");
            return path;
        }

        private static void WriteConfigFiles(string installPath)
        {
            // httpd.conf holds the path with forward slashes and php.ini with backslashes, so both
            // slash forms are exercised, while server.key holds nothing but the path.
            File.WriteAllText(installPath + "httpd\\conf\\httpd.conf", "ServerRoot \"" + installPath.Replace("\\", "/") + "httpd\"\n");
            File.WriteAllText(installPath + "php\\php.ini", "extension_dir=\"" + installPath + "php\\ext\"\n");
            File.WriteAllText(installPath + "httpd\\conf\\server.key", installPath);
        }

        [Fact]
        public void PlainFileIsItsBytesXoredInBlocksOfEight()
        {
            File.WriteAllBytes(installPath + "a.txt", new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 });
            FileChecksum fileChecksum = new FileChecksum(installPath + "a.txt", installPath);
            // Bytes 9 and 10 fold onto the first two slots: 1 xor 9 = 8 and 2 xor 10 = 8, and
            // slots three to eight keep 3 to 8.
            Assert.Equal("8, 8, 3, 4, 5, 6, 7, 8", fileChecksum.checksum_debug_string);
        }

        [Fact]
        public void ConfigFileChecksumsAlikeInTwoInstallFoldersButKeyIsNotRewritten()
        {
            WriteConfigFiles(installPath);
            WriteConfigFiles(otherPath);
            // The two folders differ only in their paths, so equal checksums mean the embedded
            // install path does not reach the checksum.
            foreach (string name in new string[] { "httpd\\conf\\httpd.conf", "php\\php.ini" })
                Assert.Equal(new FileChecksum(installPath + name, installPath).checksum, new FileChecksum(otherPath + name, otherPath).checksum);
            Assert.NotEqual(new FileChecksum(installPath + "httpd\\conf\\server.key", installPath).checksum, new FileChecksum(otherPath + "httpd\\conf\\server.key", otherPath).checksum);
        }

        [Fact]
        public void ConfigFileGivenWithForwardSlashesIsRewrittenToo()
        {
            WriteConfigFiles(installPath);
            WriteConfigFiles(otherPath);
            // Only the file path uses forward slashes, while otherPath keeps backslashes, and
            // php.ini must still match.
            Assert.Equal(new FileChecksum(installPath + "php\\php.ini", installPath).checksum, new FileChecksum((otherPath + "php\\php.ini").Replace("\\", "/"), otherPath).checksum);
        }

        [Fact]
        public void DbUpdateLastIsChecksummedAsDbUpdate()
        {
            File.WriteAllText(installPath + "www\\dbupdate.sql.last", "select 1;");
            FileChecksum fileChecksum = new FileChecksum(installPath + "www\\dbupdate.sql.last", installPath);
            // filename drops the .last suffix, and realfilename keeps the path that was actually
            // read.
            Assert.Equal(installPath + "www\\dbupdate.sql", fileChecksum.filename);
            Assert.Equal(installPath + "www\\dbupdate.sql.last", fileChecksum.realfilename);
        }

        [Fact]
        public void CacheKeepsUnchangedFileAndDropsChangedSize()
        {
            string file = installPath + "a.txt";
            DateTime mtime = new DateTime(2020, 1, 1);
            File.WriteAllText(file, "abc");
            File.SetLastWriteTime(file, mtime);
            string first = new FileChecksum(file, installPath).checksum;
            // Same length and the same pinned write time, so the stored checksum of "abc" is
            // returned and the cache stays unmodified even though the bytes differ.
            File.WriteAllText(file, "xyz");
            File.SetLastWriteTime(file, mtime);
            FileChecksum.CacheWasModified = false;
            Assert.Equal(first, new FileChecksum(file, installPath).checksum);
            Assert.False(FileChecksum.CacheWasModified);

            // The length becomes four and the write time is not pinned, so the checksum is
            // recomputed: x, y, z and w are 120, 121, 122 and 119, and the empty slots stay 0.
            File.WriteAllText(file, "xyzw");
            Assert.Equal("120, 121, 122, 119, 0, 0, 0, 0", new FileChecksum(file, installPath).checksum_debug_string);
            Assert.True(FileChecksum.CacheWasModified);
        }

        [Fact]
        public void CacheFileIsWrittenAndReadBack()
        {
            File.WriteAllText(installPath + "kept.txt", "kept");
            File.WriteAllText(installPath + "gone.txt", "gone");
            FileChecksum kept = new FileChecksum(installPath + "kept.txt", installPath);
            new FileChecksum(installPath + "gone.txt", installPath);
            File.Delete(installPath + "gone.txt");
            // gone.txt was checksummed but deleted before this write, and the count read back is
            // 1.
            FileChecksum.WriteCacheFile();

            using (BinaryReader br = new BinaryReader(File.OpenRead(cacheFile)))
            {
                Assert.Equal(FileChecksum.fileheader, br.ReadString());
                Assert.Equal(1, br.ReadInt32());
                Assert.Equal(kept.filename, br.ReadString());
            }
            FileChecksum.ReadCacheFile();
            Assert.Equal(kept.checksum, new FileChecksum(installPath + "kept.txt", installPath).checksum);
            Assert.False(FileChecksum.CacheWasModified);

            // Forges a cache file with another header, laid out as the count, then filename,
            // realfilename, checksum, write-time ticks and length, matching kept.txt except for
            // its checksum.
            using (BinaryWriter bw = new BinaryWriter(File.Create(cacheFile)))
            {
                bw.Write("OTHERHEADER");
                bw.Write(1);
                bw.Write(kept.filename);
                bw.Write(kept.realfilename);
                bw.Write("\u0001\u0001\u0001\u0001\u0001\u0001\u0001\u0001");
                bw.Write(File.GetLastWriteTime(kept.realfilename).Ticks);
                bw.Write(new FileInfo(kept.realfilename).Length);
            }
            FileChecksum.ReadCacheFile();
            // The result still equals the real checksum, so an entry under a foreign header is not
            // used.
            Assert.Equal(kept.checksum, new FileChecksum(installPath + "kept.txt", installPath).checksum);
        }

        [Fact]
        public void DeleteCacheByRealFileName()
        {
            File.WriteAllText(installPath + "www\\dbupdate.sql.last", "select 1;");
            FileChecksum fileChecksum = new FileChecksum(installPath + "www\\dbupdate.sql.last", installPath);
            // Deleting by the real .last path makes the next construction recompute and mark the
            // cache modified.
            FileChecksum.DeleteCache(fileChecksum.realfilename);
            FileChecksum.CacheWasModified = false;
            new FileChecksum(installPath + "www\\dbupdate.sql.last", installPath);
            Assert.True(FileChecksum.CacheWasModified);
        }

        [Fact]
        public void MainFormListsInstallFolderAndWritesCache()
        {
            string file = frmMain.getInstallPath() + "\\formtest.txt";
            File.WriteAllBytes(file, new byte[] { 7 });
            using (frmMain form = new frmMain())
            {
                // Show raises Load, which fills the list, and the lone byte 7 leaves the other
                // seven slots at 0.
                form.Show();
                Assert.True(((ListBox)form.Controls[0]).Items.Contains(file + ": 7, 0, 0, 0, 0, 0, 0, 0"));
            }
            File.Delete(file);
            // The new file modified the cache, so Load wrote the cache file.
            Assert.True(File.Exists(cacheFile));
        }
    }
}
