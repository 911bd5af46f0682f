using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BrileVel.Win {
    /// Decides whether anything -- the game, or a sibling install's detached relauncher -- still
    /// holds resources inside an install directory. Every check resolves the executable image
    /// path and compares directory prefixes; matching on process name alone would also catch an
    /// unrelated install running the same executable name.
    internal static class GameProcess {
        public const string LauncherArgName = "-brileVel";

        private const uint ProcessQueryLimitedInformation = 0x1000;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool QueryFullProcessImageNameW(IntPtr process, int flags,
                                                              StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// Counts live processes whose executable lives under installDir.
        public static int CountRunning(string installDir, string exeName) {
            string stem = Path.GetFileNameWithoutExtension(exeName);
            // The trailing separator stops a sibling folder with a shared prefix, such as "Game2"
            // under "Game", from matching.
            string prefix = Path.GetFullPath(installDir).TrimEnd('\\') + "\\";
            int n = 0;
            foreach (Process p in Process.GetProcessesByName(stem)) {
                using (p) {
                    try {
                        string file = p.MainModule?.FileName;
                        // A null module path is counted as running, which errs toward blocking.
                        if (file == null || file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) n++;
                    } catch (Win32Exception) {
                        n++;   // elevated: present but unreadable -- treat as blocking
                    } catch (InvalidOperationException) {
                        // exited between GetProcessesByName and the MainModule read
                    }
                }
            }
            return n;
        }

        /// Every live process located under installDir, as "name (pid)".
        public static List<string> ListFromDir(string installDir) {
            List<string> found = new List<string>();
            string prefix = Path.GetFullPath(installDir).TrimEnd('\\') + "\\";
            foreach (Process p in Process.GetProcesses()) {
                using (p) {
                    // The limited-query handle works on more processes than Process.MainModule
                    // does, and it does not throw per process.
                    string file = TryImagePath(p.Id);
                    if (file != null && file.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        found.Add(Path.GetFileName(file) + " (" + p.Id + ")");
                }
            }
            return found;
        }

        /// Full image path of pid, or null if the process is gone or inaccessible. Unprivileged
        /// callers simply cannot open protected/PPL processes; those are outside any install we
        /// host, so treating them as "not ours" is correct.
        private static string TryImagePath(int pid) {
            IntPtr h = OpenProcess(ProcessQueryLimitedInformation, false, pid);
            if (h == IntPtr.Zero) return null;
            try {
                StringBuilder sb = new StringBuilder(1024);
                // The size goes in as the buffer capacity and comes back as the character count
                // written, without the terminator.
                int size = sb.Capacity;
                return QueryFullProcessImageNameW(h, 0, sb, ref size) ? sb.ToString(0, size) : null;
            } finally {
                CloseHandle(h);
            }
        }

        /// Starts the installed game. The -brileVel flag hands it our exe path.
        public static void Launch(string installDir, string exeName, string launcherExe) {
            ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(installDir, exeName)) {
                WorkingDirectory = installDir,
                Arguments = LauncherArgName + " \"" + launcherExe + "\"",
                UseShellExecute = false
            };
            // Only the Process wrapper is released. The game keeps running and is not tracked.
            Process.Start(psi)?.Dispose();
        }
    }
}
