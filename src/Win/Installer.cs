using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using BrileVel.Core;

namespace BrileVel.Win {
    /// <summary>
    /// Setup and removal of the launcher: the install folder and its data root, the record that
    /// tells an installed copy from the downloaded one, shortcuts and the uninstall entry.
    /// </summary>
    internal static class Installer {
        /// <summary>The file in a game folder that tells the game where its data goes.</summary>
        public const string DataMarkerName = "BrileVelData.txt";

        private static string RecordKey { get { return @"Software\" + Branding.Publisher + @"\" + LauncherEnv.Brand.RegKey; } }
        private static string UninstallKey { get { return @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + LauncherEnv.Brand.RegKey; } }

        /// <summary>
        /// The full path, without a trailing separator, ending in the product folder: a picked
        /// "D:\Games" becomes "D:\Games\FensaNia", so the launcher never owns a folder it shares.
        /// </summary>
        public static string NormalizeInstallDir(string dir) {
            string full = Path.GetFullPath(dir.Trim());
            string root = Path.GetPathRoot(full);
            if (full.Length > root.Length) full = full.TrimEnd('\\', '/');
            string folder = LauncherEnv.Brand.FolderName;
            return string.Equals(Path.GetFileName(full), folder, StringComparison.OrdinalIgnoreCase) ? full : Path.Combine(full, folder);
        }

        /// <summary>Free bytes on a drive; null when it can't be read.</summary>
        public static long? DriveFreeBytes(string drive) {
            try { return new DriveInfo(drive).AvailableFreeSpace; } catch (Exception) { return null; }
        }

        /// <summary>Installs the running exe into the normalized folder and returns that root.</summary>
        public static string Install(string dir, bool desktop) {
            string root = NormalizeInstallDir(dir);
            string dataRoot = GameDataLocation.DefaultDataRoot(root);
            string problem = GameDataLocation.ValidateDataRoot(dataRoot);
            if (problem != null) throw new ArgumentException(problem);

            Directory.CreateDirectory(root);
            string exe = Path.Combine(root, Branding.LauncherExe);
            string self = Path.GetFullPath(LauncherEnv.ExePath);
            if (!string.Equals(self, Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase)) File.Copy(self, exe, true);
            Directory.CreateDirectory(dataRoot);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RecordKey)) {
                k.SetValue("InstallDir", root);
                k.SetValue("DataRoot", dataRoot);
            }
            string name = LauncherEnv.Brand.AppName + ".lnk";
            CreateShortcut(Path.Combine(StartMenuDir(), name), exe, "", root, exe);
            if (desktop) CreateShortcut(Path.Combine(DesktopDir(), name), exe, "", root, exe);
            WriteUninstallEntry(root);
            return root;
        }

        /// <summary>The install root the install recorded, or null.</summary>
        public static string FindInstallDir() { return Recorded("InstallDir"); }

        /// <summary>The data root the install recorded, or null.</summary>
        public static string FindDataRoot() { return Recorded("DataRoot"); }

        private static string Recorded(string name) {
            try {
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RecordKey)) return k?.GetValue(name) as string;
            } catch (Exception) { return null; }
        }

        /// <summary>True when root is the folder this environment's install recorded.</summary>
        public static bool IsInstalledAt(string root) {
            string dir = FindInstallDir();
            return dir != null && string.Equals(Path.GetFullPath(dir).TrimEnd('\\', '/'),
                                                Path.GetFullPath(root).TrimEnd('\\', '/'), StringComparison.OrdinalIgnoreCase);
        }

        public static void WriteUninstallEntry(string root) {
            string exe = Path.Combine(root, Branding.LauncherExe);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                k.SetValue("DisplayName", LauncherEnv.Brand.AppName);
                k.SetValue("DisplayVersion", LauncherEnv.Version);
                k.SetValue("Publisher", Branding.Publisher);
                k.SetValue("InstallLocation", root);
                k.SetValue("DisplayIcon", exe);
                k.SetValue("UninstallString", "\"" + exe + "\" --uninstall");
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            }
        }

        /// <summary>Desktop and Start Menu shortcuts that start the launcher with --play &lt;id&gt;, with the game's icon.</summary>
        public static void CreateGameShortcuts(string launcherExe, GameEntry game, string gameExe) {
            string name = LauncherEnv.Brand.GameShortcutName(game.Name) + ".lnk";
            string args = "--play " + game.Id;
            string dir = Path.GetDirectoryName(launcherExe);
            CreateShortcut(Path.Combine(DesktopDir(), name), launcherExe, args, dir, gameExe);
            CreateShortcut(Path.Combine(StartMenuDir(), name), launcherExe, args, dir, gameExe);
        }

        /// <summary>
        /// Where the game's data goes: with an allowed dataDir, a folder under the install's data
        /// root named by the game folder's marker; otherwise the game keeps its own LocalLow
        /// folder and this returns null.
        /// </summary>
        public static string SyncGameDataMarker(string gameDir, GameEntry game) {
            string marker = Path.Combine(gameDir, DataMarkerName);
            if (game == null || !DataDirRule.IsAllowed(game.DataDir)) {
                FileOps.DeleteIfExists(marker);
                return null;
            }
            string dataRoot = FindDataRoot();
            if (string.IsNullOrEmpty(dataRoot)) throw new IOException("Bản cài không ghi thư mục dữ liệu game.");
            string[] segs = game.DataDir.Split('/', '\\');
            string dir = Path.Combine(dataRoot, segs[1], segs[2]);
            Directory.CreateDirectory(dir);
            if (!File.Exists(marker) || File.ReadAllText(marker) != dir) File.WriteAllText(marker, dir);
            return dir;
        }

        /// <summary>
        /// Removes games, data, shortcuts, the uninstall entry, the install record and everything
        /// in root but the running exe, then hands the exe and the empty root to a script that
        /// waits for this process to exit.
        /// </summary>
        public static void Uninstall(string root, Catalog catalog) {
            string games = Path.Combine(root, Branding.GamesDir);
            if (Directory.Exists(games)) Directory.Delete(games, true);
            string dataRoot = FindDataRoot();
            if (Directory.Exists(dataRoot)) Directory.Delete(dataRoot, true);

            string app = LauncherEnv.Brand.AppName + ".lnk";
            foreach (string folder in new[] { DesktopDir(), StartMenuDir() }) {
                FileOps.DeleteIfExists(Path.Combine(folder, app));
                if (catalog != null && catalog.Games != null)
                    foreach (GameEntry g in catalog.Games)
                        if (g != null) FileOps.DeleteIfExists(Path.Combine(folder, LauncherEnv.Brand.GameShortcutName(g.Name) + ".lnk"));
            }
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(RecordKey, false);

            string self = Path.GetFullPath(LauncherEnv.ExePath);
            foreach (string d in Directory.GetDirectories(root)) Directory.Delete(d, true);
            foreach (string f in Directory.GetFiles(root))
                if (!string.Equals(Path.GetFullPath(f), self, StringComparison.OrdinalIgnoreCase)) FileOps.DeleteIfExists(f);

            string script = UninstallScript.Build(Process.GetCurrentProcess().Id, Path.Combine(root, Branding.LauncherExe), root);
            ProcessStartInfo psi = new ProcessStartInfo("powershell.exe",
                "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + UninstallScript.Encode(script)) {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetTempPath()
            };
            Process.Start(psi)?.Dispose();
        }

        private static string DesktopDir() {
            return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        /// <summary>The Start Menu's Programs folder; where the host names none, the place Windows keeps it under the roaming profile.</summary>
        public static string StartMenuDir() {
            string dir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
            return dir.Length > 0 ? dir
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
        }

        /// <summary>A .lnk through Windows' WScript.Shell COM object.</summary>
        private static void CreateShortcut(string lnk, string target, string args, string workDir, string icon) {
            Directory.CreateDirectory(Path.GetDirectoryName(lnk));
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
            dynamic sc = shell.CreateShortcut(lnk);
            sc.TargetPath = target;
            sc.Arguments = args;
            sc.WorkingDirectory = workDir;
            sc.IconLocation = icon + ",0";
            sc.Save();
        }
    }
}
