using System;
using System.Collections.Generic;
using System.IO;

namespace BrileVel.Core
{
    /// <summary>
    /// The disk-space requirement for an install, computed per DRIVE: the install bytes and
    /// the data bytes are summed on each distinct drive they land on, and each drive's need
    /// is checked against the free space reported for it.
    /// </summary>
    public static class DiskRequirement
    {
        /// <summary>Install folder: 1 GiB.</summary>
        public const long InstallBytes = 1024L * 1024L * 1024L;

        /// <summary>Data folder: 7 GiB.</summary>
        public const long DataBytes = 7L * 1024L * 1024L * 1024L;

        /// <summary>One entry per distinct DRIVE in play.</summary>
        public sealed class DriveNeed
        {
            /// <summary>"C:\". Null when the path could not be resolved — reported, not ignored.</summary>
            public string Drive;
            /// <summary>
            /// Summed over every folder that resolves to this drive.
            /// </summary>
            public long Bytes;
            /// <summary>Free bytes on the drive. Null when it could not be read, so the caller can
            /// say so instead of proceeding on a guess.</summary>
            public long? Free;
            /// <summary>
            /// Unknown free space never counts as enough.
            /// </summary>
            public bool Enough { get { return Free.HasValue && Free.Value >= Bytes; } }
        }

        /// <summary>Needs per drive: the install bytes on the install folder's drive, plus the data
        /// bytes on the data folder's drive when a data folder is given.</summary>
        public static List<DriveNeed> Compute(string installRoot, string dataRoot, Func<string, long?> freeBytes)
        {
            var needs = new List<DriveNeed>();
            // The install folder goes first, so its drive heads the list and is the first one
            // checked by Problem.
            Add(needs, installRoot, InstallBytes, freeBytes);
            if (!string.IsNullOrWhiteSpace(dataRoot))
                Add(needs, dataRoot, DataBytes, freeBytes);
            return needs;
        }

        /// <summary>The first problem found, or null when every drive has room.</summary>
        public static string Problem(List<DriveNeed> needs, Func<long, string> format)
        {
            foreach (var n in needs)
            {
                // An unreadable drive is reported before any shortfall on that same drive.
                if (!n.Free.HasValue)
                    return "Không đọc được ổ " + DriveLabel(n.Drive) + " — hãy chọn thư mục trên ổ khác.";
                if (!n.Enough)
                    return "Ổ " + DriveLabel(n.Drive) + " không đủ chỗ trống: cần " + format(n.Bytes)
                        + ", còn " + format(n.Free.Value) + ". Hãy dọn bớt hoặc chọn ổ khác.";
            }
            return null;
        }

        /// <summary>Human summary, folded into a single line.</summary>
        public static string Summary(List<DriveNeed> needs, Func<long, string> format)
        {
            var parts = new List<string>();
            foreach (var n in needs)
                parts.Add("ổ " + DriveLabel(n.Drive) + " " + format(n.Bytes)
                    + (n.Free.HasValue ? " (còn " + format(n.Free.Value) + ")" : " (không đọc được ổ)"));
            return "Cần trống: " + string.Join(" · ", parts);
        }

        private static void Add(List<DriveNeed> needs, string path, long bytes, Func<string, long?> freeBytes)
        {
            var drive = DriveOf(path);
            foreach (var n in needs)
                if (string.Equals(n.Drive, drive, StringComparison.OrdinalIgnoreCase))
                { n.Bytes += bytes; return; }
            // A failed read is recorded as null (reported), NOT as a requirement.
            long? free = null;
            // freeBytes is called once per distinct drive. A throw from it is recorded the same
            // way as a null return.
            if (drive != null) { try { free = freeBytes(drive); } catch (Exception) { free = null; } }
            needs.Add(new DriveNeed { Drive = drive, Bytes = bytes, Free = free });
        }

        /// <summary>The drive of a path — "C:\", or null when it cannot be resolved.</summary>
        private static string DriveOf(string path)
        {
            // Returns the root of the full path. A UNC path gives "\\server\share" rather than a
            // drive letter.
            try { return Path.GetPathRoot(Path.GetFullPath(path.Trim())); }
            catch (Exception) { return null; }
        }

        private static string DriveLabel(string drive)
        {
            return string.IsNullOrEmpty(drive) ? "?" : drive.TrimEnd('\\', '/');
        }
    }
}
