/*
 * Carries out the install against the package that setupFile has opened. installFiles streams each
 * listed entry from the package into the destination folder in 1 MiB chunks, checking MainForm for
 * a stop and reporting overall percent progress. CreateUninstaller writes uninstall.json and an
 * Uninstall key under HKEY_LOCAL_MACHINE, and GetLastInstallDir reads that key back. The key name
 * comes from the package JSON's appRegKey, so setupFile.init must have succeeded before either
 * registry method runs. deleteDirectoryTree and safeDeleteFile remove an installed folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;

namespace Install
{
    /// <summary>
    /// The install engine: copies the package's files, registers the uninstaller and deletes
    /// folders on roll-back.
    /// </summary>
    public static class Install
    {
        /// <summary>
        /// Relative to HKEY_LOCAL_MACHINE; the trailing backslash lets appKey append the package's
        /// key name directly.
        /// </summary>
        const string uninstallKey = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\";
        /// <summary>
        /// 1 MiB (1,048,576 bytes): the copy buffer's size and the largest single read.
        /// </summary>
        const int chunkSize = 1 << 20;

        /// <summary>
        /// Built on each use from setupFile.json; e.g. appRegKey "InstallTestsApp" gives
        /// ...\Uninstall\InstallTestsApp.
        /// </summary>
        static string appKey { get { return uninstallKey + (string)setupFile.json["appRegKey"]; } }

        /// <summary>
        /// Reports the space the current user may use and the total size of the drive holding
        /// folder; any exception gives false with both outputs set to zero.
        /// </summary>
        public static bool FolderFreeBytes(string folder, out ulong userFree, out ulong totalSize)
        {
            try
            {
                DriveInfo drive = new DriveInfo(Path.GetPathRoot(folder));
                userFree = (ulong)drive.AvailableFreeSpace;
                totalSize = (ulong)drive.TotalSize;
                return true;
            }
            catch (Exception)
            {
                userFree = 0;
                totalSize = 0;
                return false;
            }
        }

        /// <summary>
        /// Writes each entry to destPath\name in chunks, moving the progress bar. False when the
        /// user stops the install during copying or a file can't be written; the caller checks
        /// for a stop once more after it.
        /// </summary>
        public static bool installFiles(string destPath, JObject[] list, ulong totalSize)
        {
            // One buffer is reused for every file, and each read asks for at most the entry's
            // remaining bytes.
            byte[] buffer = new byte[chunkSize];
            // A running byte count across all files, so progress covers the whole install rather
            // than one file.
            ulong done = 0;
            try
            {
                Directory.CreateDirectory(destPath);
                foreach (JObject entry in list)
                {
                    string target = Path.Combine(destPath, (string)entry["name"]);
                    // Entry names may hold subfolders (e.g. bin\data.txt), so each file's own
                    // folder is created first.
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    long left = (long)entry["size"];
                    // The package stream starts at the entry's offset, and copying stops by the
                    // size count rather than at end of stream, since other entries follow in the
                    // package.
                    using (Stream src = setupFile.openEntry(entry))
                    using (FileStream dst = new FileStream(target, FileMode.Create, FileAccess.Write))
                    {
                        while (left > 0)
                        {
                            // Checked before every chunk, so a stop takes effect within 1 MiB of
                            // copying; the partly written file stays on disk.
                            if (MainForm.isInstallingStopped()){
                                return false;
                            }
                            int n = src.Read(buffer, 0, (int)Math.Min(left, chunkSize));
                            // A zero read before size bytes means the package is shorter than its
                            // JSON says; the exception reaches the catch below with the target
                            // path as its message.
                            if (n <= 0){
                                throw new EndOfStreamException(target);
                            }
                            dst.Write(buffer, 0, n);
                            left -= n;
                            done += (ulong)n;
                            // Whole-install percentage: e.g. 524,288 bytes done of a
                            // 1,048,576-byte total gives 50.
                            MainForm.setInstallingProgress((int)(100 * done / totalSize));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                MainForm.installingMsgBox(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the uninstaller's settings to destPath\uninstall.json and registers it under the
        /// package's appRegKey.
        /// </summary>
        public static bool CreateUninstaller(string destPath, int sizeKB, string paramsJson)
        {
            try
            {
                // Written before the registry key, so if the registry write fails, uninstall.json
                // is already on disk when false is returned.
                File.WriteAllText(Path.Combine(destPath, "uninstall.json"), paramsJson);
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(appKey))
                {
                    key.SetValue("DisplayName", (string)setupFile.json["appName"]);
                    key.SetValue("InstallLocation", destPath);
                    // EstimatedSize is stored as a DWORD in kilobytes.
                    key.SetValue("EstimatedSize", sizeKB, RegistryValueKind.DWord);
                    // Quoted so that a destPath containing spaces still reads as one executable
                    // path.
                    key.SetValue("UninstallString", "\"" + destPath + "\\uninstall.exe\"");
                }
                return true;
            }
            catch (Exception e)
            {
                MainForm.installingMsgBox(e.Message, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        public static string GetLastInstallDir()
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(appKey))
            {
                // A missing key and a missing value both give an empty string.
                return key == null ? "" : (string)key.GetValue("InstallLocation", "");
            }
        }

        /// <summary>
        /// Deletes every file under path, reporting each, then the folders deepest first and path
        /// itself.
        /// </summary>
        public static void deleteDirectoryTree(string path, Action<string> onDeleted)
        {
            // Files go first so that each folder is empty by the time the non-recursive
            // Directory.Delete reaches it; force clears read-only attributes.
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
            {
                safeDeleteFile(file, true);
                onDeleted(file);
            }
            // Sorting by path length puts every child before its parent, because a child's path
            // extends its parent's; e.g. app\a\b is deleted before app\a.
            foreach (string dir in Directory.GetDirectories(path, "*", SearchOption.AllDirectories).OrderByDescending(d => d.Length))
            {
                Directory.Delete(dir);
            }
            Directory.Delete(path);
        }

        /// <summary>
        /// A missing file counts as success; force resets attributes to Normal so a read-only file
        /// can be deleted; any exception returns false instead of propagating.
        /// </summary>
        public static bool safeDeleteFile(string fileName, bool force)
        {
            try
            {
                if (File.Exists(fileName)){
                    if (force){
                        File.SetAttributes(fileName, FileAttributes.Normal);
                    }
                    File.Delete(fileName);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
