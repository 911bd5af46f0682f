/*
 * Exercises the launcher's setup, play, folder, uninstall, self-update and activation paths
 * against the real user environment: the Desktop and Start Menu folders, HKCU, PATH and the test's
 * own launcher exe. Because xUnit calls Dispose after each test, every test's " (TEST).lnk" files
 * and both registry subtrees are removed even when assertions fail. Shortcuts are read as text,
 * and the assertions look for key=value lines such as TargetPath=. The self-update tests overwrite
 * LauncherEnv.ExePath and restore its original bytes afterwards. Private MainForm members are
 * reached through reflection.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using BrileVel.Core;
using BrileVel.Win;
using Microsoft.Win32;
using Xunit;

namespace FensaNia.Tests
{
    /// <summary>Setup, play, Open folder, uninstall, self-update and the second start, on this build (env "test").</summary>
    public class LauncherTests : IDisposable
    {
        private static readonly string Desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        private static readonly string StartMenu = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
        /// <summary>
        /// The uninstall entry Setup writes under HKCU, whose name carries the TEST suffix.
        /// </summary>
        private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\FensaNia-TEST";

        public void Dispose()
        {
            foreach (string folder in new[] { Desktop, StartMenu })
                if (Directory.Exists(folder)) foreach (string f in Directory.GetFiles(folder, "* (TEST).lnk")) File.Delete(f);
            // Passing false means a missing key does not throw, so Dispose also works after tests
            // that never installed.
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\MelsaTec\FensaNia-TEST", false);
        }

        /// <summary>
        /// Reads a shortcut as text. The assertions expect lines ending in "\n", such as
        /// "TargetPath=...\n".
        /// </summary>
        private static string Shortcut(string folder, string name) { return File.ReadAllText(Path.Combine(folder, name + " (TEST).lnk")); }

        [Fact]
        public void SetupInstallsTheExeRecordsTheInstallAndMakesShortcuts()
        {
            // Install appends the product folder to the chosen parent and returns that path.
            string root = Installer.Install(Temp.Dir(), desktop: true);

            Assert.Equal("FensaNia TEST", Path.GetFileName(root));
            // The installed FensaNia.exe is a byte-for-byte copy of the running launcher.
            Assert.Equal(File.ReadAllBytes(LauncherEnv.ExePath), File.ReadAllBytes(Path.Combine(root, "FensaNia.exe")));
            // A trailing slash still matches the install, but the parent folder does not.
            Assert.True(Installer.IsInstalledAt(root + "/"));
            Assert.False(Installer.IsInstalledAt(Path.GetDirectoryName(root)));
            // The recorded data root is the default one under the install folder, and Setup
            // creates it.
            Assert.Equal(GameDataLocation.DefaultDataRoot(root), Installer.FindDataRoot());
            Assert.True(Directory.Exists(Installer.FindDataRoot()));
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(UninstallKey))
                Assert.Equal("\"" + Path.Combine(root, "FensaNia.exe") + "\" --uninstall", k.GetValue("UninstallString"));
            foreach (string folder in new[] { Desktop, StartMenu })
                Assert.Contains("TargetPath=" + Path.Combine(root, "FensaNia.exe") + "\n", Shortcut(folder, "FensaNia"));
        }

        [Fact]
        public void InstallFolderRules()
        {
            // A blank path gets the message asking for an install folder. Relative paths and the
            // filesystem root are rejected, and an absolute path passes with null.
            Assert.Equal("Hãy chọn thư mục cài đặt.", Branding.ValidateInstallDir("  "));
            Assert.NotNull(Branding.ValidateInstallDir("relative/dir"));
            Assert.NotNull(Branding.ValidateInstallDir("/"));
            Assert.Null(Branding.ValidateInstallDir("/opt/games"));
            // A picked parent gets the product folder, once.
            Assert.Equal("/opt/games/FensaNia TEST", Installer.NormalizeInstallDir(" /opt/games/ "));
            // When the last segment already equals the product folder ignoring case, nothing is
            // appended and the original casing is kept.
            Assert.Equal("/opt/games/fensania test", Installer.NormalizeInstallDir("/opt/games/fensania test/"));
            // A relative data root is rejected.
            Assert.NotNull(GameDataLocation.ValidateDataRoot("GameData"));
        }

        [Fact]
        public void PlayPointsTheGameAtItsDataFolderAndStartsItWithTheLauncherPath()
        {
            string root = Installer.Install(Temp.Dir(), desktop: false);
            string gameDir = Branding.GameDir(root, "ThanhLong");
            Repo.StandinGame(Path.Combine(gameDir, "ThanhLong.exe"));
            var game = new GameEntry { Id = "thanhlong", Name = "Thanh Long", DataDir = "LocalLow/MelsaTec/ThanhLong" };

            // Writes the game's data marker and returns the resolved data folder. The check below
            // shows "LocalLow/MelsaTec/ThanhLong" resolving to the data root plus
            // "MelsaTec/ThanhLong".
            string data = Installer.SyncGameDataMarker(gameDir, game);
            GameProcess.Launch(gameDir, "ThanhLong.exe", LauncherEnv.ExePath);

            Assert.Equal(Path.Combine(Installer.FindDataRoot(), "MelsaTec", "ThanhLong"), data);
            // The StandinGame build writes standin-game.log into its data folder, so finding the
            // log there shows the marker pointed the game at the right place.
            string log = Repo.WaitForFile(Path.Combine(data, "standin-game.log"), "data=");
            // The game is started with -brileVel and the launcher path as its arguments, with the
            // game folder as its working directory.
            Assert.Contains("args=[-brileVel] [" + LauncherEnv.ExePath + "] cwd=" + gameDir, log);
            // A DataDir that climbs with ".." is refused: the call returns null and no marker is
            // left in the game folder.
            game.DataDir = "LocalLow/../x";
            Assert.Null(Installer.SyncGameDataMarker(gameDir, game));
            Assert.False(File.Exists(Path.Combine(gameDir, Installer.DataMarkerName)));
        }

        [Fact]
        public void OpenFolderHandsTheFolderToExplorer()
        {
            Repo.StubsOnPath();
            string root = Temp.Dir(), log = Path.Combine(root, "explorer.log");
            // The explorer stub on PATH writes its command line to the file this variable names.
            Environment.SetEnvironmentVariable("FENSANIA_STUB_LOG", log);
            using (var form = new MainForm(root, null, false, false, new string[0]))
                typeof(MainForm).GetMethod("OpenFolder", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
            // Explorer receives the same root the form was constructed with.
            Assert.Contains("explorer.exe " + root, Repo.WaitForFile(log, "explorer.exe"));
        }

        [Fact]
        public void UninstallRemovesGamesDataShortcutsAndTheRecord()
        {
            // Uninstall runs with the stubs folder first on PATH.
            Repo.StubsOnPath();
            string root = Installer.Install(Temp.Dir(), desktop: true);
            var game = new GameEntry { Id = "bualinh", Name = "Bùa Linh", Folder = "BuaLinh" };
            string gameExe = Path.Combine(Branding.GameDir(root, game.Folder), "BuaLinh.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(gameExe));
            File.WriteAllText(gameExe, "exe");
            Installer.CreateGameShortcuts(Path.Combine(root, "FensaNia.exe"), game, gameExe);
            // Game shortcuts start the launcher with --play and the game id, and take their icon
            // from the game exe at index 0.
            Assert.Contains("Arguments=--play bualinh\n", Shortcut(StartMenu, "Bùa Linh"));
            Assert.Contains("IconLocation=" + gameExe + ",0", Shortcut(Desktop, "Bùa Linh"));

            // The catalog lists the game, so its shortcuts and folder are included in the removal.
            Installer.Uninstall(root, new Catalog { Games = new System.Collections.Generic.List<GameEntry> { game } });

            // The root folder itself remains, since listing it succeeds, but it is left empty.
            Assert.Empty(Directory.GetFileSystemEntries(root));
            Assert.Null(Installer.FindDataRoot());
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            foreach (string folder in new[] { Desktop, StartMenu })
                foreach (string name in new[] { "FensaNia (TEST).lnk", "Bùa Linh (TEST).lnk" })
                    Assert.False(File.Exists(Path.Combine(folder, name)));
        }

        [Fact]
        public void SelfUpdateSwapsInTheNewExeAndRestartsItAfterUpdate()
        {
            // The test's own launcher exe is replaced here, so its bytes are saved first and
            // written back in the finally block.
            string exe = LauncherEnv.ExePath, dir = Path.GetDirectoryName(exe);
            byte[] mine = File.ReadAllBytes(exe);
            string fresh = Path.Combine(Temp.Dir(), "new.exe");
            // The replacement is the StandinGame build, so the restart can be observed through the
            // log it writes.
            Repo.StandinGame(fresh);
            var cdn = new FakeCdn();
            byte[] bytes = File.ReadAllBytes(fresh);
            // The blob lands at launcher/blobs/<md5>.gz, and LauncherEntry.Path carries that base.
            string md5 = cdn.Blob("launcher/blobs/", bytes);
            var catalog = new Catalog { Launcher = new LauncherEntry { Version = "9.9.9", Path = "launcher/blobs/", Size = bytes.Length, Md5 = md5 } };
            // An update is needed when the catalog version differs, and none is needed when it
            // equals LauncherEnv.Version.
            Assert.True(SelfUpdater.NeedsUpdate(catalog));
            Assert.False(SelfUpdater.NeedsUpdate(new Catalog { Launcher = new LauncherEntry { Version = LauncherEnv.Version } }));
            try
            {
                string error;
                // If the update fails, error becomes the assert message.
                Assert.True(SelfUpdater.TryUpdateAndRestart(catalog, cdn.Client(), new[] { "--play", "thanhlong" }, CancellationToken.None, out error), error);
                Assert.Equal(bytes, File.ReadAllBytes(exe));
                // The restarted exe receives the original arguments plus --after-update, and runs
                // in the exe's folder.
                Assert.Contains("args=[--play] [thanhlong] [--after-update] cwd=" + dir, Repo.WaitForFile(Path.Combine(dir, "standin-game.log"), "--after-update"));
                // RemoveLeftover deletes the exe.old left behind by the swap.
                SelfUpdater.RemoveLeftover();
                Assert.False(File.Exists(exe + ".old"));
            }
            finally
            {
                File.WriteAllBytes(exe, mine);
                FileOps.TryDelete(Path.Combine(dir, "standin-game.log"));
            }
        }

        [Fact]
        public void AFailedSelfUpdateLeavesTheRunningExeInPlace()
        {
            string exe = LauncherEnv.ExePath;
            byte[] mine = File.ReadAllBytes(exe);
            var cdn = new FakeCdn();
            var m = cdn.Publish("9.9.9", "FensaNia.exe", "a new launcher");
            // The Md5 differs from the md5 of the published blob, so this entry cannot yield a
            // matching download.
            var catalog = new Catalog { Launcher = new LauncherEntry { Version = "9.9.9", Path = m.BlobBase, Size = m.Files[0].Size, Md5 = "0123456789abcdef0123456789abcdef" } };

            string error;
            Assert.False(SelfUpdater.TryUpdateAndRestart(catalog, cdn.Client(), new string[0], CancellationToken.None, out error));

            // The error names the exe file and the version that failed.
            Assert.Contains("FensaNia.exe 9.9.9", error);
            Assert.Equal(mine, File.ReadAllBytes(exe));
            // A failed attempt leaves neither a .new nor a .old file beside the exe.
            Assert.False(File.Exists(exe + ".new"));
            Assert.False(File.Exists(exe + ".old"));
        }

        [Fact]
        public void ASecondStartsRequestReachesTheRunningLaunchersWindow()
        {
            // A GUID in the pipe name keeps this test's pipe apart from any running launcher.
            string pipe = "fensania-test-" + Guid.NewGuid().ToString("N");
            // Send returns false while nothing is listening on the pipe.
            Assert.False(ActivationPipe.Send(pipe, "thanhlong"));
            using (var form = new MainForm(Temp.Dir(), null, false, false, new string[0]))
            {
                var done = new ManualResetEventSlim();
                // The listener forwards the received id to the form and then signals the test.
                ActivationPipe.Listen(pipe, id => { form.HandleActivation(id); done.Set(); });
                Assert.True(ActivationPipe.Send(pipe, "thanhlong"));
                Assert.True(done.Wait(5000));
                // The reflected private field _autoPlayId shows the id reached the form.
                Assert.Equal("thanhlong", typeof(MainForm).GetField("_autoPlayId", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
            }
        }
    }
}
