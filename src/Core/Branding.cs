using System;
using System.IO;

namespace BrileVel.Core
{
    /// <summary>
    /// Central source of truth for the "FensaNia" product names + installed layout.
    /// Built once per environment. PROD keeps the plain names; stg/dev install to
    /// deliberately different paths so a test build can never overwrite the production install.
    ///
    ///   env   app name                 folder              games root   reg key
    ///   stg   "FensaNia (STG)"   "FensaNia STG" "Games"      "FensaNia-STG"
    ///   dev   "FensaNia (DEV)"   "FensaNia DEV" "Games"      "FensaNia-DEV"
    ///   prod  "FensaNia"         "FensaNia"     "Games"      "FensaNia"
    ///
    /// GamesDir is "Games" for EVERY environment.
    /// </summary>
    public sealed class Branding
    {
        public const string LauncherExe = "FensaNia.exe";
        /// <summary>
        /// Because this is the same for every environment, separation between environments comes
        /// only from the install root (FolderName) each one uses.
        /// </summary>
        public const string GamesDir = "Games";      // games root — SAME for every env (see doc above)
        public const string Publisher = "MelsaTec";

        public readonly string Env;                  // "prod" | "stg" | "dev"
        public bool IsProd { get { return Env == "prod"; } }

        public Branding(string env)
        {
            // Null or blank means "stg", not prod. Only the exact normalized value "prod" gives
            // the plain names.
            Env = string.IsNullOrWhiteSpace(env) ? "stg" : env.Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Empty for prod. Otherwise " (STG)" or " (DEV)", used by both AppName and the game
        /// shortcut names.
        /// </summary>
        private string Suffix { get { return IsProd ? "" : " (" + Env.ToUpperInvariant() + ")"; } }

        public string AppName { get { return "FensaNia" + Suffix; } }
        /// <summary>
        /// Prod gives "FensaNia". An "stg" environment gives "FensaNia STG".
        /// </summary>
        public string FolderName { get { return IsProd ? "FensaNia" : "FensaNia " + Env.ToUpperInvariant(); } }
        public string RegKey { get { return IsProd ? "FensaNia" : "FensaNia-" + Env.ToUpperInvariant(); } }
        /// <summary>Desktop + Start Menu shortcut name (per game): "&lt;Game&gt; (ENV)", e.g. "Bua Linh Du Ve (STG)".</summary>
        public string GameShortcutName(string gameName) { return gameName + Suffix; }

        /// <summary>Per-environment single-instance mutex name. Distinct per env so a STG build and a
        /// production install can run side by side without one blocking the other.</summary>
        public string MutexName { get { return "Local\\" + RegKey + "-launcher"; } }

        /// <summary>Default install dir: %LOCALAPPDATA%\Programs\&lt;FolderName&gt;.</summary>
        public string DefaultInstallDir(string localAppData)
        {
            return Path.Combine(localAppData, "Programs", FolderName);
        }

        /// <summary>A game's data folder under the launcher: &lt;root&gt;\Games\&lt;folder&gt;.</summary>
        public static string GameDir(string launcherRoot, string folder)
        {
            // Rejects empty names, ".", "..", and any character that is invalid in a file name,
            // including separators, so the result can't leave the Games folder.
            if (string.IsNullOrWhiteSpace(folder) ||
                folder.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                folder == "." || folder == "..")
                throw new InvalidDataException("Tên thư mục game không hợp lệ: " + folder);
            return Path.Combine(launcherRoot, GamesDir, folder);
        }

        /// <summary>
        /// Validates a user-chosen install folder. Must be a full local path; we forbid choosing
        /// the bare drive root (that'd deposit game files loose all over the drive) and Windows
        /// directories. null on success, else a Vietnamese reason.
        /// </summary>
        public static string ValidateInstallDir(string dir)
        {
            if (string.IsNullOrWhiteSpace(dir))
                return "Hãy chọn thư mục cài đặt.";
            // Rooted alone is not enough: "\foo" is rooted but has no drive. GetFullPath below
            // resolves it against the current drive.
            if (!Path.IsPathRooted(dir))
                return "Thư mục cài đặt phải là đường dẫn đầy đủ (vd C:\\Games\\FensaNia).";
            string full;
            try { full = Path.GetFullPath(dir); }
            catch (Exception) { return "Đường dẫn không hợp lệ."; }
            // A trimmed path with the same length as its trimmed root is the root itself. For
            // example, "D:\" and "D:" both trim to "D:".
            if (Path.GetPathRoot(full).TrimEnd('\\', '/').Length == full.TrimEnd('\\', '/').Length)
                return "Không cài thẳng vào gốc ổ đĩa — hãy chọn một thư mục con.";
            if (GameDataLocation.IsUnderWindowsDir(full))
                return "Không cài vào thư mục Windows.";
            return null;
        }
    }
}
