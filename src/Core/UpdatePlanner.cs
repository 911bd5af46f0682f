/*
 * Validate rejects a malformed manifest outright. Plan first runs Validate, then sorts each
 * manifest file into download or up-to-date by asking IFileProbe and reusing a recorded hash when
 * size and mtime are unchanged. Recorded paths that the manifest no longer lists become deletions.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BrileVel.Core
{
    public static class UpdatePlanner
    {
        /// <summary>Validate EVERY manifest path up front, before any work is planned.</summary>
        public static void Validate(GameManifest m, string installDir)
        {
            if (m == null || m.Files == null || m.Files.Count == 0)
                throw new InvalidDataException("Manifest rỗng.");
            if (string.IsNullOrEmpty(m.Exe)) throw new InvalidDataException("Manifest thiếu tên exe.");
            // Duplicates are detected ignoring case, so "Data/a.pak" and "data/A.pak" count as the
            // same file.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            bool hasExe = false;
            foreach (ManifestFile f in m.Files)
            {
                if (f == null) throw new InvalidDataException("Manifest có dòng rỗng.");
                // Called only for its throw. The returned path is discarded.
                PathSafety.Resolve(installDir, f.Path);
                if (!Hash.IsMd5(f.Md5)) throw new InvalidDataException("MD5 không hợp lệ: " + f.Path);
                if (f.Size < 0) throw new InvalidDataException("Kích thước âm: " + f.Path);
                if (!seen.Add(f.Path)) throw new InvalidDataException("Trùng file trong manifest: " + f.Path);
                // The exe must appear as a file path equal to m.Exe, ignoring case.
                if (string.Equals(f.Path, m.Exe, StringComparison.OrdinalIgnoreCase)) hasExe = true;
            }
            if (!hasExe) throw new InvalidDataException("Manifest không có " + m.Exe + ".");
        }

        /// <summary>
        /// Determine needed work. Files to download are NOT recorded as up to date here; only files
        /// already on disk that match the manifest are.
        /// </summary>
        public static UpdatePlan Plan(GameManifest m, string installDir, InstallState state, IFileProbe probe,
                                      bool forceRehash = false, Action<int, int> progress = null)
        {
            Validate(m, installDir);
            var plan = new UpdatePlan();
            // A null state acts as an empty record, so every existing file gets hashed.
            var known = (state ?? new InstallState()).ToLookup();
            var manifestPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < m.Files.Count; i++)
            {
                // Reports the index before the file is handled: (0,n) through (n-1,n), never
                // (n,n).
                if (progress != null) progress(i, m.Files.Count);
                ManifestFile f = m.Files[i];
                manifestPaths.Add(f.Path);
                string full = PathSafety.Resolve(installDir, f.Path);
                if (!probe.Exists(full)) { Need(plan, f); continue; }
                long size = probe.Size(full);
                // Checking the size first avoids hashing a file that must be fetched anyway.
                if (size != f.Size) { Need(plan, f); continue; }     // wrong size ⇒ must re-fetch
                long mtime = probe.MtimeUtcTicks(full);
                string localMd5 = null;
                StateFile rec;
                // Example: the record holds size 100 and mtime T, and the disk shows 100 and T, so
                // the stored MD5 is used without reading the file. If the mtime differs, it is
                // re-hashed.
                if (!forceRehash && known.TryGetValue(f.Path, out rec) && rec.Size == size && rec.MtimeUtcTicks == mtime)
                    localMd5 = rec.Md5;                              // trusted: unchanged since it was last hashed
                if (localMd5 == null) localMd5 = probe.Md5(full);    // manual edit (same size, new mtime) → re-hash
                if (string.Equals(localMd5, f.Md5, StringComparison.OrdinalIgnoreCase))
                {
                    // Stores the current size and mtime so the next Plan can skip hashing this
                    // file.
                    plan.UpToDate.Add(new StateFile { Path = f.Path, Size = size, MtimeUtcTicks = mtime, Md5 = f.Md5 });
                    continue;
                }
                Need(plan, f);
            }

            // Only recorded paths can be deleted. Files on disk that were never recorded are left
            // alone.
            foreach (string sp in known.Keys)
            {
                if (manifestPaths.Contains(sp)) continue;
                // A recorded path that fails the path checks is skipped rather than aborting the
                // plan.
                try { PathSafety.Resolve(installDir, sp); }   // never delete outside the game folder
                catch (InvalidDataException) { continue; }
                plan.ToDelete.Add(sp);
            }
            // Sorting gives a stable deletion order.
            plan.ToDelete.Sort(StringComparer.OrdinalIgnoreCase);
            return plan;
        }

        static void Need(UpdatePlan plan, ManifestFile f)
        {
            plan.ToDownload.Add(f);
            plan.DownloadBytes += f.Size;
        }
    }
}
