namespace BrileVel.Core
{
    /// <summary>
    /// Guards the 3-segment DataDir rule: "LocalLow\&lt;a&gt;\&lt;b&gt;", with no empty, dot,
    /// padded or drive-qualified segment.
    /// </summary>
    public static class DataDirRule
    {
        public static bool IsAllowed(string dataDir)
        {
            if (string.IsNullOrWhiteSpace(dataDir)) return false;
            // Both slash types split, so "LocalLow/a/b" and "LocalLow\a\b" are treated the same.
            var segs = dataDir.Split('/', '\\');
            if (segs.Length != 3) return false;
            if (!string.Equals(segs[0], "LocalLow", System.StringComparison.OrdinalIgnoreCase)) return false;
            foreach (var s in segs)
            {
                // Rejects empty, "." and ".." segments, segments with leading or trailing spaces,
                // and any ":" that could add a drive or stream.
                if (s.Length == 0 || s == "." || s == ".." || s.Trim() != s || s.IndexOf(':') >= 0)
                    return false;
            }
            return true;
        }
    }
}
