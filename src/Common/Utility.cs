using System;
using System.Diagnostics;
using System.IO;

namespace SC.Common
{
    /// <summary>
    /// Process and folder checks used before and during a collection.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// True when a process of that name is running. With excludeCurrentProcess the calling
        /// process itself does not count.
        /// </summary>
        public static bool IsRunningProcess(string processName, bool excludeCurrentProcess)
        {
            int currentId = Process.GetCurrentProcess().Id;
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                if (!excludeCurrentProcess || process.Id != currentId)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// True when the folder exists and a file can be written in it.
        /// </summary>
        public static bool DirectoryIsValid(string path)
        {
            if (!Directory.Exists(path))
                return false;
            try
            {
                using (File.Create(Path.Combine(path, Path.GetRandomFileName()), 1, FileOptions.DeleteOnClose))
                {
                }
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        /// <summary>
        /// Total bytes of the files in the folder and all its subfolders.
        /// </summary>
        public static long GetDirectoryLength(string path)
        {
            long length = 0;
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                length += new FileInfo(file).Length;
            return length;
        }
    }
}
