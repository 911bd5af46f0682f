using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace BrileVel.Core
{
    /// <summary>Progress of GameUpdater.Apply: Phase is "download" or "install".</summary>
    public sealed class UpdateProgress
    {
        public string Phase;
        public long DoneBytes, TotalBytes;
        public int DoneFiles, TotalFiles;
    }

    /// <summary>A downloaded file could not be swapped into the game folder; the swap was rolled back.</summary>
    public sealed class ReplaceFileException : IOException
    {
        /// <summary>"locked", "access_denied" or "io".</summary>
        public string Kind { get; private set; }
        public string RelPath { get; private set; }

        public ReplaceFileException(string kind, string relPath, Exception inner)
            : base("Không thay được file " + relPath + " (" + kind + "): " + inner.Message, inner)
        {
            Kind = kind;
            RelPath = relPath;
        }
    }

    /// <summary>The swap transaction's file operations on the real file system.</summary>
    public sealed class DiskReplaceOps : IReplaceOps
    {
        public static readonly DiskReplaceOps Instance = new DiskReplaceOps();
        public bool Exists(string path) { return File.Exists(path); }
        public void SetAttributesNormal(string path) { File.SetAttributes(path, FileAttributes.Normal); }
        public void Move(string src, string dest) { File.Move(src, dest); }
        public void Copy(string src, string dest, bool overwrite)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dest));
            File.Copy(src, dest, overwrite);
        }
        public void DeleteIfExists(string path) { FileOps.DeleteIfExists(path); }
        public void Wait(int ms) { Thread.Sleep(ms); }
    }

    /// <summary>
    /// Carries out an UpdatePlan: downloads the blobs into the game folder's .melsatec/download
    /// (kept across a cancel, so the next run fetches only the rest), swaps them in as one
    /// transaction, deletes what the manifest dropped and saves the state.
    /// </summary>
    public sealed class GameUpdater
    {
        public const int ReplaceAttempts = 5;
        public const int ReplaceWaitMs = 400;

        private readonly ICdnSource _cdn;
        private readonly IReplaceOps _ops;

        public GameUpdater(ICdnSource cdn) : this(cdn, DiskReplaceOps.Instance) { }

        public GameUpdater(ICdnSource cdn, IReplaceOps ops)
        {
            _cdn = cdn;
            _ops = ops;
        }

        public void Apply(GameManifest manifest, UpdatePlan plan, string gameDir, InstallState state,
                          Action<UpdateProgress> progress, CancellationToken ct)
        {
            string work = Path.Combine(gameDir, ".melsatec");
            string download = Path.Combine(work, "download");
            var installed = new List<StateFile>();
            if (plan.ToDownload.Count > 0)
            {
                Directory.CreateDirectory(download);
                Download(manifest, plan, download, progress, ct);
                ct.ThrowIfCancellationRequested();
                Swap(plan.ToDownload, gameDir, download, Path.Combine(work, "swap"), progress, plan.DownloadBytes);
                foreach (ManifestFile f in plan.ToDownload)
                {
                    string full = PathSafety.Resolve(gameDir, f.Path);
                    installed.Add(new StateFile { Path = f.Path, Size = f.Size, MtimeUtcTicks = File.GetLastWriteTimeUtc(full).Ticks, Md5 = f.Md5 });
                }
                try { Directory.Delete(download, true); Directory.Delete(Path.Combine(work, "swap"), true); } catch (Exception) { }
            }
            foreach (string rel in plan.ToDelete)
                FileOps.TryDelete(PathSafety.Resolve(gameDir, rel));

            state.Version = manifest.Version;
            state.Exe = manifest.Exe;
            state.Files = new List<StateFile>(plan.UpToDate);
            state.Files.AddRange(installed);
            state.Save(gameDir);
        }

        private void Download(GameManifest manifest, UpdatePlan plan, string download,
                              Action<UpdateProgress> progress, CancellationToken ct)
        {
            long done = 0;
            int files = 0;
            foreach (ManifestFile f in plan.ToDownload)
            {
                string target = Path.Combine(download, f.Md5);
                // A blob fetched by an earlier, cancelled run was verified before it got its name.
                if (!File.Exists(target) || new FileInfo(target).Length != f.Size)
                {
                    long before = done;
                    BlobFetcher.Fetch(_cdn, manifest.BlobBase, f.Md5, f.Size, f.Path, target, got =>
                    {
                        Report(progress, "download", before + got, plan.DownloadBytes, files, plan.ToDownload.Count);
                    }, ct);
                }
                done += f.Size;
                files++;
                Report(progress, "download", done, plan.DownloadBytes, files, plan.ToDownload.Count);
            }
        }

        /// <summary>
        /// Moves each old file aside, then copies the new one in. A file that still fails after
        /// ReplaceAttempts puts every file already swapped back and throws ReplaceFileException.
        /// </summary>
        private void Swap(List<ManifestFile> files, string gameDir, string download, string swapDir,
                          Action<UpdateProgress> progress, long totalBytes)
        {
            Directory.CreateDirectory(swapDir);
            // Only files whose old copy is out of the way are listed, so a rollback never deletes
            // an old file that was not moved aside.
            var targets = new List<string>();
            var backups = new List<string>();   // null where there was no old file
            long done = 0;
            for (int i = 0; i < files.Count; i++)
            {
                ManifestFile f = files[i];
                string target = PathSafety.Resolve(gameDir, f.Path);
                bool aside = false;
                for (int attempt = 1; ; attempt++)
                {
                    try
                    {
                        if (!aside)
                        {
                            string backup = null;
                            if (_ops.Exists(target))
                            {
                                backup = Path.Combine(swapDir, i + ".old");
                                _ops.SetAttributesNormal(target);
                                _ops.DeleteIfExists(backup);
                                _ops.Move(target, backup);
                            }
                            targets.Add(target);
                            backups.Add(backup);
                            aside = true;
                        }
                        _ops.Copy(Path.Combine(download, f.Md5), target, true);
                        break;
                    }
                    catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                    {
                        if (attempt < ReplaceAttempts) { _ops.Wait(ReplaceWaitMs); continue; }
                        Rollback(targets, backups);
                        throw new ReplaceFileException(KindOf(e), f.Path, e);
                    }
                }
                done += f.Size;
                Report(progress, "install", done, totalBytes, i + 1, files.Count);
            }
            foreach (string b in backups)
                if (b != null) { try { _ops.DeleteIfExists(b); } catch (Exception) { } }
        }

        private void Rollback(List<string> targets, List<string> backups)
        {
            for (int i = targets.Count - 1; i >= 0; i--)
            {
                try
                {
                    _ops.DeleteIfExists(targets[i]);
                    if (backups[i] != null) _ops.Move(backups[i], targets[i]);
                }
                catch (Exception) { }
            }
        }

        private static void Report(Action<UpdateProgress> progress, string phase, long done, long total, int files, int totalFiles)
        {
            if (progress != null) progress(new UpdateProgress { Phase = phase, DoneBytes = done, TotalBytes = total, DoneFiles = files, TotalFiles = totalFiles });
        }

        private static string KindOf(Exception e)
        {
            if (e is UnauthorizedAccessException) return "access_denied";
            int code = e.HResult & 0xFFFF;
            // ERROR_SHARING_VIOLATION, ERROR_LOCK_VIOLATION
            return code == 32 || code == 33 ? "locked" : "io";
        }
    }
}
