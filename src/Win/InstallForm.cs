/*
 * Shows a borderless install window that asks for a folder and whether to add a desktop icon. Each
 * edit of the folder re-runs the validation and disk-space check, which also enables or disables
 * the install button. Installing runs Installer.Install on the UI thread, logs the result under
 * the new root, starts the installed launcher with "--first-run" and closes. On failure the window
 * stays open, shows a message in the error label and re-runs the space check.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using BrileVel.Core;

namespace BrileVel.Win {
    internal sealed class InstallForm : ChromelessForm {
        private readonly TextBox _dir;
        private readonly CheckBox _desktop;
        private readonly Label _space, _error;
        private readonly FlatButton _install;

        public InstallForm() {
            Branding brand = LauncherEnv.Brand;
            Text = "Cài đặt " + brand.AppName;
            StartPosition = FormStartPosition.CenterScreen;
            SetBackdrop(Theme.EmbeddedBackground());
            ClientSize = new Size(600, 326);
            Font = Theme.Ui(10.0f, FontStyle.Regular);

            PictureBox icon = new PictureBox { BackColor = Color.Transparent, Image = Icon.ToBitmap(), SizeMode = PictureBoxSizeMode.Zoom,
                Bounds = new Rectangle(28, 26, 48, 48) };
            Label title = new Label { BackColor = Color.Transparent, Text = "Cài đặt " + brand.AppName, Font = Theme.Ui(16.0f, FontStyle.Bold), AutoSize = true,
                Location = new Point(88, 24) };
            Label sub = new Label { BackColor = Color.Transparent, Text = "FensaNia cài đặt và tự cập nhật game (Thanh Long Huyền Thoại). Không cần quyền quản trị.",
                ForeColor = Theme.TextDim, AutoSize = false, Bounds = new Rectangle(90, 58, 490, 40) };

            Label lbl = new Label { BackColor = Color.Transparent, Text = "Thư mục cài đặt (game + dữ liệu tải về)", AutoSize = true, Location = new Point(28, 112) };
            _dir = new TextBox { Text = brand.DefaultInstallDir(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)),
                Bounds = new Rectangle(28, 138, 438, 30), BackColor = Theme.Panel, ForeColor = Theme.Text,
                BorderStyle = BorderStyle.FixedSingle };
            FlatButton browse = new FlatButton { Text = "Chọn…", Bounds = new Rectangle(476, 134, 96, 32) };
            browse.Click += delegate { Browse(); };
            _space = new Label { BackColor = Color.Transparent, ForeColor = Theme.TextDim, AutoSize = false, Bounds = new Rectangle(28, 176, 544, 22) };

            _desktop = new CheckBox { BackColor = Color.Transparent, Text = "Tạo biểu tượng ngoài Desktop", Checked = true,
                AutoSize = true, Location = new Point(28, 206), ForeColor = Theme.Text };
            _error = new Label { BackColor = Color.Transparent, ForeColor = Theme.Error, AutoSize = false, Bounds = new Rectangle(28, 234, 544, 22) };

            _install = new FlatButton { Text = "CÀI ĐẶT", Primary = true, Font = Theme.Ui(11.0f, FontStyle.Bold),
                Bounds = new Rectangle(412, 264, 160, 44) };
            _install.Click += delegate { DoInstall(); };
            FlatButton cancel = new FlatButton { Text = "Huỷ", Bounds = new Rectangle(300, 264, 100, 44) };
            cancel.Click += delegate { Close(); };
            // Subscribed after every control exists, and followed by a direct call, so the default
            // folder is checked once before the form is shown.
            _dir.TextChanged += delegate { UpdateSpace(); };
            UpdateSpace();

            Controls.AddRange(new Control[] { icon, title, sub, lbl, _dir, browse, _space, _desktop, _error, _install, cancel });
            AddCaptionButtons(this, true);
            MakeDraggable(this, icon, title, sub, lbl, _space);
            // Leaves no default button, so pressing Enter does not start an install.
            AcceptButton = null;
        }

        private void UpdateSpace() {
            // SetSpace writes to both the label and the button, so the check does nothing until
            // both have been created.
            if (_space == null || _install == null) return;
            // Each check below runs only while no earlier check has failed, so the first message
            // found is the one shown.
            string err = Branding.ValidateInstallDir(_dir.Text);
            string root = null;
            if (err == null) {
                // Any exception from normalising the path becomes a single generic invalid-path
                // message instead of escaping the TextChanged handler.
                try { root = Installer.NormalizeInstallDir(_dir.Text); } catch (Exception) { err = "Đường dẫn thư mục cài đặt không hợp lệ."; }
            }
            if (err == null) err = GameDataLocation.ValidateDataRoot(GameDataLocation.DefaultDataRoot(root));
            if (err != null) { SetSpace(err, false); return; }
            // Space needs are computed for the normalised root and for the default data folder
            // beneath it, using Installer.DriveFreeBytes to read free space.
            var needs = DiskRequirement.Compute(root, GameDataLocation.DefaultDataRoot(root), Installer.DriveFreeBytes);
            string problem = DiskRequirement.Problem(needs, Theme.FormatBytes);
            // The summary is always shown. A problem only turns it red and disables the install
            // button.
            SetSpace(DiskRequirement.Summary(needs, Theme.FormatBytes), problem == null);
        }

        private void SetSpace(string text, bool ok) {
            _space.Text = text;
            // The ok flag drives both the colour and the button, so the button's state always
            // follows the last check.
            _space.ForeColor = ok ? Theme.TextDim : Theme.Error;
            _install.Enabled = ok;
        }

        private void Browse() {
            using (FolderBrowserDialog dlg = new FolderBrowserDialog()) {
                dlg.Description = "Chọn nơi cài FensaNia";
                dlg.ShowNewFolderButton = true;
                string cur = _dir.Text.Trim();
                // Only a folder that already exists is preselected. Otherwise the dialog opens at
                // its own default.
                if (Directory.Exists(cur)) dlg.SelectedPath = cur;
                // Writing the chosen folder into the text box fires TextChanged, which re-runs the
                // space check.
                if (dlg.ShowDialog(this) == DialogResult.OK) _dir.Text = Installer.NormalizeInstallDir(dlg.SelectedPath);
            }
        }

        private void DoInstall() {
            _error.Text = "";
            // Only the path rule is rechecked here, so an empty or malformed entry is reported in
            // the error label before anything is touched.
            string problem = Branding.ValidateInstallDir(_dir.Text);
            if (problem != null) { _error.Text = problem; return; }
            // The install runs on the UI thread, so the button is disabled and a wait cursor shown
            // until the finally block.
            _install.Enabled = false;
            UseWaitCursor = true;
            try {
                string root = Installer.Install(_dir.Text, _desktop.Checked);
                Log.Write(root, "[INSTALL] root=" + root + " data=" + Installer.FindDataRoot()
                          + " desktop=" + _desktop.Checked + " v=" + LauncherEnv.Version);
                // Starts the launcher inside the returned root, not the typed path, with that root
                // as the working directory.
                ProcessStartInfo psi = new ProcessStartInfo(Path.Combine(root, Branding.LauncherExe), "--first-run");
                psi.UseShellExecute = false;
                psi.WorkingDirectory = root;
                // The process handle is released at once. The installer does not wait for the
                // launcher to exit.
                using (Process first = Process.Start(psi)) { }
                Close();
            } catch (UnauthorizedAccessException) {
                _error.Text = "Không có quyền ghi vào thư mục này — hãy chọn thư mục khác.";
            } catch (ArgumentException ex) {
                _error.Text = ex.Message;
            } catch (Exception ex) {
                _error.Text = "Cài đặt thất bại: " + ex.Message;
            } finally {
                // The button is re-enabled first, then UpdateSpace may disable it again if the
                // folder still fails its checks. This also runs after Close on success.
                _install.Enabled = true;
                UpdateSpace();
                UseWaitCursor = false;
            }
        }
    }
}
