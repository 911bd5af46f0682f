/*
 * Gives the updater narrow seams over the disk, a CDN and the file moves used when swapping files,
 * plus helpers for hashing and path checks and a container for planned work. DiskFileProbe answers
 * probe questions from the real disk and gets its hash from Hash.Md5File. Md5File renders the
 * digest with ToHex, and IsMd5 accepts exactly the 32 lowercase characters that ToHex gives for a
 * 16-byte MD5 digest. PathSafety turns a manifest-relative path into an absolute path under a
 * root, or throws. UpdatePlan collects what to fetch, delete or keep.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace BrileVel.Core
{
    /// <summary>
    /// The file system seen through the eyes of the updater. Planning asks these questions instead of
    /// File.Exists/FileStream directly.
    /// </summary>
    public interface IFileProbe
    {
        bool Exists(string fullPath);
        long Size(string fullPath);
        /// <summary>
        /// Last-write time in UTC ticks, compared for exact equality against a recorded value, so
        /// any touch of the file changes it.
        /// </summary>
        long MtimeUtcTicks(string fullPath);
        string Md5(string fullPath);
    }

    public sealed class DiskFileProbe : IFileProbe
    {
        /// <summary>
        /// Stateless, so one shared instance serves every caller.
        /// </summary>
        public static readonly DiskFileProbe Instance = new DiskFileProbe();
        public bool Exists(string p) { return File.Exists(p); }
        /// <summary>
        /// FileInfo.Length throws for a missing file, so callers check Exists first.
        /// </summary>
        public long Size(string p) { return new FileInfo(p).Length; }
        public long MtimeUtcTicks(string p) { return File.GetLastWriteTimeUtc(p).Ticks; }
        public string Md5(string p) { return Hash.Md5File(p); }
    }

    /// <summary>
    /// A CDN, as far as the update path looks.
    /// </summary>
    public interface ICdnSource
    {
        Stream Open(string relPath, bool noCache, System.Threading.CancellationToken ct);
    }

    /// <summary>
    /// The swap transaction's file operations.
    /// </summary>
    public interface IReplaceOps
    {
        bool Exists(string path);
        void SetAttributesNormal(string path);
        void Move(string src, string dest);
        void Copy(string src, string dest, bool overwrite);
        void DeleteIfExists(string path);
        void Wait(int ms);
    }

    public static class Hash
    {
        public static string Md5File(string path)
        {
            // The 1 MiB buffer cuts read calls on large files, and FileShare.Read lets other
            // readers open the file but not writers.
            using (MD5 md5 = MD5.Create())
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 1024))
                return ToHex(md5.ComputeHash(fs));
        }

        public static string ToHex(byte[] bytes)
        {
            char[] c = new char[bytes.Length * 2];
            for (int i = 0; i < bytes.Length; i++)
            {
                // High nibble first, then low: byte 0xA7 gives 'a' then '7', so the output is
                // lowercase and twice the input length.
                c[i * 2] = "0123456789abcdef"[bytes[i] >> 4];
                c[i * 2 + 1] = "0123456789abcdef"[bytes[i] & 15];
            }
            return new string(c);
        }

        public static bool IsMd5(string s)
        {
            // Uppercase hex is rejected, so a manifest hash must be written in lowercase.
            if (s == null || s.Length != 32) return false;
            foreach (char c in s)
                if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            return true;
        }
    }

    public static class PathSafety
    {
        /// <summary>
        /// Relative manifest path → an absolute path under root, or throws. Invalid paths abort the whole
        /// update (never truncate): a traversal guard must not fail silently.
        /// </summary>
        public static string Resolve(string root, string rel)
        {
            // A colon rules out drive letters, and a leading slash or backslash rules out rooted
            // paths before any segment is checked.
            if (string.IsNullOrWhiteSpace(rel) || rel.IndexOf(':') >= 0 || rel.StartsWith("/") || rel.StartsWith("\\"))
                throw new InvalidDataException("Đường dẫn không hợp lệ trong manifest: " + rel);
            string[] parts = rel.Split(new[] { '/', '\\' });
            // An empty segment catches "a//b" and trailing separators, and the Trim test rejects
            // names with leading or trailing whitespace.
            foreach (string p in parts)
                if (p.Length == 0 || p == "." || p == ".." || p.Trim() != p)
                    throw new InvalidDataException("Đường dẫn không hợp lệ trong manifest: " + rel);
            // The first segment must not be the launcher's private ".melsatec" folder, matched
            // without regard to case.
            if (string.Equals(parts[0], ".melsatec", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Đường dẫn trỏ vào thư mục riêng của launcher: " + rel);
            string full = Path.GetFullPath(Path.Combine(root, rel.Replace('/', Path.DirectorySeparatorChar)));
            // The trailing separator keeps a sibling from passing: for root C:\Game,
            // C:\Game2\x.dll does not start with C:\Game\ and is refused.
            string prefix = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Đường dẫn ra ngoài thư mục game: " + rel);
            return full;
        }
    }

    public sealed class UpdatePlan
    {
        public readonly List<ManifestFile> ToDownload = new List<ManifestFile>();
        public readonly List<string> ToDelete = new List<string>();
        public readonly List<StateFile> UpToDate = new List<StateFile>();
        public long DownloadBytes;
        /// <summary>
        /// UpToDate is not counted, so a plan that only confirms existing files is empty.
        /// </summary>
        public bool IsEmpty { get { return ToDownload.Count == 0 && ToDelete.Count == 0; } }
    }
}
