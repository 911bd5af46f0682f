using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using BrileVel.Core;

namespace BrileVel.Win {
    /// <summary>
    /// Replaces the running FensaNia.exe with the catalog's launcher entry and restarts it with
    /// --after-update. A running exe can be renamed but not overwritten, so the old file is moved
    /// aside to FensaNia.exe.old and removed on a later start.
    /// </summary>
    internal static class SelfUpdater {
        public const string AfterUpdateArg = "--after-update";

        public static bool NeedsUpdate(Catalog catalog) {
            LauncherEntry l = catalog == null ? null : catalog.Launcher;
            return l != null && !string.IsNullOrEmpty(l.Version) && l.Version != LauncherEnv.Version;
        }

        public static bool TryUpdateAndRestart(Catalog catalog, ICdnSource cdn, string[] args, CancellationToken ct, out string error) {
            LauncherEntry l = catalog.Launcher;
            string exe = Path.GetFullPath(LauncherEnv.ExePath);
            string fresh = exe + ".new", old = exe + ".old";
            bool swapped = false;
            try {
                BlobFetcher.Fetch(cdn, l.Path, l.Md5, l.Size, Branding.LauncherExe + " " + l.Version, fresh, null, ct);
                if (!SignerPolicy.MayReplace(Authenticode.GetValidSignerThumbprint(exe), Authenticode.GetValidSignerThumbprint(fresh)))
                    throw new InvalidDataException("Bản " + l.Version + " không cùng chữ ký với bản đang chạy.");
                FileOps.DeleteIfExists(old);
                File.Move(exe, old);
                swapped = true;
                File.Move(fresh, exe);

                StringBuilder line = new StringBuilder();
                foreach (string a in args)
                    if (a != AfterUpdateArg) line.Append(Quote(a)).Append(' ');
                line.Append(AfterUpdateArg);
                ProcessStartInfo psi = new ProcessStartInfo(exe, line.ToString()) {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exe)
                };
                Process.Start(psi)?.Dispose();
                error = null;
                return true;
            } catch (Exception e) {
                if (swapped) {
                    // The current exe goes back in place, so this run and the next start as before.
                    FileOps.TryDelete(exe);
                    try { File.Move(old, exe); } catch (Exception) { }
                }
                FileOps.TryDelete(fresh);
                error = e.Message;
                return false;
            }
        }

        /// <summary>Removes the file an earlier swap left beside the exe.</summary>
        public static void RemoveLeftover() {
            FileOps.TryDelete(Path.GetFullPath(LauncherEnv.ExePath) + ".old");
        }

        private static string Quote(string a) {
            return a.Length > 0 && a.IndexOfAny(new[] { ' ', '\t', '"' }) < 0 ? a : "\"" + a.Replace("\"", "\\\"") + "\"";
        }
    }
}
