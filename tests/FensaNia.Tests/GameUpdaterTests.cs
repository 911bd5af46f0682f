/*
 * Drives the same sequence the launcher uses, UpdatePlanner.Plan and then GameUpdater.Apply,
 * against an in-process FakeCdn and a game folder under a fresh temp directory. Each test checks
 * the files on disk, the InstallState saved there, and how many blob requests reached the CDN.
 * Because xUnit builds a new instance for each test, every test gets its own CDN and folder. A
 * FlakyOps replace layer makes Copy fail on one chosen file, which lets the tests reach the lock
 * and access-denied paths without a real locked file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using BrileVel.Core;
using Xunit;

namespace FensaNia.Tests
{
    /// <summary>Install, update, re-verify and cancel, as MainForm runs them: Plan, then GameUpdater.Apply.</summary>
    public class GameUpdaterTests
    {
        /// <summary>
        /// Published manifests use the BlobBase "b/", so _cdn.Count("b/") counts blob downloads,
        /// including ones that returned errors.
        /// </summary>
        private readonly FakeCdn _cdn = new FakeCdn();
        /// <summary>
        /// "Games/G" is not created here, so the first Install runs against a folder that does not
        /// exist yet.
        /// </summary>
        private readonly string _dir = Path.Combine(Temp.Dir(), "Games", "G");

        /// <summary>
        /// Loads whatever state the folder holds, plans against it, and applies the plan. Passing
        /// seen as null is allowed, because the progress callback uses ?. and does nothing in that
        /// case.
        /// </summary>
        private UpdatePlan Install(GameManifest m, CancellationToken ct = default(CancellationToken), List<UpdateProgress> seen = null)
        {
            var state = InstallState.Load(_dir);
            var plan = UpdatePlanner.Plan(m, _dir, state, DiskFileProbe.Instance);
            // DataDir is set after planning and before Apply, so the first test's check that it
            // reads back "LocalLow\a\b" shows Apply saved this object's fields.
            state.DataDir = "LocalLow\\a\\b";
            new GameUpdater(_cdn.Client()).Apply(m, plan, _dir, state, p => seen?.Add(p), ct);
            return plan;
        }

        [Fact]
        public void InstallPutsFilesInPlaceAndSavesTheState()
        {
            // Publish takes path and text pairs. The first path becomes the manifest's Exe, so
            // this manifest has three files with Game.exe as its exe.
            var m = _cdn.Publish("1.0", "Game.exe", "exe", "Data/Maps/a.map", "map a", "Data/b.txt", "bbb");
            var seen = new List<UpdateProgress>();
            Install(m, default(CancellationToken), seen);

            Assert.Equal("map a", File.ReadAllText(Path.Combine(_dir, "Data", "Maps", "a.map")));
            var state = InstallState.Load(_dir);
            Assert.Equal("1.0", state.Version);
            Assert.Equal("Game.exe", state.Exe);
            Assert.Equal("LocalLow\\a\\b", state.DataDir);
            Assert.Equal(3, state.Files.Count);
            // At least one download report must show every byte and all three files done.
            Assert.Contains(seen, p => p.Phase == "download" && p.DoneBytes == p.TotalBytes && p.DoneFiles == 3);
            // The final report belongs to the "install" phase, which comes after downloading.
            Assert.Equal("install", seen[seen.Count - 1].Phase);
            // After a successful apply, the staging folder .melsatec/download is gone.
            Assert.False(Directory.Exists(Path.Combine(_dir, ".melsatec", "download")));
            // The saved size, mtime and md5 let the next plan trust every file without hashing.
            Assert.True(UpdatePlanner.Plan(m, _dir, state, new NoHashProbe()).IsEmpty);
        }

        [Fact]
        public void UpdateFetchesOnlyTheChangedFileAndDeletesTheRemovedOne()
        {
            // Game.exe has the same text in both versions, so its md5 and blob key do not change.
            // a.txt changes, and gone.txt is dropped.
            Install(_cdn.Publish("1.0", "Game.exe", "exe", "a.txt", "old a", "gone.txt", "bye"));
            var m2 = _cdn.Publish("1.1", "Game.exe", "exe", "a.txt", "new a");
            // Requests are logged for the life of the CDN, so only the difference from this
            // baseline counts blobs fetched by the update.
            int before = _cdn.Count("b/");

            UpdatePlan plan = Install(m2);

            // A difference of 1 means only a.txt's new blob was fetched, and the unchanged
            // Game.exe was trusted.
            Assert.Equal(1, _cdn.Count("b/") - before);
            Assert.Equal(new[] { "gone.txt" }, plan.ToDelete);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(_dir, "a.txt")));
            Assert.False(File.Exists(Path.Combine(_dir, "gone.txt")));
            Assert.Equal("1.1", InstallState.Load(_dir).Version);
            // The two files are Game.exe and a.txt, so gone.txt's record was removed from the
            // saved state.
            Assert.Equal(2, InstallState.Load(_dir).Files.Count);
        }

        [Fact]
        public void ReverifyFindsAFileChangedBehindTheCachedHash()
        {
            var m = _cdn.Publish("1.0", "Game.exe", "exe", "a.txt", "aaaa");
            Install(m);
            string a = Path.Combine(_dir, "a.txt");
            // "XXXX" has the same length as "aaaa", so a size check alone cannot see the change.
            File.WriteAllText(a, "XXXX");
            var state = InstallState.Load(_dir);
            // Same size, and a record that matches the mtime: the cache still trusts the old hash.
            state.Files.Find(f => f.Path == "a.txt").MtimeUtcTicks = File.GetLastWriteTimeUtc(a).Ticks;

            // Without forceRehash, the matching size and mtime make the planner trust the recorded
            // md5 and plan nothing.
            Assert.True(UpdatePlanner.Plan(m, _dir, state, DiskFileProbe.Instance).IsEmpty);
            // forceRehash hashes the file anyway, finds that it differs from the manifest, and
            // plans a.txt for download.
            var plan = UpdatePlanner.Plan(m, _dir, state, DiskFileProbe.Instance, forceRehash: true);
            Assert.Equal("a.txt", Assert.Single(plan.ToDownload).Path);
            // Apply also accepts a null progress callback.
            new GameUpdater(_cdn.Client()).Apply(m, plan, _dir, state, null, CancellationToken.None);
            Assert.Equal("aaaa", File.ReadAllText(a));
        }

        [Fact]
        public void CancelStopsTheDownloadAndTheNextRunFetchesOnlyTheRest()
        {
            // Three files in all: Game.exe, a.txt and b.txt.
            var m = _cdn.Publish("1.0", "Game.exe", "exe", "a.txt", "aaa", "b.txt", "bbb");
            var cts = new CancellationTokenSource();
            // Planning with null state treats the folder as having no install record.
            var plan = UpdatePlanner.Plan(m, _dir, null, DiskFileProbe.Instance);
            // The callback cancels the token once one file has finished downloading. Apply then
            // surfaces the cancellation as OperationCanceledException.
            Assert.Throws<OperationCanceledException>(() => new GameUpdater(_cdn.Client()).Apply(m, plan, _dir, new InstallState(),
                p => { if (p.DoneFiles == 1) cts.Cancel(); }, cts.Token));
            // Nothing was moved into the game folder, so cancelling during the download leaves the
            // install untouched.
            Assert.False(File.Exists(Path.Combine(_dir, "Game.exe")));
            // Exactly one blob was requested before the cancel took effect.
            Assert.Equal(1, _cdn.Count("b/"));

            Install(m);
            // Three requests in total means the second run fetched only the two missing blobs and
            // reused the one already downloaded.
            Assert.Equal(3, _cdn.Count("b/"));
            Assert.Equal("bbb", File.ReadAllText(Path.Combine(_dir, "b.txt")));
        }

        [Fact]
        public void AFileThatStaysLockedRollsBackTheSwapAndNamesTheFile()
        {
            Install(_cdn.Publish("1.0", "Game.exe", "exe", "a.txt", "old a", "b.txt", "old b"));
            // All three files change here, including the exe ("exe" becomes "exe2"), so the plan
            // replaces every file.
            var m2 = _cdn.Publish("1.1", "Game.exe", "exe2", "a.txt", "new a", "b.txt", "new b");
            var state = InstallState.Load(_dir);
            var plan = UpdatePlanner.Plan(m2, _dir, state, DiskFileProbe.Instance);
            // Every Copy onto b.txt throws an IOException carrying this HResult, and the updater
            // reports that case as Kind "locked".
            var ops = new FlakyOps { FailOn = "b.txt", Failures = int.MaxValue, Error = () => new IOException("in use", unchecked((int)0x80070020)) };

            var e = Assert.Throws<ReplaceFileException>(() => new GameUpdater(_cdn.Client(), ops).Apply(m2, plan, _dir, state, null, CancellationToken.None));

            Assert.Equal("locked", e.Kind);
            Assert.Equal("b.txt", e.RelPath);
            // Waits come between attempts, so ReplaceAttempts tries produce one fewer wait.
            Assert.Equal(GameUpdater.ReplaceAttempts - 1, ops.Waits);
            // Every file still holds its 1.0 content and the saved version is still 1.0, so no
            // part of the failed update remains.
            Assert.Equal("exe", File.ReadAllText(Path.Combine(_dir, "Game.exe")));
            Assert.Equal("old a", File.ReadAllText(Path.Combine(_dir, "a.txt")));
            Assert.Equal("old b", File.ReadAllText(Path.Combine(_dir, "b.txt")));
            Assert.Equal("1.0", InstallState.Load(_dir).Version);
        }

        [Fact]
        public void AFileFreedWithinTheRetriesIsReplacedAndDeniedAccessIsNamedSo()
        {
            Install(_cdn.Publish("1.0", "Game.exe", "exe", "a.txt", "old a"));
            var m2 = _cdn.Publish("1.1", "Game.exe", "exe", "a.txt", "new a");
            var state = InstallState.Load(_dir);
            // Failures = 2 makes the first two copies onto a.txt throw and the third succeed. That
            // gives two waits, which stays within ReplaceAttempts.
            var ops = new FlakyOps { FailOn = "a.txt", Failures = 2, Error = () => new UnauthorizedAccessException("denied") };
            new GameUpdater(_cdn.Client(), ops).Apply(m2, UpdatePlanner.Plan(m2, _dir, state, DiskFileProbe.Instance), _dir, state, null, CancellationToken.None);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(_dir, "a.txt")));
            Assert.Equal(2, ops.Waits);

            var m3 = _cdn.Publish("1.2", "Game.exe", "exe", "a.txt", "third");
            // With failures that never run out, UnauthorizedAccessException is reported as Kind
            // "access_denied" rather than "locked".
            ops = new FlakyOps { FailOn = "a.txt", Failures = int.MaxValue, Error = () => new UnauthorizedAccessException("denied") };
            var e = Assert.Throws<ReplaceFileException>(() => new GameUpdater(_cdn.Client(), ops).Apply(m3, UpdatePlanner.Plan(m3, _dir, state, DiskFileProbe.Instance), _dir, state, null, CancellationToken.None));
            Assert.Equal("access_denied", e.Kind);
            Assert.Equal("new a", File.ReadAllText(Path.Combine(_dir, "a.txt")));
        }

        /// <summary>The real file operations, with Copy onto one file failing a number of times.</summary>
        private sealed class FlakyOps : IReplaceOps
        {
            /// <summary>
            /// Matched as a suffix of the destination path, so "a.txt" would also match any path
            /// ending in those characters.
            /// </summary>
            public string FailOn;
            public int Failures, Waits;
            public Func<Exception> Error;
            public bool Exists(string path) { return DiskReplaceOps.Instance.Exists(path); }
            public void SetAttributesNormal(string path) { DiskReplaceOps.Instance.SetAttributesNormal(path); }
            public void Move(string src, string dest) { DiskReplaceOps.Instance.Move(src, dest); }
            public void Copy(string src, string dest, bool overwrite)
            {
                // The && short-circuits, so Failures only decrements on matching paths. The
                // post-decrement means Failures = 2 throws when the count is 2 and again at 1,
                // then passes at 0.
                if (dest.EndsWith(FailOn) && Failures-- > 0) throw Error();
                DiskReplaceOps.Instance.Copy(src, dest, overwrite);
            }
            public void DeleteIfExists(string path) { DiskReplaceOps.Instance.DeleteIfExists(path); }
            /// <summary>
            /// Counts the call without sleeping, so retry loops finish at once and tests can assert
            /// how many waits happened.
            /// </summary>
            public void Wait(int ms) { Waits++; }
        }

        /// <summary>
        /// Md5 throws, so any plan made with this probe fails the test if it tries to hash a file.
        /// Only size and mtime can be read.
        /// </summary>
        private sealed class NoHashProbe : IFileProbe
        {
            public bool Exists(string p) { return File.Exists(p); }
            public long Size(string p) { return new FileInfo(p).Length; }
            public long MtimeUtcTicks(string p) { return File.GetLastWriteTimeUtc(p).Ticks; }
            public string Md5(string p) { throw new InvalidOperationException("hashed " + p); }
        }
    }
}
