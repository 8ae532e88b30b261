/*
 * Computes an 8-character XOR checksum per file and keeps it in a static cache, so unchanged files
 * need not be re-read. The cache is keyed by a normalized name, and each entry stores the size and
 * last-write time of the file that was actually read. The constructor reuses a cached checksum
 * only while both still match; otherwise it recomputes and stores the new entry through SetCache.
 * ReadCacheFile and WriteCacheFile load and save the cache as a binary file under
 * frmMain.getInstallPath(), and CacheWasModified records whether the in-memory cache differs from
 * what was last read or written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Text;

namespace PelraNix
{
    class FileChecksum
    {
        /// <summary>
        /// Written first in the cache file; ReadCacheFile discards the whole file if this does not
        /// match.
        /// </summary>
        public const string fileheader = "FILECACHECHECKSUMSv1";
        /// <summary>
        /// Cache key: the normalized path, with dbupdate.sql.last mapped onto dbupdate.sql.
        /// </summary>
        public string filename;
        /// <summary>
        /// The path actually read and checked for size and time; it differs from filename only for
        /// dbupdate.sql.last.
        /// </summary>
        public string realfilename;
        /// <summary>
        /// Eight NUL characters, one per byte position of the XOR; an empty file keeps this value.
        /// </summary>
        public string checksum = ((char)0x00).ToString() + ((char)0x00).ToString() + ((char)0x00).ToString() + ((char)0x00).ToString() + ((char)0x00).ToString() + ((char)0x00).ToString() + ((char)0x00).ToString() + ((char)0x00).ToString();

        /// <summary>
        /// Lists the checksum characters as numbers, e.g. "8, 8, 0, 0, 0, 0, 0, 0".
        /// </summary>
        public string checksum_debug_string
        {
            get
            {
                string ret="";
                for(int n=0; n < checksum.Length; n++) 
                {
                    if (ret != "")
                        ret += ", ";
                    ret += ((byte)checksum[n]).ToString();
                }
                return ret;
            }
        }

        /// <summary>
        /// Keyed by the mapped filename, so dbupdate.sql.last and dbupdate.sql share one entry.
        /// </summary>
        private static Dictionary<string, CachedDataObj> Cache = new Dictionary<string, CachedDataObj>();
        public static bool CacheWasModified = false;

        public FileChecksum(string filename, string installPath)
        {
            // Turns forward slashes into backslashes and then collapses doubled ones, so "a//b"
            // becomes "a\b".
            this.filename = filename.Replace("/","\\").Replace("\\\\","\\");
            this.realfilename = this.filename;
            // From here on the parameter holds the real path, so the path tests below and the
            // binary read use the file on disk.
            filename = this.realfilename;
            if (this.filename == installPath + "www\\dbupdate.sql.last")
                this.filename = installPath + "www\\dbupdate.sql";

            bool calculateChecksum=false;
            if (Cache.ContainsKey(this.filename))
            {
                CachedDataObj cachedData = Cache[this.filename];
                FileInfo fileInfo = new FileInfo(this.realfilename);
                // A size or last-write-time mismatch means the file changed since it was cached,
                // so the entry is dropped and the checksum rebuilt.
                if ((fileInfo.Length != cachedData.filesize) || (fileInfo.LastWriteTime != cachedData.mtime))
                {
                    //Remove from cache due to changed files
                    Cache.Remove(this.filename);
                    CacheWasModified=true;
                    calculateChecksum=true;
                } else
                {
                    checksum = cachedData.checksum;
                }
            } else
            {
                calculateChecksum=true;
            }

            if (calculateChecksum)
            {
                //We need to checksum those files that contain our default IP or install path data
                Stream fs;
                // Text config files under httpd\conf\, php\php.ini or php\extras\, except
                // certificate, key and binary extensions, plus any php.ini or .htaccess anywhere,
                // are checksummed after being rewritten.
                if (
                    (
                     (
                        filename.IndexOf(installPath + "httpd\\conf\\") == 0
                        ||
                        filename.IndexOf(installPath + "php\\php.ini") == 0
                        ||
                        filename.IndexOf(installPath + "php\\extras\\") == 0
                     )
                     &&
                     (
                       (!filename.EndsWith(".crt"))
                      &&(!filename.EndsWith(".ca-bundle"))
                      &&(!filename.EndsWith(".pem"))
                      &&(!filename.EndsWith(".key"))
                      &&(!filename.EndsWith(".exe"))
                      &&(!filename.EndsWith(".bin"))
                     )
                    )
                    ||
                    (
                             (filename.EndsWith("\\php.ini"))
                        ||   (filename.EndsWith("\\.htaccess"))
                    )
                    )
                {
                    string fileContents = File.ReadAllText(this.realfilename);

                    // The checksum covers the rewritten text, not the bytes on disk; ASCII
                    // encoding turns any non-ASCII character into '?'.
                    fileContents = frmMain.UpdateFileSystem_RewriteConfigFileSetAsRemote(fileContents, installPath);
                    fs = new MemoryStream(Encoding.ASCII.GetBytes(fileContents));
                }
                else
                {
                    fs = new MemoryStream(File.ReadAllBytes(filename));
                }

                StringBuilder checksumSB = new StringBuilder((char)0x00 + "" + (char)0 + "" + (char)0 + "" + (char)0 + "" + (char)0 + "" + (char)0 + "" + (char)0 + "" + (char)0);
                // XORs the stream in 8-byte blocks into the accumulator; e.g. bytes 1..10 give
                // 1^9=8 and 2^10=8 in the first two positions, and the rest stay 3..8.
                while (fs.Position < fs.Length)
                {
                    // A short final block only affects its first num positions.
                    byte[] buffer = new byte[8];
                    int num = fs.Read(buffer, 0, 8);
                    for (int n = 0; n < num; n++)
                        checksumSB[n] = (char)((byte)checksumSB[n] ^ buffer[n]);
                }
                fs.Close();

                checksum = checksumSB.ToString();

                // Stores the fresh checksum with the current size and time, so the next
                // construction for an unchanged file hits the cache.
                FileChecksum.SetCache(this);
            }
        }


        /// <summary>
        /// Adds or replaces the entry under its mapped filename; it always marks the cache
        /// modified, even when the entry is unchanged.
        /// </summary>
        public static void SetCache(FileChecksum fileChecksum)
        {
            CacheWasModified = true;

            if (Cache.ContainsKey(fileChecksum.filename))
            {
                Cache[fileChecksum.filename] = new CachedDataObj(fileChecksum);
            } else
            {
                Cache.Add(fileChecksum.filename, new CachedDataObj(fileChecksum));
            }
        }
        /// <summary>
        /// Finds the entry by real path, scanning values because the key is the mapped name; if
        /// none matches, the cache and its flag stay unchanged.
        /// </summary>
        public static void DeleteCache(string realfilename)
        {
            string filename = "";
            foreach (CachedDataObj cdo in Cache.Values)
            {
                if (cdo.realfilename == realfilename)
                {
                    filename = cdo.filename;
                    break;
                }
            }
            if (filename == "")
                return;
            CacheWasModified = true;
            Cache.Remove(filename);
        }

        public static void WriteCacheFile()
        {
            string cacheDir = frmMain.getInstallPath();
            if (!Directory.Exists(cacheDir))
                Directory.CreateDirectory(cacheDir);
            string cacheFile = cacheDir + "\\filechecksumcache.bin";
                
            // Cleared before writing, so it stays cleared even when the file cannot be opened and
            // nothing is saved.
            CacheWasModified = false;

            // Entries whose real file no longer exists are collected first and removed after the
            // loop, because the dictionary cannot change while it is enumerated.
            List<string> deleteKeys = new List<string>();
            foreach (CachedDataObj cdo in Cache.Values)
            {
                if (!File.Exists(cdo.realfilename))
                    deleteKeys.Add(cdo.filename);
            }
            foreach (string deleteKey in deleteKeys)
                Cache.Remove(deleteKey);


            FileStream fs;
            try
            {
                // FileMode.Create truncates any previous cache file.
                fs = File.Open(cacheFile, FileMode.Create, FileAccess.Write);
            }
            catch (Exception ex)
            {
                return;
            }
            BinaryWriter bw = new BinaryWriter(fs);

            try
            {
                // Layout: header string, Int32 count, then per entry filename, realfilename and
                // checksum strings, mtime ticks and size; ReadCacheFile reads the fields in this
                // same order.
                bw.Write(fileheader);
                bw.Write(Cache.Count);

                foreach (CachedDataObj cdo in Cache.Values)
                {
                    bw.Write(cdo.filename);
                    bw.Write(cdo.realfilename);
                    bw.Write(cdo.checksum);
                    bw.Write(cdo.mtime.Ticks);
                    bw.Write(cdo.filesize);
                }
            }
            finally
            {
                bw.Close();
                fs.Close();
            }
            try
            {
                // Adds an allow rule giving the "everyone" account full control; any failure here
                // is ignored because the data is already written.
                FileSecurity fSecurity = File.GetAccessControl(cacheFile);
                fSecurity.AddAccessRule(new FileSystemAccessRule(@"everyone", FileSystemRights.FullControl, AccessControlType.Allow));
                File.SetAccessControl(cacheFile, fSecurity);
            }
            catch (Exception ex)
            {

            }
        }
        public static void ReadCacheFile()
        {
            CacheWasModified = false;
            // Starts from an empty cache, so a missing, unopenable or wrongly headed file leaves
            // nothing cached.
            Cache = new Dictionary<string, CachedDataObj>();

            string cacheFile = frmMain.getInstallPath() + "\\filechecksumcache.bin";
            if (!File.Exists(cacheFile))
            {
                return;
            }

            FileStream fs;
            try
            {
                fs = File.Open(cacheFile, FileMode.Open, FileAccess.Read);
            }
            catch (Exception ex)
            {
                return;
            }
            BinaryReader br = new BinaryReader(fs);
            try
            {
                if (br.ReadString() != fileheader)
                {
                    br.Close();
                    fs.Close();
                    return;
                }
                int count = br.ReadInt32();

                for (int n = 0; n < count; n++)
                {
                    CachedDataObj cdo;
                    cdo.filename = br.ReadString();
                    cdo.realfilename = br.ReadString();
                    cdo.checksum = br.ReadString();
                    cdo.mtime = new DateTime(br.ReadInt64());
                    cdo.filesize = br.ReadInt64();
                    // When a key appears twice, the first entry read wins.
                    if (!Cache.ContainsKey(cdo.filename))
                        Cache.Add(cdo.filename, cdo);
                }
            }
            catch (EndOfStreamException ex)
            {
                //A truncated cache keeps the entries read before its end
            }


            br.Close();
            fs.Close();
        }
    }
    /// <summary>
    /// One cache record, copying a FileChecksum's names and checksum together with the size and
    /// time of its real file.
    /// </summary>
    struct CachedDataObj
    {
        public string filename;
        public string realfilename;
        public string checksum;
        public DateTime mtime;
        public Int64 filesize;
        public CachedDataObj(FileChecksum fromFileChecksum)
        {
            filename = fromFileChecksum.filename;
            realfilename = fromFileChecksum.realfilename;
            checksum = fromFileChecksum.checksum;
            FileInfo fi = new FileInfo(fromFileChecksum.realfilename);
            if (fi.Exists)
            {
                mtime = fi.LastWriteTime;
                filesize = fi.Length;
            }
            else
            {
                // A missing file gets size -1, which never equals the length of an existing file,
                // so the size check in the constructor forces a recomputation.
                mtime = DateTime.FromBinary(0);
                filesize = -1;
            }
        }
    }
}
