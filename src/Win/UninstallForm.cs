/*
 * Confirms and runs removal of the launcher installed at the given root. Before deleting anything,
 * DoUninstall scans every game folder under the Games directory and aborts if any game's recorded
 * executable is still running. It then loads the cached catalog and hands it, with the root, to
 * Installer.Uninstall. Success sets Uninstalled, shows a confirmation and closes. Failure logs,
 * reports and keeps the dialog open with an inline error.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BrileVel.Core;

namespace BrileVel.Win
{
    /// <summary>Chromeless uninstall dialog.</summary>
    internal sealed class UninstallForm : ChromelessForm
    {
        private readonly string _root;
        private readonly Label _error;

        /// <summary>
        /// Becomes true only after Installer.Uninstall returns without throwing; it stays false on
        /// cancel, on a running game or on a failed uninstall.
        /// </summary>
        public bool Uninstalled { get; private set; }

        public UninstallForm(string root)
        {
            _root = root;
            var b = LauncherEnv.Brand;
            Text = "Gỡ " + b.AppName;
            StartPosition = FormStartPosition.CenterScreen;
            SetBackdrop(Theme.EmbeddedBackground());
            ClientSize = new Size(560, 250);
            Font = Theme.Ui(10f);

            var title = new Label
            {
                BackColor = Color.Transparent, Text = "Gỡ " + b.AppName + "?",
                Font = Theme.Ui(15f, FontStyle.Bold), AutoSize = true, Location = new Point(26, 22)
            };
            var sub = new Label
            {
                BackColor = Color.Transparent,
                Text = "Xoá launcher, các game đã cài và biểu tượng ở Desktop / Start Menu.\nThư mục: " + root,
                ForeColor = Theme.TextDim, AutoSize = false, Bounds = new Rectangle(28, 60, 510, 48)
            };
            var datanote = new Label
            {
                BackColor = Color.Transparent,
                Text = "Dữ liệu game đã tải (khoảng 6 GB) cũng bị xoá — lần cài sau phải tải lại.",
                AutoSize = false, Bounds = new Rectangle(28, 114, 510, 40), ForeColor = Theme.Text
            };
            _error = new Label { BackColor = Color.Transparent, ForeColor = Theme.Error, AutoSize = false, Bounds = new Rectangle(28, 158, 510, 22) };

            var del = new FlatButton { Text = "GỠ CÀI ĐẶT", Primary = true, Font = Theme.Ui(10.5f, FontStyle.Bold), Bounds = new Rectangle(376, 188, 160, 42) };
            del.Click += (s, e) => DoUninstall();
            var bCancel = new FlatButton { Text = "Huỷ", Bounds = new Rectangle(264, 188, 100, 42) };
            bCancel.Click += (s, e) => Close();

            Controls.AddRange(new Control[] { title, sub, datanote, _error, del, bCancel });
            AddCaptionButtons(this, false);
            MakeDraggable(this, title, sub, datanote);
        }

        private void DoUninstall()
        {
            // Clears the message from a previous attempt so a retry does not show a stale error.
            _error.Text = "";
            // Refuse while any game is running (else folder delete half-fails).
            var gamesRoot = Path.Combine(_root, Branding.GamesDir);
            // With no Games folder the running-game check is skipped entirely and the uninstall
            // proceeds.
            if (Directory.Exists(gamesRoot))
                foreach (var dir in Directory.GetDirectories(gamesRoot))
                {
                    var st = InstallState.Load(dir);
                    // Folders whose saved state has no Exe are skipped; the first running game
                    // returns before any file is touched.
                    if (!string.IsNullOrEmpty(st.Exe) && GameProcess.CountRunning(dir, st.Exe) > 0)
                    {
                        _error.Text = "Hãy đóng tất cả cửa sổ game trước khi gỡ.";
                        return;
                    }
                }
            // Loaded outside the try so the same catalog is in scope for the failure report in the
            // catch.
            var cat = MainForm.LoadCachedCatalog(_root);
            try
            {
                Log.Write(_root, "[UNINSTALL] data=always");
                Installer.Uninstall(_root, cat);
                Uninstalled = true;
                MessageBox.Show(this, "Đã gỡ " + LauncherEnv.Brand.AppName + ".", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Close();
            }
            catch (Exception ex)
            {
                Log.Write(_root, "[UNINSTALL_FAIL] " + ex);
                ErrorReporter.Report(_root, cat, "UNINSTALL_FAIL", ex.ToString());
                // The dialog stays open after a failure, so the user can close games or retry from
                // the same window.
                _error.Text = ErrorReporter.WithCode("Gỡ thất bại: " + ex.Message);
            }
        }
    }
}
