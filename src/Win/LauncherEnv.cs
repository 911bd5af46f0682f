/*
 * Exposes values read from the launcher assembly: its version, its path, an environment name and
 * CDN base list taken from assembly metadata, and the branding built from that environment. A
 * small logger appends timestamped lines to a size-capped file under an install root.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BrileVel.Core;

namespace BrileVel.Win {
    internal static class LauncherEnv {
        /// <summary>Informational version without the source-revision suffix (`1.0.0+rev7` → `1.0.0`).</summary>
        public static string Version {
            get {
                AssemblyInformationalVersionAttribute att = typeof(LauncherEnv).Assembly
                    .GetCustomAttribute<AssemblyInformationalVersionAttribute>();
                // Falls back to the assembly version when no informational version attribute
                // exists. A value with no '+' is returned whole.
                string raw = att != null ? att.InformationalVersion : typeof(LauncherEnv).Assembly.GetName().Version.ToString();
                int plus = raw.IndexOf('+');
                return plus < 0 ? raw : raw.Substring(0, plus);
            }
        }

        /// <summary>The launcher EXE.</summary>
        public static string ExePath { get { return Assembly.GetExecutingAssembly().Location; } }
        /// <summary>
        /// Returns the first metadata value whose key matches exactly, case-sensitively, and whose
        /// value is not blank. Otherwise it returns null.
        /// </summary>
        private static string Meta(string key) {
            foreach (AssemblyMetadataAttribute att in typeof(LauncherEnv).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                if (string.Equals(att.Key, key, StringComparison.Ordinal) && !string.IsNullOrWhiteSpace(att.Value)) return att.Value;
            return null;
        }

        /// <summary>
        /// Static fields initialise in textual order, so Env is set before Brand is built from it.
        /// </summary>
        public static readonly string Env = Meta("MelsaTecEnv") ?? "stg";
        /// <summary>The effective CDN base set (CSV in assembly metadata).</summary>
        public static readonly List<string> CdnBases = CdnClient.SplitBases(Meta("MelsaTecCdn")).ToList();
        public static readonly Branding Brand = new Branding(Env);
    }

    internal static class Log {
        private const long MaxBytes = 1024 * 1024;
        private static readonly object Gate = new object();
        public static void Write(string root, string line) {
            // Without a root there is no log location, so the line is dropped.
            if (string.IsNullOrEmpty(root)) return;
            // Every failure is swallowed, so logging can never break an install or launch.
            try {
                // The lock keeps concurrent writers in this process from interleaving the size
                // check, delete and append.
                lock (Gate) {
                    string dir = Path.Combine(root, ".melsatec");
                    Directory.CreateDirectory(dir);
                    string path = Path.Combine(dir, "launcher.log");
                    // Once the file passes 1,048,576 bytes it is deleted and started fresh, so it
                    // grows to at most about that size plus one line.
                    if (File.Exists(path) && new FileInfo(path).Length > MaxBytes) File.Delete(path);
                    File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + line + Environment.NewLine, Encoding.UTF8);
                }
            } catch (Exception) { }
        }
    }
}
