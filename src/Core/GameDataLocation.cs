using System;
using System.IO;

namespace BrileVel.Core
{
    /// <summary>
    /// Where downloaded game data lives: a data root inside the install, never in the Windows
    /// folder.
    /// </summary>
    public static class GameDataLocation
    {
        public const string DataDirName = "GameData";

        public static string DefaultDataRoot(string installRoot)
        {
            return Path.Combine(installRoot, DataDirName);
        }

        /// <summary>null when the data root can be used, else a Vietnamese reason.</summary>
        public static string ValidateDataRoot(string dataRoot)
        {
            if (string.IsNullOrWhiteSpace(dataRoot) || !Path.IsPathRooted(dataRoot))
                return "Thư mục dữ liệu game phải là đường dẫn đầy đủ.";
            if (IsUnderWindowsDir(Path.GetFullPath(dataRoot)))
                return "Không lưu dữ liệu game trong thư mục Windows.";
            return null;
        }

        /// <summary>
        /// True for the Windows folder and anything below it. A host that has no Windows folder
        /// (an empty path) matches nothing.
        /// </summary>
        public static bool IsUnderWindowsDir(string fullPath)
        {
            string win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(win) || string.IsNullOrEmpty(fullPath)) return false;
            win = win.TrimEnd('\\', '/');
            string p = fullPath.TrimEnd('\\', '/');
            return string.Equals(p, win, StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(win + "\\", StringComparison.OrdinalIgnoreCase)
                || p.StartsWith(win + "/", StringComparison.OrdinalIgnoreCase);
        }
    }
}
