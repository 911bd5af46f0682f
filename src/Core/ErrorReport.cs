using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace BrileVel.Core
{
    /// <summary>
    /// The pure half of fault reporting: the machine id and its short code, DSN → envelope URL,
    /// redaction, the Sentry envelope, and the cooldown and budget kept across launcher runs.
    /// </summary>
    public static class ErrorReport
    {
        /// <summary>One send per category in this window.</summary>
        public static readonly TimeSpan CooldownWindow = TimeSpan.FromHours(24);
        /// <summary>Sends of any category allowed per window; warnings get the smaller budget, so they can't use up the room errors need.</summary>
        public const int ErrorBudget = 10;
        public const int WarningBudget = 5;

        public sealed class Input
        {
            public string EventId;
            public DateTime UtcNow;
            public string Env;
            public string LauncherVersion;
            public string Category;
            public string Message;
            public string Level;
            public string LogTail;
            public string MachineId;
            public readonly Dictionary<string, string> Tags = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        /// <summary>A stable, anonymous id: a hash of the machine GUID (of the machine name where the GUID can't be read).</summary>
        public static string MachineId(string machineGuid)
        {
            string src = string.IsNullOrWhiteSpace(machineGuid) ? "name:" + Environment.MachineName : machineGuid.Trim().ToLowerInvariant();
            using (var sha = SHA256.Create())
                return Hash.ToHex(sha.ComputeHash(Encoding.UTF8.GetBytes("fensania|" + src))).Substring(0, 32);
        }

        /// <summary>Eight characters the user can read out to support, e.g. "3FA2-9C0B".</summary>
        public static string ShortCode(string machineId)
        {
            if (string.IsNullOrEmpty(machineId) || machineId.Length < 8) return "";
            string s = machineId.Substring(0, 8).ToUpperInvariant();
            return s.Substring(0, 4) + "-" + s.Substring(4);
        }

        public static string WithCode(string code, string message)
        {
            return string.IsNullOrEmpty(code) ? message : message + " (mã hỗ trợ: " + code + ")";
        }

        /// <summary>
        /// "scheme://key@host[:port][/path]/project" → "scheme://host[:port][/path]/api/project/envelope/?sentry_key=key&amp;sentry_version=7".
        /// </summary>
        public static bool TryBuildEnvelopeUrl(string dsn, out string url)
        {
            url = null;
            if (string.IsNullOrWhiteSpace(dsn)) return false;
            Uri u;
            if (!Uri.TryCreate(dsn.Trim(), UriKind.Absolute, out u)) return false;
            if (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps) return false;
            string key = u.UserInfo.Split(':')[0];
            string path = u.AbsolutePath.TrimEnd('/');
            int slash = path.LastIndexOf('/');
            string project = path.Substring(slash + 1);
            if (key.Length == 0 || project.Length == 0) return false;
            url = u.Scheme + "://" + u.Authority + path.Substring(0, slash) + "/api/" + project
                + "/envelope/?sentry_key=" + Uri.EscapeDataString(key) + "&sentry_version=7";
            return true;
        }

        /// <summary>Replaces the user's profile path, in either slash form, with %USERPROFILE%.</summary>
        public static string Redact(string text, string profile)
        {
            if (string.IsNullOrEmpty(text) || string.IsNullOrEmpty(profile)) return text ?? "";
            string p = profile.TrimEnd('\\', '/');
            if (p.Length < 2) return text;
            foreach (string form in new[] { p, p.Replace('/', '\\'), p.Replace('\\', '/') })
            {
                var sb = new StringBuilder();
                int at = 0, hit;
                while ((hit = text.IndexOf(form, at, StringComparison.OrdinalIgnoreCase)) >= 0)
                {
                    int end = hit + form.Length;
                    // Only a whole path segment: "/home/ann" must not eat "/home/anna".
                    bool whole = end == text.Length || !char.IsLetterOrDigit(text[end]);
                    sb.Append(text, at, hit - at).Append(whole ? "%USERPROFILE%" : text.Substring(hit, form.Length));
                    at = end;
                }
                text = sb.Append(text, at, text.Length - at).ToString();
            }
            return text;
        }

        public static string Tail(string text, int maxChars)
        {
            if (string.IsNullOrEmpty(text)) return "";
            return text.Length <= maxChars ? text : text.Substring(text.Length - maxChars);
        }

        /// <summary>A Sentry envelope with one event; the short code rides as a tag, never as a user.</summary>
        public static string BuildEnvelope(Input input)
        {
            string ts = input.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", CultureInfo.InvariantCulture);
            var tags = new Dictionary<string, string>(input.Tags, StringComparer.Ordinal);
            tags["category"] = input.Category ?? "";
            tags["support_code"] = ShortCode(input.MachineId);
            var ev = new StringBuilder();
            ev.Append("{\"event_id\":").Append(Str(input.EventId))
              .Append(",\"timestamp\":").Append(Str(ts))
              .Append(",\"platform\":\"csharp\",\"logger\":\"launcher\"")
              .Append(",\"level\":").Append(Str(input.Level ?? "error"))
              .Append(",\"environment\":").Append(Str(input.Env ?? ""))
              .Append(",\"release\":").Append(Str("fensania@" + (input.LauncherVersion ?? "")))
              .Append(",\"fingerprint\":[").Append(Str(input.Category ?? "")).Append("]")
              .Append(",\"message\":{\"formatted\":").Append(Str("[" + input.Category + "] " + input.Message)).Append("}")
              .Append(",\"tags\":{");
            bool first = true;
            foreach (KeyValuePair<string, string> t in tags)
            {
                if (!first) ev.Append(',');
                ev.Append(Str(t.Key)).Append(':').Append(Str(t.Value ?? ""));
                first = false;
            }
            ev.Append("},\"extra\":{\"machine_id\":").Append(Str(input.MachineId ?? ""))
              .Append(",\"log_tail\":").Append(Str(input.LogTail ?? "")).Append("}}");
            return "{\"event_id\":" + Str(input.EventId) + ",\"sent_at\":" + Str(ts) + "}\n"
                 + "{\"type\":\"event\",\"content_type\":\"application/json\"}\n"
                 + ev + "\n";
        }

        private static string Str(string s)
        {
            var sb = new StringBuilder("\"");
            foreach (char c in s ?? "")
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < ' ') sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.Append('"').ToString();
        }

        /// <summary>"CATEGORY&lt;tab&gt;round-trip UTC time" a line; unreadable lines are skipped.</summary>
        public static Dictionary<string, DateTime> ParseCooldownState(string text)
        {
            var state = new Dictionary<string, DateTime>(StringComparer.Ordinal);
            foreach (string line in (text ?? "").Split('\n'))
            {
                string[] kv = line.Trim().Split('\t');
                DateTime t;
                if (kv.Length == 2 && kv[0].Length > 0
                    && DateTime.TryParse(kv[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out t))
                    state[kv[0]] = t.ToUniversalTime();
            }
            return state;
        }

        public static string FormatCooldownState(Dictionary<string, DateTime> state)
        {
            var sb = new StringBuilder();
            foreach (KeyValuePair<string, DateTime> kv in state)
                sb.Append(kv.Key).Append('\t').Append(kv.Value.ToString("o", CultureInfo.InvariantCulture)).Append('\n');
            return sb.ToString();
        }

        /// <summary>False while the category was sent within the window. A send dated in the future (clock set back) allows.</summary>
        public static bool CooldownAllows(Dictionary<string, DateTime> state, string category, DateTime now)
        {
            DateTime last;
            if (!state.TryGetValue(category, out last)) return true;
            TimeSpan age = now - last;
            return age < TimeSpan.Zero || age >= CooldownWindow;
        }

        /// <summary>Counts the sends within the window against the error or the (smaller) warning budget.</summary>
        public static bool BudgetAllows(Dictionary<string, DateTime> state, DateTime now, bool isWarning)
        {
            int recent = 0;
            foreach (DateTime t in state.Values)
                if (t <= now && now - t < CooldownWindow) recent++;
            return recent < (isWarning ? WarningBudget : ErrorBudget);
        }

        /// <summary>Records the send and forgets the ones that have left the window.</summary>
        public static void RecordSend(Dictionary<string, DateTime> state, string category, DateTime now)
        {
            foreach (string k in new List<string>(state.Keys))
                if (now - state[k] >= CooldownWindow) state.Remove(k);
            state[category] = now;
        }
    }
}
