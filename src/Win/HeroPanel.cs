using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BrileVel.Win {
    /// <summary>
    /// The selected game's screen: its background (cover-cropped), logo, name, status line and
    /// download progress, drawn right of ContentLeft.
    /// </summary>
    internal sealed class HeroPanel : Panel {
        private Image _background, _logo;
        private string _gameName = "", _status = "", _progressText = "";
        private Color _statusColor = Theme.Text;
        private bool _showProgress;
        private double _progress;

        public HeroPanel() {
            DoubleBuffered = true;
            ResizeRedraw = true;
            BackColor = Theme.Bg;
        }

        public int ContentLeft { get; set; }
        public Image Background { get { return _background; } set { Swap(ref _background, value); } }
        public Image Logo { get { return _logo; } set { Swap(ref _logo, value); } }
        public string GameName { get { return _gameName; } set { _gameName = value ?? ""; Invalidate(); } }
        public string Status { get { return _status; } set { _status = value ?? ""; Invalidate(); } }
        public Color StatusColor { get { return _statusColor; } set { _statusColor = value; Invalidate(); } }
        public bool ShowProgress { get { return _showProgress; } set { _showProgress = value; Invalidate(); } }
        /// <summary>0..1.</summary>
        public double Progress { get { return _progress; } set { _progress = Math.Max(0, Math.Min(1, value)); Invalidate(); } }
        public string ProgressText { get { return _progressText; } set { _progressText = value ?? ""; Invalidate(); } }

        private void Swap(ref Image field, Image value) {
            if (ReferenceEquals(field, value)) return;
            Image old = field;
            field = value;
            Invalidate();
            if (old != null) old.Dispose();
        }

        /// <summary>
        /// Draws img over dst like CSS background-size: cover: scaled to fill, cropped centred
        /// horizontally and at focusY (0 top .. 1 bottom) vertically.
        /// </summary>
        public static void DrawCover(Graphics g, Image img, Rectangle dst, float focusY) {
            if (img == null || dst.Width <= 0 || dst.Height <= 0) return;
            float scale = Math.Max((float)dst.Width / img.Width, (float)dst.Height / img.Height);
            float w = dst.Width / scale, h = dst.Height / scale;
            float x = (img.Width - w) / 2f;
            float y = (img.Height - h) * Math.Max(0f, Math.Min(1f, focusY));
            g.DrawImage(img, dst, new RectangleF(x, y, w, h), GraphicsUnit.Pixel);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle all = ClientRectangle;
            if (_background != null) DrawCover(g, _background, all, 0.35f);
            using (LinearGradientBrush wash = new LinearGradientBrush(all, Color.FromArgb(40, Theme.Bg), Color.FromArgb(230, Theme.Bg), LinearGradientMode.Vertical))
                g.FillRectangle(wash, all);

            int left = ContentLeft + 48, width = Width - left - 48;
            int y = 90;
            if (_logo != null) {
                Rectangle box = new Rectangle(left, y, Math.Min(420, width), 170);
                float s = Math.Min((float)box.Width / _logo.Width, (float)box.Height / _logo.Height);
                g.DrawImage(_logo, new RectangleF(box.X, box.Y, _logo.Width * s, _logo.Height * s));
                y = box.Bottom + 16;
            }
            using (Font f = Theme.Ui(24f, FontStyle.Bold))
                TextRenderer.DrawText(g, _gameName, f, new Rectangle(left, y, width, 48), Theme.Text, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);

            int bottom = Height - 40, textWidth = Width - left - 340;
            if (_showProgress) {
                Rectangle bar = new Rectangle(left, bottom - 64, textWidth, 8);
                using (SolidBrush b = new SolidBrush(Theme.Line)) g.FillRectangle(b, bar);
                using (SolidBrush b = new SolidBrush(Theme.Gold)) g.FillRectangle(b, bar.X, bar.Y, (int)(bar.Width * _progress), bar.Height);
                using (Font f = Theme.Ui(9f))
                    TextRenderer.DrawText(g, _progressText, f, new Rectangle(left, bar.Bottom + 6, textWidth, 20), Theme.TextDim, TextFormatFlags.Left | TextFormatFlags.EndEllipsis);
            }
            // The status sits on the progress bar's row and grows upwards into the room under the
            // name, so a long failure message keeps its end with the support code.
            using (Font f = Theme.Ui(10.5f))
                TextRenderer.DrawText(g, _status, f, Rectangle.FromLTRB(left, y + 48 + 12, left + textWidth, bottom - 66), _statusColor,
                    TextFormatFlags.Left | TextFormatFlags.Bottom | TextFormatFlags.WordBreak);
            base.OnPaint(e);
        }
    }
}
