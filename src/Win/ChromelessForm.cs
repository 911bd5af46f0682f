using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrileVel.Win {
    internal class ChromelessForm : Form {
        private const int WS_MINIMIZEBOX = 0x00020000;
        private const int WS_SYSMENU = 0x00080000;
        private const int CS_DROPSHADOW = 0x00020000;
        private const int WM_NCLBUTTONDOWN = 0x00A1;
        private const int HTCAPTION = 2;

        [DllImport("user32.dll")] private static extern bool ReleaseCapture();
        [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);
        [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);

        public ChromelessForm() {
            this.FormBorderStyle = FormBorderStyle.None;
            this.MaximizeBox = false;
            this.DoubleBuffered = true;
            this.BackColor = Theme.Bg;
            this.ForeColor = Theme.Text;
            this.Icon = Theme.AppIcon();
            this.AutoScaleMode = AutoScaleMode.None;
        }

        // Mono's Windows Forms has no Control.DeviceDpi: there the screen's DPI stands in for it.
        public new int DeviceDpi {
            get {
                try { return WindowsDeviceDpi(); }
                catch (MissingMethodException) { using (Graphics g = CreateGraphics()) return (int)g.DpiX; }
            }
        }

        private int WindowsDeviceDpi() { return base.DeviceDpi; }

        // All layout below is authored at 96 DPI and scaled once here by
        // factor = DeviceDpi / 96. Runs before Shown, so the window is re-centered on its
        // actual, post-scale size.
        protected override void OnLoad(EventArgs e) {
            float factor = this.DeviceDpi / 96f;
            // The tolerance skips rescaling at 96 DPI and also ignores float noise. For example,
            // 144 DPI gives a factor of 1.5.
            if (Math.Abs(factor - 1f) > 0.01f) {
                this.Scale(new SizeF(factor, factor));
                if (this.StartPosition == FormStartPosition.CenterScreen) {
                    CenterToScreen();
                }
            }
            base.OnLoad(e);
        }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                // Adding back the minimize box and system menu to a borderless window keeps
                // taskbar minimize and restore and the Alt+Space menu working.
                cp.Style |= WS_MINIMIZEBOX | WS_SYSMENU;
                cp.ClassStyle |= CS_DROPSHADOW;
                return cp;
            }
        }

        // Windows 11 rounded corners + native drop shadow for the chromeless window.
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            try {
                // DWMWA_WINDOW_CORNER_PREFERENCE (33) is not known on older Windows. The returned
                // HRESULT is ignored there, and only a missing dwmapi throws.
                int pref = 2; // DWMWCP_ROUND
                DwmSetWindowAttribute(this.Handle, 33, ref pref, sizeof(int)); // DWMWA_WINDOW_CORNER_PREFERENCE
            } catch (Exception) {
                // DWM / rounded corners are a Win11 nicety; fail silently on older builds.
            }
        }

        public void MakeDraggable(params Control[] controls) {
            foreach (Control c in controls) {
                c.MouseDown += (s, e) => {
                    if (e.Button == MouseButtons.Left) {
                        try {
                            // The mouse capture must be released first. Otherwise the control keeps
                            // the capture and the fake caption click does not start a window move.
                            ReleaseCapture();
                            // This reports a left click on the caption, so Windows runs its own move
                            // loop with snapping and multi-monitor handling.
                            SendMessage(this.Handle, WM_NCLBUTTONDOWN, (IntPtr)HTCAPTION, IntPtr.Zero);
                        } catch (TypeLoadException) {
                            // A host without user32 (Mono) has no move loop: the window stays put.
                        }
                    }
                };
            }
        }

        public void AddCaptionButtons(Control host, bool minimize) {
            FlatButton close = new FlatButton {
                Caption = CaptionGlyph.Close,
                Bounds = new Rectangle(host.Width - 46, 0, 46, 34),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                TabStop = false
            };
            close.Click += (s, e) => Close();
            host.Controls.Add(close);
            close.BringToFront();
            if (minimize) {
                FlatButton min = new FlatButton {
                    Caption = CaptionGlyph.Minimize,
                    Bounds = new Rectangle(host.Width - 92, 0, 46, 34),
                    Anchor = AnchorStyles.Top | AnchorStyles.Right,
                    TabStop = false
                };
                min.Click += (s, e) => WindowState = FormWindowState.Minimized;
                host.Controls.Add(min);
                min.BringToFront();
            }
        }

        // Window background: an image cropped to fill like a CSS `background-size: cover`,
        // washed with a horizontal gradient of the background color so text stays legible.
        protected void SetBackdrop(Image img) {
            // The form takes ownership of img and disposes it in Dispose. The previous backdrop is
            // disposed here.
            if (_backdrop != null && _backdrop != img) _backdrop.Dispose();
            _backdrop = img;
            if (_backdropCache != null) {
                _backdropCache.Dispose();
                _backdropCache = null;
            }
            this.Invalidate(true);
        }

        protected override void OnResize(EventArgs e) {
            // The cache is sized to the old client area, so it has to be dropped on every resize
            // for the next paint to recompose it.
            if (_backdropCache != null) {
                _backdropCache.Dispose();
                _backdropCache = null;
            }
            base.OnResize(e);
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            if (_backdrop == null) {
                base.OnPaintBackground(e);
                return;
            }
            // The cover-crop + gradient pipeline is fully determined by the backdrop
            // image, the client size, and the window's background color. Compose once,
            // blit the cached bitmap.
            if (_backdropCache == null && ClientSize.Width > 0 && ClientSize.Height > 0) {
                _backdropCache = new Bitmap(ClientSize.Width, ClientSize.Height);
                using (Graphics g = Graphics.FromImage(_backdropCache)) {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    Rectangle dst = new Rectangle(Point.Empty, ClientSize);
                    HeroPanel.DrawCover(g, _backdrop, dst, 0.62f);
                    using (System.Drawing.Drawing2D.LinearGradientBrush wash = new System.Drawing.Drawing2D.LinearGradientBrush(
                        dst,
                        Color.FromArgb(235, Theme.Bg),
                        Color.FromArgb(185, Theme.Bg),
                        System.Drawing.Drawing2D.LinearGradientMode.Horizontal)) {
                        g.FillRectangle(wash, dst);
                    }
                    Theme.DrawWindowBorder(g, dst);
                }
            }
            if (_backdropCache != null) {
                e.Graphics.DrawImageUnscaled(_backdropCache, 0, 0);
            }
        }

        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (_backdropCache != null) _backdropCache.Dispose();
                if (_backdrop != null) _backdrop.Dispose();
            }
            base.Dispose(disposing);
        }

        // Cached, recomposed in OnPaintBackground whenever the backdrop or the window size
        // changes. Owned by this class so Dispose can free the image.
        private Image _backdrop;
        private Bitmap _backdropCache;
    }
}
