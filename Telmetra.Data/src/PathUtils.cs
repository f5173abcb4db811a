using System;
using System.IO;

namespace Telmetra.Data
{
    /// <summary>
    /// Where Telmetra keeps its data. Everything lives under TelmetraDataPath: the common
    /// application data folder, or the folder named by the TELMETRA_DATA environment variable.
    /// </summary>
    public static class PathUtils
    {
        /// <summary>
        /// Staging needs at least this much free space on the data drive.
        /// </summary>
        const long MinStageFreeSpace = 1024L * 1024 * 1024;

        public static string TelmetraDataPath
        {
            get
            {
                string path = Environment.GetEnvironmentVariable("TELMETRA_DATA");
                if (string.IsNullOrEmpty(path))
                    path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Telmetra");
                return path;
            }
        }

        public static string TelmetraDbPath
        {
            get { return Path.Combine(TelmetraDataPath, "Db"); }
        }

        public static string TelmetraSyncDbFile
        {
            get { return Path.Combine(TelmetraDbPath, "sync.db"); }
        }

        public static string TelmetraSyncDbV2File
        {
            get { return Path.Combine(TelmetraDbPath, "sync2.db"); }
        }

        /// <summary>
        /// The dedupe database of the earlier version, migrated and then deleted.
        /// </summary>
        public static string TelmetraDbFile
        {
            get { return Path.Combine(TelmetraDbPath, "Telmetra.db"); }
        }

        /// <summary>
        /// The settings file of the earlier version, migrated into sync.db.
        /// </summary>
        public static string SettingsFilePath
        {
            get { return Path.Combine(TelmetraDataPath, "Settings.xml"); }
        }

        /// <summary>
        /// Holds fs.db, the server's list of backed up files.
        /// </summary>
        public static string RestoreConfigPath
        {
            get { return Path.Combine(TelmetraDataPath, "Restore"); }
        }

        public static string DefaultStagePath
        {
            get { return Path.Combine(TelmetraDataPath, "Stage"); }
        }

        public static bool IsEnoughStageStorage()
        {
            try
            {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(TelmetraDataPath)));
                return drive.AvailableFreeSpace >= MinStageFreeSpace;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The part after the last separator. Paths from Windows use '\', so both separators
        /// count on every system.
        /// </summary>
        public static string GetFileName(string path)
        {
            if (path == null)
                return null;
            return path.Substring(path.LastIndexOfAny(new char[] { '\\', '/' }) + 1);
        }

        /// <summary>
        /// The part before the last separator, or an empty string when there is none.
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            if (path == null)
                return null;
            int sep = path.LastIndexOfAny(new char[] { '\\', '/' });
            return sep < 0 ? string.Empty : path.Substring(0, sep);
        }
    }
}
