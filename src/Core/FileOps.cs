using System;
using System.IO;

namespace BrileVel.Core
{
    public static class FileOps
    {
        /// <summary>Deletes a file that may be missing or read-only.</summary>
        public static void DeleteIfExists(string path)
        {
            if (!File.Exists(path)) return;
            File.SetAttributes(path, FileAttributes.Normal);
            File.Delete(path);
        }

        /// <summary>Best effort: a file that can't be deleted stays where it is, and no error is raised.</summary>
        public static void TryDelete(string path)
        {
            try { DeleteIfExists(path); }
            catch (Exception) { }
        }
    }
}
