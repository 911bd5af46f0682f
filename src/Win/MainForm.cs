/*
 * Main launcher window, built around a state machine for the selected game. On first show, a
 * background Startup fetches the game catalog from the CDN, caching it or falling back to the
 * cached copy, and may self-update and close. It then fills the sidebar and calls LoadGame, which
 * reads local install state, fetches the game manifest, builds an update plan and sets a Mode.
 * That Mode drives the primary button, which plays, starts StartUpdate, or cancels a running
 * update. Worker tasks return to the UI thread through Ui or Throttled, and a timer plus window
 * activation call PollForUpdate to reload when the remote version changes while the window is
 * idle.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrileVel.Core;

namespace BrileVel.Win
{
    /// <summary>
    /// Cửa sổ chính: bên trái danh sách game, bên phải là màn hình game đang chọn
    /// (logo + nút PLAY). Mỗi game cài ở thư mục riêng.
    /// </summary>
    internal sealed class MainForm : ChromelessForm
    {
        /// <summary>
        /// Used both as the sidebar panel width and as the hero's ContentLeft, so hero content
        /// starts to the right of the sidebar.
        /// </summary>
        private const int SidebarWidth = 240;

        /// <summary>Chờ game đóng tối đa chừng này trước khi cập nhật.</summary>
        public static readonly TimeSpan WaitGameExitTimeout = TimeSpan.FromSeconds(20);

        /// <summary>
        /// Working blocks sidebar switching, verify, polling and activation play, and shows the
        /// cancel label; Loading also blocks sidebar clicks; Failed disables the primary button.
        /// </summary>
        private enum Mode { Loading, NeedInstall, NeedUpdate, Ready, Working, Failed }

        private readonly string _root;
        /// <summary>
        /// Volatile because Startup reads it on a worker thread while HandleActivation can write it
        /// on the UI thread.
        /// </summary>
        private volatile string _autoPlayId;
        /// <summary>
        /// Cleared the first time a plan is shown, so only the first load after a first run can
        /// start an install by itself.
        /// </summary>
        private bool _firstRun;
        /// <summary>
        /// When set, Startup skips the self-update check entirely.
        /// </summary>
        private readonly bool _afterUpdate;
        private readonly string[] _args;

        private readonly CdnClient _cdn;
        /// <summary>
        /// Assigned by Startup on a worker thread; null until a catalog was fetched or loaded from
        /// cache.
        /// </summary>
        private Catalog _catalog;
        private GameEntry _game;
        private GameManifest _manifest;
        /// <summary>
        /// Loaded by LoadGame's worker task and passed to GameUpdater.Apply, which receives it
        /// together with the plan.
        /// </summary>
        private InstallState _state;
        /// <summary>
        /// Plan from the last LoadGame; StartUpdate reads it for the free-space check and replaces
        /// it with an empty plan after a successful update.
        /// </summary>
        private UpdatePlan _plan;
        private string _gameDir;
        private Mode _mode;
        /// <summary>
        /// A new source is created for each update; it is cancelled by the primary button in
        /// Working or by confirming the close prompt.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// While true, reaching Ready launches the game; every failure, cancel or blocked update
        /// clears it so the launcher does not retry in a loop.
        /// </summary>
        private bool _autoPlay;

        private readonly Panel _sidebar;
        private readonly HeroPanel _hero;
        private readonly FlatButton _primary;
        private readonly FlatButton _verify;
        private readonly FlatButton _openDir;
        private readonly FlatButton _uninstall;
        /// <summary>
        /// Ticks on the UI thread every 30 s; PollForUpdate itself decides whether a check is due.
        /// </summary>
        private readonly System.Windows.Forms.Timer _pollTimer = new System.Windows.Forms.Timer { Interval = 30000 };
        private int _polling;                // 1 khi đang poll catalog (chống chồng lấn)
        /// <summary>
        /// Reset by LoadGame, so polling counts from the last time a game was loaded.
        /// </summary>
        private readonly UpdateWatch _watch = new UpdateWatch(DateTime.UtcNow);
        /// <summary>
        /// Milliseconds derived from Stopwatch; read and written through Interlocked because
        /// Throttled is called from worker threads.
        /// </summary>
        private long _lastUiTick;
        /// <summary>
        /// Byte count and tick of the last speed sample; ShowProgress smooths the speed into _speed
        /// in bytes per second.
        /// </summary>
        private long _speedBytes, _speedTick;
        private double _speed;

        /// <summary>
        /// Lays out every control in fixed pixels for a 1120×640 client area and wires events; no
        /// network work starts until the form is shown.
        /// </summary>
        public MainForm(string root, string autoPlayId, bool firstRun, bool afterUpdate, string[] args)
        {
            _root = root;
            _autoPlayId = autoPlayId;
            _autoPlay = !string.IsNullOrEmpty(autoPlayId);
            _firstRun = firstRun;
            _afterUpdate = afterUpdate;
            _args = args;
            // One CDN client shared by catalog, manifest, art and update downloads.
            _cdn = new CdnClient(LauncherEnv.CdnBases);

            var brand = LauncherEnv.Brand;
            Text = brand.AppName;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(1120, 640);
            Font = Theme.Ui(10f, FontStyle.Regular);

            _hero = new HeroPanel { Bounds = new Rectangle(0, 0, 1120, 640), ContentLeft = SidebarWidth, Background = Theme.EmbeddedBackground() };
            _primary = new FlatButton
            {
                Primary = true,
                Font = Theme.Ui(14f, FontStyle.Bold),
                Text = "…",
                Enabled = false,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            };
            // Placed 40 px in from the hero's bottom-right corner: x = 1120 − 40 − 260 = 820, y =
            // 640 − 40 − 64 = 536, and anchored there.
            _primary.Bounds = new Rectangle(_hero.Width - 40 - 260, _hero.Height - 40 - 64, 260, 64);
            _primary.Click += (s, e) => OnPrimary();
            _hero.Controls.Add(_primary);
            _hero.Status = "Đang kết nối máy chủ…";

            // Alpha 200 keeps the sidebar partly see-through over the hero background it sits on.
            _sidebar = new Panel { Bounds = new Rectangle(0, 0, SidebarWidth, 640), BackColor = Color.FromArgb(200, Theme.Sidebar) };
            // Draws a one-pixel divider along the sidebar's right edge.
            _sidebar.Paint += (s, e) =>
            {
                using (var pen = new Pen(Theme.Line))
                    e.Graphics.DrawLine(pen, _sidebar.Width - 1, 0, _sidebar.Width - 1, _sidebar.Height);
            };
            var brandPic = new PictureBox
            {
                Image = Theme.EmbeddedBrand() ?? Icon.ToBitmap(),
                SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(18, 18, 204, 42),
                BackColor = Color.Transparent,
            };
            var brandLabel = new Label
            {
                Text = brand.IsProd ? "GAME LAUNCHER" : "GAME LAUNCHER · " + brand.Env.ToUpperInvariant(),
                Font = Theme.Ui(8f, FontStyle.Bold),
                ForeColor = Theme.TextDim,
                AutoSize = true,
                Location = new Point(22, 66),
                BackColor = Color.Transparent,
            };
            var lib = new Label
            {
                Text = "THƯ VIỆN GAME",
                Font = Theme.Ui(8.5f, FontStyle.Bold),
                ForeColor = Theme.TextDim,
                AutoSize = true,
                Location = new Point(22, 96),
                BackColor = Color.Transparent,
            };
            _sidebar.Controls.AddRange(new Control[] { brandPic, brandLabel, lib });

            // Starts disabled until SetMode enables it; a click re-plans with forceRehash so every
            // file is checked again, ignored while Working.
            _verify = new FlatButton { Link = true, Text = "Kiểm tra lại file", Bounds = new Rectangle(12, 484, 216, 32), Enabled = false };
            _verify.Click += (s, e) => { if (_game != null && _mode != Mode.Working) LoadGame(_game, forceRehash: true); };
            _openDir = new FlatButton { Link = true, Text = "Mở thư mục cài", Bounds = new Rectangle(12, 516, 216, 32) };
            _openDir.Click += (s, e) => OpenFolder();
            _uninstall = new FlatButton { Link = true, Text = "Gỡ cài đặt", Bounds = new Rectangle(12, 548, 216, 32) };
            _uninstall.Click += (s, e) => OpenUninstall();
            _sidebar.Controls.AddRange(new Control[] { _verify, _openDir, _uninstall });
            _sidebar.Controls.Add(new Label
            {
                Text = "Phiên bản " + LauncherEnv.Version,
                Font = Theme.Ui(8.5f, FontStyle.Regular),
                ForeColor = Color.FromArgb(100, 120, 124),
                AutoSize = true,
                Location = new Point(22, 596),
                BackColor = Color.Transparent,
            });

            // The sidebar is a child of the hero, so it is drawn over the hero's background image.
            _hero.Controls.Add(_sidebar);
            AddCaptionButtons(_hero, minimize: true);
            Controls.Add(_hero);

            // The form has no system caption, so these controls act as the drag area.
            MakeDraggable(_hero, _sidebar, brandPic, brandLabel, lib);

            // Startup runs on the thread pool so network calls never block the message loop; the
            // poll timer starts at the same moment.
            Shown += (s, e) =>
            {
                Task.Run(() => Startup());
                _pollTimer.Start();
            };
            _pollTimer.Tick += (s, e) => PollForUpdate(false);
            // Quay lại launcher → kiểm tra đổi phiên bản nếu cửa sổ rảnh
            Activated += (s, e) => PollForUpdate(true);
            // The timer is disposed only after the form has closed.
            FormClosed += (s, e) => _pollTimer.Dispose();
            // Only prompts while an update is running; answering No cancels the close, Yes cancels
            // the token so the update task stops.
            FormClosing += (s, e) =>
            {
                if (_mode == Mode.Working && _cts != null)
                {
                    var r = MessageBox.Show(this, "Đang tải bản cập nhật. Thoát bây giờ? (Lần sau tải tiếp phần còn lại.)",
                        Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (r != DialogResult.Yes) { e.Cancel = true; return; }
                    _cts.Cancel();
                }
            };
        }

        /// <summary>
        /// Runs on a worker thread, first from Shown and again from PollForUpdate when no catalog
        /// is loaded; every UI change goes through Ui.
        /// </summary>
        private void Startup()
        {
            try
            {
                // 1) catalog: ưu tiên máy chủ (luôn mới), lỗi mới dùng bản cache. Ghi cache ngay khi lấy được —
                //    kể cả trước khi kiểm tra tự cập nhật.
                Catalog fresh = null;
                try
                {
                    // Uses CancellationToken.None, so closing the form does not abort this
                    // request; a null parse result is neither cached nor used.
                    fresh = Json.Parse<Catalog>(CdnClient.ReadText(_cdn, "launcher/catalog.json", CancellationToken.None));
                    if (fresh != null) Json.WriteFileAtomic(CatalogCachePath(_root), Json.Write(fresh));
                }
                catch (Exception ce)
                {
                    Log.Write(_root, "[CATALOG_FAIL] " + ce.Message);
                    // The fresh catalog is unavailable here, so the cached one supplies the report
                    // context.
                    ErrorReporter.Report(_root, LoadCachedCatalog(_root), "CATALOG_FAIL", ce.Message, null, "warning");
                }

                // 2) bản mới: cập nhật rồi thoát. Instance mới có _afterUpdate=true thì khỏi kiểm tra lại.
                if (fresh != null && !_afterUpdate && SelfUpdater.NeedsUpdate(fresh))
                {
                    Ui(() => _hero.Status = "Đang cập nhật FensaNia…");
                    string selfErr;
                    // On success this instance is replaced: Mode is set to Loading before Close so
                    // the FormClosing prompt, which only fires in Working, stays silent.
                    if (SelfUpdater.TryUpdateAndRestart(fresh, _cdn, _args, CancellationToken.None, out selfErr))
                    {
                        Log.Write(_root, "[SELF_UPDATE] → " + fresh.Launcher.Version);
                        Ui(() => { _mode = Mode.Loading; Close(); });
                        return;
                    }
                    // A failed self-update is logged and reported, then startup continues with the
                    // current launcher version.
                    Log.Write(_root, "[SELF_UPDATE_FAIL] " + selfErr);
                    ErrorReporter.Report(_root, fresh, "SELF_UPDATE_FAIL", selfErr,
                        new Dictionary<string, string> { ["target_version"] = fresh.Launcher?.Version ?? "" }, "error");
                }

                // Falls back to the cached catalog only when the fetch failed or returned null.
                _catalog = fresh ?? LoadCachedCatalog(_root);
                // A catalog with no games is treated the same as no catalog at all.
                if (_catalog == null || _catalog.Games == null || _catalog.Games.Count == 0)
                {
                    Ui(() => SetMode(Mode.Failed, ErrorReporter.WithCode("Không kết nối được máy chủ cập nhật. Kiểm tra mạng rồi mở lại FensaNia.")));
                    return;
                }

                Ui(BuildSidebar);
                // Defaults to the first entry; a game whose Id equals the requested id replaces
                // it, and a later match overrides an earlier one.
                GameEntry pick = _catalog.Games[0];
                foreach (var g in _catalog.Games) if (g != null && g.Id == _autoPlayId) pick = g;
                // With no fresh catalog, LoadGame skips the manifest request and works from the
                // local install state only.
                Ui(() => LoadGame(pick, false, offline: fresh == null));
            }
            catch (Exception e)
            {
                Log.Write(_root, "[STARTUP_FAIL] " + e);
                ErrorReporter.Report(_root, _catalog ?? LoadCachedCatalog(_root), "STARTUP_FAIL", e.ToString(), null, "error");
                Ui(() => SetMode(Mode.Failed, ErrorReporter.WithCode("Lỗi: " + e.Message)));
            }
        }

        /// <summary>
        /// Runs on the UI thread and scales positions by DeviceDpi/96; at 144 DPI the factor is
        /// 1.5, so the first button sits at y = 180, is 72 px high, and each next one is 81 px
        /// lower.
        /// </summary>
        private void BuildSidebar()
        {
            var dpi = DeviceDpi / 96f;
            int y = (int)(120f * dpi);
            foreach (var game in _catalog.Games)
            {
                // Null catalog entries get no button.
                if (game == null) continue;
                var captured = game;
                var btn = new FlatButton
                {
                    NavItem = true,
                    Text = game.Name,
                    Tag = game,
                    Selected = ReferenceEquals(game, _game),
                    Font = Theme.Ui(10.5f, FontStyle.Bold),
                    Bounds = new Rectangle((int)(12f * dpi), y, _sidebar.Width - (int)(24f * dpi), (int)(48f * dpi)),
                };
                // Switching games is ignored while an update or a load is in progress.
                btn.Click += (s, e) => { if (_mode != Mode.Working && _mode != Mode.Loading) LoadGame(captured, false); };
                _sidebar.Controls.Add(btn);
                y += (int)(54f * dpi);
            }
        }

        /// <summary>
        /// Called on the UI thread: selects the game, resolves its folder, shows Loading, then a
        /// worker reads state, fetches the manifest and plans; the result arrives through Ui as a
        /// new Mode. forceRehash is passed to the planner, offline skips the manifest.
        /// </summary>
        private void LoadGame(GameEntry game, bool forceRehash, bool offline = false)
        {
            // Same-game reloads keep the current art unless no logo has been loaded yet.
            bool same = ReferenceEquals(_game, game);
            _game = game;
            _hero.GameName = game.Name;
            _watch.MarkChecked(DateTime.UtcNow);   // game đổi → polling đếm lại từ đây
            foreach (Control c in _sidebar.Controls)
                if (c is FlatButton b) { b.Selected = ReferenceEquals(b.Tag, game); b.Invalidate(); }

            // A folder that Branding rejects puts the form into Failed, and nothing else runs for
            // this game.
            try { _gameDir = Branding.GameDir(_root, game.Folder); }
            catch (InvalidDataException e) { SetMode(Mode.Failed, e.Message); return; }
            SetMode(Mode.Loading, forceRehash ? "Đang kiểm tra lại toàn bộ file…" : "Đang kiểm tra phiên bản…");

            if (!same || _hero.Logo == null)
                Task.Run(() => LoadArt(game));

            Task.Run(() =>
            {
                try
                {
                    _state = InstallState.Load(_gameDir);
                    // Counts as installed only when the state names an exe that exists inside the
                    // game folder.
                    bool installed = !string.IsNullOrEmpty(_state.Exe) && File.Exists(Path.Combine(_gameDir, _state.Exe));

                    GameManifest manifest = null;
                    if (!offline)
                    {
                        try { manifest = Json.Parse<GameManifest>(CdnClient.ReadText(_cdn, game.Manifest, CancellationToken.None)); }
                        catch (Exception me)
                        {
                            Log.Write(_root, "[MANIFEST_FAIL] " + game.Id + " " + me.Message);
                            ErrorReporter.Report(_root, _catalog, "MANIFEST_FAIL", me.Message, GameTags(game), "warning");
                        }
                    }
                    // With no manifest, an installed game can still be played at its current
                    // version, and auto-play starts it. Otherwise there is nothing to install from.
                    if (manifest == null)
                    {
                        // Both actions are queued through Ui in order, so auto-play runs after the
                        // mode is already Ready.
                        Ui(() => SetMode(installed ? Mode.Ready : Mode.Failed,
                            ErrorReporter.WithCode(installed ? "Không kết nối được máy chủ cập nhật — vẫn chơi được bản đang cài (" + _state.Version + ")."
                                                             : "Không kết nối được máy chủ cập nhật. Kiểm tra mạng rồi bấm Kiểm tra lại file.")));
                        Ui(() => { if (installed && _autoPlay) OnPrimary(); });
                        return;
                    }

                    // Progress text is throttled to one update per 100 ms; for i = 50 of n = 200
                    // it shows 25%, and Math.Max keeps n = 0 from dividing by zero.
                    var plan = UpdatePlanner.Plan(manifest, _gameDir, _state, DiskFileProbe.Instance, forceRehash,
                        (i, n) => Throttled(() => _hero.Status = "Đang kiểm tra file… " + (i * 100 / Math.Max(1, n)) + "%"));

                    // File đã đủ nhưng state ghi thiếu → ghi lại state qua Apply với plan rỗng.
                    if (plan.IsEmpty
                        && (_state.Version != manifest.Version || _state.Files == null || _state.Files.Count != plan.UpToDate.Count))
                    {
                        // The catalog's data folder is copied into the state before Apply, as
                        // StartUpdate also does; progress is null because there is nothing to
                        // download.
                        _state.DataDir = game.DataDir;
                        new GameUpdater(_cdn).Apply(manifest, plan, _gameDir, _state, null, CancellationToken.None);
                    }

                    // Set on the worker before the UI hop; StartUpdate and Play read them later on
                    // the UI thread.
                    _manifest = manifest;
                    _plan = plan;
                    Log.Write(_root, string.Format("[PLAN] {0} local={1} remote={2} download={3} ({4}) delete={5}",
                        game.Id, _state.Version, manifest.Version, plan.ToDownload.Count, plan.DownloadBytes, plan.ToDelete.Count));
                    Ui(() =>
                    {
                        if (plan.IsEmpty)
                        {
                            EnsureGameShortcuts();   // chưa có shortcut → tự bổ sung (không ghi đè)
                            SetMode(Mode.Ready, "Đã cài bản mới nhất (" + manifest.Version + ").");
                        }
                        else if (!installed)
                            SetMode(Mode.NeedInstall, "Chưa cài. Dung lượng tải: " + Theme.FormatBytes(plan.DownloadBytes) + ".");
                        else
                            SetMode(Mode.NeedUpdate, "Có bản mới " + manifest.Version + " (đang cài " + (_state.Version ?? "?") + ") — tải " + Theme.FormatBytes(plan.DownloadBytes) + ".");
                        // Auto-install happens only on a first run whose first load finds the game
                        // not installed; the flag is cleared in every case.
                        bool justInstalled = _firstRun && _mode == Mode.NeedInstall; _firstRun = false;
                        if (_autoPlay || justInstalled) OnPrimary();             // PLAY tự cập nhật rồi vào game luôn
                    });
                }
                catch (Exception e)
                {
                    Log.Write(_root, "[LOAD_FAIL] " + game.Id + " " + e);
                    ErrorReporter.Report(_root, _catalog, "LOAD_FAIL", e.ToString(), GameTags(game), "error");
                    Ui(() => SetMode(Mode.Failed, ErrorReporter.WithCode("Lỗi: " + e.Message)));
                }
            });
        }

        /// <summary>
        /// Dispatches on the current Mode; Loading and Failed do nothing.
        /// </summary>
        private void OnPrimary()
        {
            switch (_mode)
            {
                case Mode.Ready: Play(); break;
                case Mode.NeedInstall:
                case Mode.NeedUpdate: StartUpdate(); break;
                // Cancelling makes StartUpdate's task hit its OperationCanceledException branch,
                // which reloads the game.
                case Mode.Working: _cts?.Cancel(); break;
            }
        }

        /// <summary>
        /// Takes the exe from the install state, then the manifest, then the catalog entry, and
        /// silently does nothing if none names one.
        /// </summary>
        private void Play()
        {
            var exe = _state?.Exe;
            if (exe == null) exe = _manifest?.Exe ?? _game?.Exe;
            if (string.IsNullOrEmpty(exe)) return;

            string dataDir;
            // If the game's data folder marker cannot be synced, the mode stays Ready with an
            // error and auto-play stops.
            try { dataDir = Installer.SyncGameDataMarker(_gameDir, _game); }
            catch (Exception e)
            {
                Log.Write(_root, "[DATA_DIR_FAIL] " + _game.Id + " root=" + Installer.FindDataRoot() + " " + e.Message);
                ErrorReporter.Report(_root, _catalog, "DATA_DIR_FAIL", e.Message, GameTags(_game), "error");
                SetMode(Mode.Ready, ErrorReporter.WithCode("Không mở được thư mục dữ liệu game (" + Installer.FindDataRoot() +
                    "). Cắm lại ổ đĩa đó, hoặc gỡ rồi cài lại để chọn chỗ khác."));
                _autoPlay = false;
                return;
            }

            try
            {
                // After a launch, auto-play closes the launcher; a manual play only minimizes it.
                GameProcess.Launch(_gameDir, exe, LauncherEnv.ExePath);
                Log.Write(_root, "[PLAY] " + _game.Id + " v=" + _state?.Version + " data=" + (dataDir ?? "LocalLow"));
                if (_autoPlay) Close();
                else WindowState = FormWindowState.Minimized;   // launcher ẩn, game chạy lên
                _autoPlay = false;
            }
            catch (Exception e)
            {
                Log.Write(_root, "[PLAY_FAIL] " + _game.Id + " " + e);
                ErrorReporter.Report(_root, _catalog, "PLAY_FAIL", e.ToString(), GameTags(_game), "error");
                SetMode(Mode.Ready, ErrorReporter.WithCode("Không mở được game: " + e.Message));
            }
        }

        /// <summary>Tag chung mọi báo lỗi của launcher: game đang thao tác + bản đang cài của game đó.</summary>
        private Dictionary<string, string> GameTags(GameEntry game)
        {
            // Missing game or state yields empty strings rather than nulls.
            return new Dictionary<string, string>
            {
                ["game_id"] = game?.Id ?? "",
                ["game_version"] = _state?.Version ?? "",
            };
        }

        /// <summary>
        /// Runs three pre-checks (game still running, other processes in the game folder, free disk
        /// space), then enters Working and applies the plan on a worker. mayWaitForExit allows at
        /// most one wait for the game to close.
        /// </summary>
        private void StartUpdate(bool mayWaitForExit = true)
        {
            // game cũ còn mở → không ghi đè file đang dùng
            int running = GameProcess.CountRunning(_gameDir, _manifest.Exe);
            // Only auto-play waits; a manual click while the game runs gets the message below
            // instead.
            if (running > 0 && _autoPlay && mayWaitForExit)
            {
                // Loading is shown while waiting, so the previous mode is restored before the
                // retry.
                var back = _mode;
                SetMode(Mode.Loading, "Đang chờ " + _game.Name + " đóng để cập nhật…");
                // Local copies are used so the wait task does not read the form's fields.
                string dir = _gameDir, exe = _manifest.Exe, root = _root;
                Log.Write(root, "[WAIT_GAME_EXIT] " + running + " cửa sổ đang mở — chờ tối đa " + WaitGameExitTimeout.TotalSeconds + "s");
                Task.Run(() =>
                {
                    // Polls every 500 ms for up to WaitGameExitTimeout; the result is only logged,
                    // since the retry with mayWaitForExit false re-counts and shows the message if
                    // the game is still open.
                    bool exited = Waiter.WaitUntil(() => GameProcess.CountRunning(dir, exe) == 0,
                        WaitGameExitTimeout, TimeSpan.FromMilliseconds(500), CancellationToken.None);
                    Log.Write(_root, "[WAIT_GAME_EXIT] " + (exited ? "game đã thoát" : "hết hạn chờ"));
                    Ui(() => { _mode = back; StartUpdate(mayWaitForExit: false); });  // kiểm tra lại, không chờ thêm
                });
                return;
            }
            if (running > 0)
            {
                _autoPlay = false;
                // Passing _mode keeps the current mode and changes only the status text.
                SetMode(_mode, "Hãy đóng tất cả cửa sổ " + _game.Name + " (" + running + " đang mở) rồi bấm lại.");
                return;
            }
            // tiến trình khác chạy từ thư mục game cũng chiếm file → nêu tên để biết tắt cái nào
            List<string> others = null;
            // A failure to list processes is ignored and treated as none.
            try { others = GameProcess.ListFromDir(_gameDir); } catch (Exception) { }
            if (others != null && others.Count > 0)
            {
                _autoPlay = false;
                Log.Write(_root, "[UPDATE_BLOCKED_PROCS] " + string.Join(", ", others));
                var tags = GameTags(_game);
                tags["procs_in_game_dir"] = string.Join(", ", others);
                ErrorReporter.Report(_root, _catalog, "UPDATE_BLOCKED_PROCS", string.Join(", ", others), tags, "warning");
                SetMode(_mode, ErrorReporter.WithCode("Hãy tắt " + string.Join(", ", others) + " (đang chạy từ thư mục game, xem Task Manager) rồi bấm lại."));
                return;
            }

            // kiểm tra chỗ trống trước khi tải (cần thêm chút cho state + thư mục tạm)
            try
            {
                // The folder is created first so the full path resolves and write errors surface
                // here, before any download.
                Directory.CreateDirectory(_gameDir);
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_gameDir)));
                // Requires the download size plus 200 MiB; a 1 GiB download needs at least 1.2 GiB
                // free.
                if (drive.AvailableFreeSpace < _plan.DownloadBytes + 200L * 1024 * 1024)
                {
                    SetMode(_mode, "Ổ " + drive.Name + " không đủ chỗ trống (cần ~" + Theme.FormatBytes(_plan.DownloadBytes) + ").");
                    return;
                }
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is ArgumentException)
            {
                // Only I/O, access and argument errors are handled here; other exceptions escape
                // to the caller.
                Log.Write(_root, "[UPDATE_PRECHECK_FAIL] " + _game.Id + " " + e);
                ErrorReporter.Report(_root, _catalog, "UPDATE_PRECHECK_FAIL", e.ToString(), GameTags(_game), "error");
                SetMode(_mode, ErrorReporter.WithCode("Không ghi được vào thư mục cài: " + e.Message));
                return;
            }

            // Captured before SetMode switches to Working, so the final message still knows
            // whether this was a first install.
            bool wasInstall = _mode == Mode.NeedInstall;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            // Resets the speed sampler so ShowProgress starts a fresh average.
            _speedTick = Environment.TickCount; _speedBytes = 0; _speed = 0;
            SetMode(Mode.Working, wasInstall ? "Đang cài " + _game.Name + "…" : "Đang tải bản cập nhật…");
            _state.DataDir = _game.DataDir;

            // Local copies pass the plan and manifest chosen at click time to the worker.
            var manifest = _manifest;
            var plan = _plan;
            Task.Run(() =>
            {
                try
                {
                    new GameUpdater(_cdn).Apply(manifest, plan, _gameDir, _state, p =>
                    {
                        // Install-phase updates go through Ui unthrottled so none are dropped;
                        // download updates are throttled to one every 100 ms.
                        if (p.Phase == "install") Ui(() => ShowProgress(p));
                        else Throttled(() => ShowProgress(p));
                    }, ct);
                    Log.Write(_root, "[UPDATE_OK] " + _game.Id + " → " + manifest.Version);
                    Ui(() =>
                    {
                        // After success the plan is emptied, shortcuts are recreated, and a failed
                        // uninstall-entry write is ignored.
                        _plan = new UpdatePlan();
                        EnsureGameShortcuts(force: true);
                        try { Installer.WriteUninstallEntry(_root); } catch (Exception) { }
                        SetMode(Mode.Ready, (wasInstall ? "Cài xong" : "Cập nhật xong") + " — bản " + manifest.Version + ".");
                        // Auto-play continues straight into launching the updated game.
                        if (_autoPlay) Play();
                    });
                }
                catch (OperationCanceledException)
                {
                    Log.Write(_root, "[UPDATE_CANCEL] " + _game.Id);
                    // After a cancel the game is reloaded, so the plan is recomputed from what is
                    // on disk.
                    Ui(() => { _autoPlay = false; LoadGame(_game, false); });
                }
                catch (Exception e)
                {
                    // Failure tags record versions, install or update, and the processes running
                    // from the game folder, gathered best-effort.
                    string procs = "";
                    try { procs = string.Join(", ", GameProcess.ListFromDir(_gameDir)); } catch (Exception) { }
                    Log.Write(_root, "[UPDATE_FAIL] " + _game.Id + " procs=[" + procs + "] " + e);
                    var updTags = GameTags(_game);
                    updTags["from_version"] = _state?.Version ?? "";
                    updTags["to_version"] = manifest.Version ?? "";
                    updTags["install"] = wasInstall ? "1" : "0";
                    updTags["procs_in_game_dir"] = procs;
                    var rfe = e as ReplaceFileException;
                    // A ReplaceFileException adds its kind and relative path to the report.
                    if (rfe != null) { updTags["replace_error"] = rfe.Kind; updTags["replace_file"] = rfe.RelPath ?? ""; }
                    ErrorReporter.Report(_root, _catalog, "UPDATE_FAIL", e.ToString(), updTags, "error");
                    Ui(() =>
                    {
                        _autoPlay = false;
                        // Returns to NeedInstall or NeedUpdate so the button retries, and tells
                        // the user whether the old install still works.
                        bool installedOk = !string.IsNullOrEmpty(_state.Exe) && File.Exists(Path.Combine(_gameDir, _state.Exe));
                        SetMode(wasInstall ? Mode.NeedInstall : Mode.NeedUpdate,
                            ErrorReporter.WithCode("Cập nhật thất bại: " + e.Message + (installedOk ? " — bản đang cài vẫn chơi được." : " — bấm để thử lại.")));
                    });
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread. Speed is sampled at most once per second and smoothed: the first
        /// sample is taken as is, then for instance 1,000,000 B/s with a new sample of 2,000,000
        /// becomes 1,300,000.
        /// </summary>
        private void ShowProgress(UpdateProgress p)
        {
            long now = Environment.TickCount;
            if (now - _speedTick >= 1000)
            {
                double inst = (p.DoneBytes - _speedBytes) * 1000.0 / (now - _speedTick);
                _speed = _speed <= 0 ? inst : _speed * 0.7 + inst * 0.3;  // làm mềm cho khỏi giật
                _speedBytes = p.DoneBytes; _speedTick = now;
            }
            // The fraction is 0 when the total is unknown or zero.
            _hero.Progress = p.TotalBytes > 0 ? (double)p.DoneBytes / p.TotalBytes : 0;
            if (p.Phase == "install")
            {
                // During the install phase the cancel button is disabled and stays so until the
                // next SetMode.
                _primary.Enabled = false;
                _hero.ProgressText = "Đang cài đặt file…";
            }
            else
            {
                // An ETA is shown only above 1 B/s, as remaining bytes divided by the smoothed
                // speed.
                string eta = _speed > 1 ? " · còn ~" + FormatEta((p.TotalBytes - p.DoneBytes) / _speed) : "";
                _hero.ProgressText = string.Format("{0} / {1} · {2}/s{3} · {4}/{5} file",
                    Theme.FormatBytes(p.DoneBytes), Theme.FormatBytes(p.TotalBytes), Theme.FormatBytes((long)_speed), eta,
                    p.DoneFiles, p.TotalFiles);
            }
        }

        /// <summary>
        /// Examples: 0.3 s gives "1 giây", 45.7 s gives "45 giây", 150 s gives "2 phút", 3725 s
        /// gives "1 giờ 2 phút".
        /// </summary>
        private static string FormatEta(double seconds)
        {
            if (seconds < 60) return Math.Max(1, (int)seconds) + " giây";
            if (seconds < 3600) return (int)(seconds / 60) + " phút";
            return (int)(seconds / 3600) + " giờ " + (int)(seconds % 3600 / 60) + " phút";
        }

        /// <summary>
        /// The only place that maps a mode to the status colour, progress bar and button states; it
        /// must run on the UI thread. Entering Working clears the progress bar.
        /// </summary>
        private void SetMode(Mode mode, string status)
        {
            _mode = mode;
            _hero.Status = status;
            _hero.StatusColor = mode == Mode.Failed ? Theme.Error :
                                (mode == Mode.NeedUpdate || mode == Mode.NeedInstall) ? Theme.GoldHover : Theme.Text;
            bool working = mode == Mode.Working;
            _hero.ShowProgress = working;
            if (working) { _hero.Progress = 0; _hero.ProgressText = ""; }

            // Verify is available only in Ready, NeedUpdate and Failed.
            _verify.Enabled = mode == Mode.Ready || mode == Mode.NeedUpdate || mode == Mode.Failed;
            _uninstall.Enabled = !working;
            _primary.Primary = !working;
            switch (mode)
            {
                case Mode.Loading: _primary.Text = "…"; _primary.Enabled = false; break;
                case Mode.NeedInstall: _primary.Text = "CÀI ĐẶT GAME"; _primary.Enabled = true; break;
                case Mode.NeedUpdate: _primary.Text = "CẬP NHẬT"; _primary.Enabled = true; break;
                case Mode.Ready: _primary.Text = "CHƠI NGAY"; _primary.Enabled = true; break;
                case Mode.Working: _primary.Text = "HUỶ"; _primary.Enabled = true; break;
                // Failed keeps the play label but disables the button.
                case Mode.Failed: _primary.Text = "CHƠI NGAY"; _primary.Enabled = false; break;
            }
            _primary.Invalidate();
        }

        /// <summary>
        /// Tạo shortcut của game đang chọn nếu chưa có; <paramref name="force"/> thì tạo lại dù đã có.
        /// </summary>
        private void EnsureGameShortcuts(bool force = false)
        {
            try
            {
                // Uses the manifest's exe when there is one, else the catalog's; nothing is
                // created while that file is missing.
                string exe = Path.Combine(_gameDir, _manifest?.Exe ?? _game.Exe);
                if (!File.Exists(exe)) return;
                // Only the Start menu link is checked for existence; any error is logged and
                // otherwise ignored.
                string lnk = Path.Combine(Installer.StartMenuDir(), LauncherEnv.Brand.GameShortcutName(_game.Name) + ".lnk");
                if (force || !File.Exists(lnk))
                    Installer.CreateGameShortcuts(LauncherEnv.ExePath, _game, exe);
            }
            catch (Exception e)
            {
                Log.Write(_root, "[SHORTCUT_FAIL] " + e.Message);
            }
        }

        /// <summary>
        /// Runs on a worker; if another game was selected before the images arrive, they are
        /// disposed instead of shown.
        /// </summary>
        private void LoadArt(GameEntry game)
        {
            var logo = FetchImage(game.Logo, game.Id + ".png");
            var bg = FetchImage(game.Background, game.Id + "-bg.jpg");
            Ui(() =>
            {
                if (!ReferenceEquals(_game, game)) { logo?.Dispose(); bg?.Dispose(); return; }
                if (logo != null) _hero.Logo = logo;
                if (bg != null) _hero.Background = bg;
            });
        }

        /// <summary>
        /// Downloads to the cache file first, then always loads from that file, so a failed
        /// download still shows the last cached image; returns null when neither is available.
        /// </summary>
        private Image FetchImage(string relPath, string cacheName)
        {
            if (string.IsNullOrEmpty(relPath)) return null;
            string cache = Path.Combine(_root, ".melsatec", "cache", cacheName);
            try
            {
                using (var stream = _cdn.Open(relPath, true, CancellationToken.None))
                using (var mem = new MemoryStream())
                {
                    stream.CopyTo(mem);
                    Directory.CreateDirectory(Path.GetDirectoryName(cache));
                    File.WriteAllBytes(cache, mem.ToArray());
                }
            }
            catch (Exception e)
            {
                Log.Write(_root, "[ART_FAIL] " + relPath + " " + e.Message);
            }
            try
            {
                // Loaded from an in-memory copy so the cache file is not held open; the stream
                // stays undisposed because the image needs it.
                if (File.Exists(cache)) return Image.FromStream(new MemoryStream(File.ReadAllBytes(cache)));
            }
            catch (Exception) { }
            return null;
        }

        private void OpenFolder()
        {
            // Falls back to the launcher root when the game folder does not exist yet.
            string target = _gameDir != null && Directory.Exists(_gameDir) ? _gameDir : _root;
            Process.Start(new ProcessStartInfo("explorer.exe", "\"" + target + "\"") { UseShellExecute = true })?.Dispose();
        }

        /// <summary>
        /// If the modal dialog reports an uninstall, the launcher closes.
        /// </summary>
        private void OpenUninstall()
        {
            using (var dlg = new UninstallForm(_root))
            {
                dlg.ShowDialog(this);
                if (dlg.Uninstalled) Close();
            }
        }

        /// <summary>
        /// Kiểm tra định kỳ (timer) hoặc khi quay lại launcher: launcher để mở lâu thì phiên bản mới cũng hiện.
        /// Chỉ đọc manifest, chỉ nạp lại khi phiên bản đổi, chỉ khi rảnh tay.
        /// </summary>
        private void PollForUpdate(bool activated)
        {
            // Polls only in idle modes, never while loading or working.
            if (_mode != Mode.Ready && _mode != Mode.NeedUpdate && _mode != Mode.Failed) return;
            var now = DateTime.UtcNow;
            if (!_watch.Due(now, activated)) return;
            // Only one poll can be in flight; a second call returns while the flag is 1.
            if (Interlocked.Exchange(ref _polling, 1) == 1) return;
            _watch.MarkChecked(now);

            // Without a catalog or game, the flag is reset and Startup runs again instead of
            // polling.
            if (_catalog == null || _catalog.Games == null || _game == null)
            {
                Interlocked.Exchange(ref _polling, 0);
                SetMode(Mode.Loading, "Đang kết nối lại máy chủ…");           // chưa có catalog → thử lại
                Task.Run(() => Startup());
                return;
            }
            // The game and known version are captured so the worker compares against what was
            // loaded at this moment.
            GameEntry game = _game;
            string known = _manifest?.Version;
            Task.Run(() =>
            {
                try
                {
                    var m = Json.Parse<GameManifest>(CdnClient.ReadText(_cdn, game.Manifest, CancellationToken.None));
                    if (!UpdateWatch.RemoteChanged(known, m?.Version)) return;     // không đổi — không làm gì
                    Log.Write(_root, "[POLL_NEW_VERSION] " + game.Id + " " + (known ?? "?") + " → " + m.Version);
                    Ui(() =>
                    {
                        // Re-checked on the UI thread, since the user may have switched games or
                        // started work during the request.
                        if (!ReferenceEquals(_game, game) || (_mode != Mode.Ready && _mode != Mode.NeedUpdate && _mode != Mode.Failed)) return;
                        LoadGame(game, false);
                        // Flashes the taskbar only when the window is minimized or unfocused.
                        if (WindowState == FormWindowState.Minimized || !ContainsFocus) Theme.FlashTaskbar(this);
                    });
                }
                catch (Exception e)
                {
                    Log.Write(_root, "[POLL_FAIL] " + game.Id + " " + e.Message);   // mất mạng: im lặng, lần sau thử tiếp
                }
                finally { Interlocked.Exchange(ref _polling, 0); }
            });
        }

        /// <summary>Lần chạy thứ hai (bấm game trong Start): đưa cửa sổ lên và chọn + PLAY game đó nếu rảnh.</summary>
        public void HandleActivation(string playId)
        {
            // The window is restored and activated even when no game id is given.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            // A request arriving during Working only brings the window forward.
            if (string.IsNullOrEmpty(playId) || _mode == Mode.Working) return;
            // Before a catalog exists, the id is stored so Startup selects and plays that game.
            if (_catalog == null || _catalog.Games == null) { _autoPlayId = playId; _autoPlay = true; return; }
            foreach (var g in _catalog.Games)
            {
                if (g == null || g.Id != playId) continue;
                // While loading, auto-play is armed only if the same game is already loading; a
                // different game is ignored.
                if (_mode == Mode.Loading) { if (ReferenceEquals(_game, g)) _autoPlay = true; return; }
                _autoPlay = true;
                LoadGame(g, false);
                return;
            }
        }

        /// <summary>
        /// Runs the action on the UI thread, asynchronously from workers; calls arriving while the
        /// form is closing or disposed are dropped.
        /// </summary>
        private void Ui(Action a)
        {
            if (IsDisposed) return;
            try
            {
                if (InvokeRequired) BeginInvoke(a);
                else a();
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Drops any call within 100 ms of the last accepted one, and dropped actions never run:
        /// calls at 1000, 1050 and 1100 ms run only the first and third.
        /// </summary>
        private void Throttled(Action a)
        {
            // Stopwatch ticks stay positive; Environment.TickCount turns negative after 25 days up.
            long now = Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
            if (now - Interlocked.Read(ref _lastUiTick) < 100) return;
            Interlocked.Exchange(ref _lastUiTick, now);
            Ui(a);
        }

        // ===== cache catalog (dùng khi offline) =====
        public static string CatalogCachePath(string root)
        {
            // Shared by Startup, which writes the fetched catalog, and LoadCachedCatalog, which
            // reads it.
            return Path.Combine(root, ".melsatec", "catalog.json");
        }

        /// <summary>
        /// Returns null when the cache is missing, unreadable or unparseable; used as the offline
        /// fallback and as report context.
        /// </summary>
        public static Catalog LoadCachedCatalog(string root)
        {
            try
            {
                string path = CatalogCachePath(root);
                return File.Exists(path) ? Json.Parse<Catalog>(File.ReadAllText(path)) : null;
            }
            catch (Exception) { return null; }
        }
    }
}
