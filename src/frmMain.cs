/*
 * Lists every file under the program's own folder with its checksum, reusing the FileChecksum
 * cache and saving it only when the scan changed it. It also supplies the folder lookup and a
 * rewrite that swaps that folder for the remote install path in config text.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PelraNix
{
    class frmMain : Form
    {
        //The install path that the remote's copies of the config files hold
        public const string remoteInstallPath = "C:\\Server\\";

        private ListBox lstFiles = new ListBox();

        public frmMain()
        {
            Width = 700;
            lstFiles.Dock = DockStyle.Fill;
            Controls.Add(lstFiles);
            Load += new EventHandler(frmMain_Load);
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            // The cache is read before any FileChecksum is built so the scan can reuse stored
            // entries.
            FileChecksum.ReadCacheFile();
            string installPath = getInstallPath() + "\\";
            foreach (string file in Directory.GetFiles(installPath, "*", SearchOption.AllDirectories))
            {
                FileChecksum fileChecksum = new FileChecksum(file, installPath);
                lstFiles.Items.Add(fileChecksum.filename + ": " + fileChecksum.checksum_debug_string);
            }
            if (FileChecksum.CacheWasModified)
                FileChecksum.WriteCacheFile();
        }

        public static string getInstallPath()
        {
            // Example: a base directory "C:/App/" trims to "C:/App" and becomes "C:\App", so
            // callers append the separator themselves.
            return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/').Replace("/", "\\");
        }

        public static string UpdateFileSystem_RewriteConfigFileSetAsRemote(string fileContents, string installPath)
        {
            // The backslash form is replaced first, then the forward-slash form, so "D:/Inst/php"
            // with install path "D:\Inst\" becomes "C:/Server/php".
            return fileContents.Replace(installPath, remoteInstallPath).Replace(installPath.Replace("\\", "/"), remoteInstallPath.Replace("\\", "/"));
        }
    }
}
