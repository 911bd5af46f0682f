using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using BrileVel.Core;

namespace BrileVel.Win {
    /// Sends launcher faults to the catalog's Sentry/Bugsly DSN. Called only from the seams
    /// that already have an error value in hand -- never from the launch path, never polling.
    /// The send happens off the UI thread and swallows every failure: a launcher that cannot
    /// reach telemetry must behave exactly as one whose telemetry is disabled.
    internal static class ErrorReporter {
        private static readonly object Gate = new object();
        /// <summary>
        /// Keyed by category and raw message. An identical fault is sent only once per process,
        /// even below MaxPerRun.
        /// </summary>
        private static readonly HashSet<string> Seen = new HashSet<string>(StringComparer.Ordinal);
        // At most five reports per process run: a wedged location failing on every version pick
        // plus one on the later check-again would otherwise fan into several issues.
        public const int MaxPerRun = 5;
        private const int TimeoutMs = 5000;
        private static int _sent;
        private static readonly Lazy<string> MachineIdLazy = new Lazy<string>(
            () => ErrorReport.MachineId(ReadMachineGuid()));

        /// Short code derived from the machine id. Never attributed to a Sentry user.
        public static string ShortCode {
            get { return ErrorReport.ShortCode(MachineIdLazy.Value); }
        }

        /// Appends the copyable short code to a user-facing message.
        public static string WithCode(string message) {
            return ErrorReport.WithCode(ShortCode, message);
        }

        public static void Report(string root, Catalog catalog, string category, string message,
                                  IDictionary<string, string> tags = null, string level = "error") {
            try {
                List<string> urls = new List<string>();
                foreach (string d in new[] { catalog?.Telemetry?.SentryDsn, catalog?.Telemetry?.BugslyDsn }) {
                    if (ErrorReport.TryBuildEnvelopeUrl(d, out string u) && !urls.Contains(u)) urls.Add(u);
                }
                // No valid DSN means telemetry is off. In that case nothing is counted, logged or
                // written to the cooldown state.
                if (urls.Count == 0) return;

                string key = category + "|" + message;
                lock (Gate) {
                    // The cap, the de-dup set and the on-disk cooldown are checked and claimed
                    // under one lock. This stops concurrent callers from both passing and
                    // overwriting the state file.
                    if (_sent >= MaxPerRun || !Seen.Add(key)) return;
                    // Warnings are passed to BudgetAllows separately, so they can be throttled
                    // differently from errors.
                    if (!TryClaimCooldown(root, category, string.Equals(level, "warning", StringComparison.Ordinal))) return;
                    _sent++;
                }

                string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                ErrorReport.Input input = new ErrorReport.Input {
                    EventId = Guid.NewGuid().ToString("N"),   // 32 lowercase hex, as Sentry requires
                    UtcNow = DateTime.UtcNow,
                    Env = catalog?.Env ?? LauncherEnv.Env,
                    LauncherVersion = LauncherEnv.Version,
                    Category = category,
                    Message = ErrorReport.Redact(message, profile),
                    Level = level,
                    // The tail rides along because a category alone rarely says what failed.
                    LogTail = ErrorReport.Redact(
                        ErrorReport.Tail(ReadLog(root), 16 * 1024), profile),
                    MachineId = MachineIdLazy.Value
                };
                input.Tags["os"] = Environment.OSVersion.VersionString;
                if (tags != null) foreach (KeyValuePair<string, string> t in tags)
                    input.Tags[t.Key] = ErrorReport.Redact(t.Value, profile);

                string body = ErrorReport.BuildEnvelope(input);
                // The envelope is built on the caller's thread, and only the network sends run on
                // the pool. Each URL is tried on its own, so one failing service does not stop the
                // others.
                ThreadPool.QueueUserWorkItem(_ => {
                    foreach (string url in urls) {
                        // The DSN in the URL is a public key, so an error can safely name the host and not the path.
                        string host = SafeHost(url);
                        try { Post(url, body); Log.Write(root, "[TELEMETRY] " + category + " → " + host); }
                        catch (Exception ex) { Log.Write(root, "[TELEMETRY_FAIL] " + category + " → " + host + " " + ex.Message); }
                    }
                });
            } catch (Exception ex) {
                Log.Write(root, "[TELEMETRY_FAIL] " + category + " " + ex.Message);
            }
        }

        /// One send per category per window, counted across launcher runs. A dead game with
        /// thousands of players must not become thousands of issues.
        private static bool TryClaimCooldown(string root, string category, bool isWarning) {
            try {
                // The state lives under the install root, so the cooldown holds across launcher
                // runs on this machine.
                string statePath = Path.Combine(root, ".melsatec", "telemetry-state.txt");
                Dictionary<string, DateTime> state = ErrorReport.ParseCooldownState(
                    File.Exists(statePath) ? File.ReadAllText(statePath) : "");
                DateTime now = DateTime.UtcNow;
                if (!ErrorReport.CooldownAllows(state, category, now)) return false;
                if (!ErrorReport.BudgetAllows(state, now, isWarning)) return false;
                ErrorReport.RecordSend(state, category, now);
                Json.WriteFileAtomic(statePath, ErrorReport.FormatCooldownState(state));
                return true;
            } catch (Exception) {
                // A failure here stops the send rather than risking repeated reports that the
                // cooldown cannot record.
                return false; // unreadable or unwritable state skips the report
            }
        }

        private static void Post(string url, string body) {
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Method = "POST";
            req.ContentType = "application/x-sentry-envelope";
            req.UserAgent = "melsatec-launcher/1.0";
            req.Timeout = TimeoutMs;
            req.ReadWriteTimeout = TimeoutMs;
            req.ContentLength = bytes.Length;
            using (Stream s = req.GetRequestStream()) s.Write(bytes, 0, bytes.Length);
            // GetResponse throws on non-2xx status codes, and that exception surfaces as a
            // TELEMETRY_FAIL log line.
            using (req.GetResponse()) { }   // read only for the status
        }

        /// The trailing 64KB only: captures stay small, and the fault is almost always at the end.
        private static string ReadLog(string root) {
            try {
                string path = Path.Combine(root, ".melsatec", "launcher.log");
                if (!File.Exists(path)) return "";
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                                                      FileShare.ReadWrite | FileShare.Delete)) {
                    // Seeking to the last 64 KB can land mid-character in UTF-8. The reader then
                    // substitutes for the broken bytes, and Tail later trims to 16 KB.
                    long start = Math.Max(0, fs.Length - 64L * 1024);
                    fs.Seek(start, SeekOrigin.Begin);
                    using (StreamReader r = new StreamReader(fs, Encoding.UTF8)) return r.ReadToEnd();
                }
            } catch (Exception) { return ""; }
        }

        private static string ReadMachineGuid() {
            try {
                // Registry64 is forced so a 32-bit process reads the real MachineGuid rather than
                // the WOW64-redirected view.
                using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                                             .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    return key?.GetValue("MachineGuid") as string;
            } catch (Exception) { return null; }
        }

        private static string SafeHost(string url) {
            try { return new Uri(url).Host; } catch (Exception) { return "?"; }
        }
    }
}
