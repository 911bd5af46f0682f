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

        /// <summary>Best effort: a file that can't be deleted now is left for a later run.</summary>
        public static bool TryDelete(string path)
        {
            try { DeleteIfExists(path); return true; }
            catch (Exception) { return false; }
        }
    }
}
