using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrileVel.Win {
    /// <summary>
    /// Owner-drawn button: Primary (gold), Link (text only), NavItem (sidebar entry, Selected
    /// marks the current game) or a Caption glyph of the title bar.
    /// </summary>
    internal sealed class FlatButton : Control {
        private bool _hover, _down;

        public bool Primary { get; set; }
        public bool Link { get; set; }
        public bool NavItem { get; set; }
        public bool Selected { get; set; }
        public CaptionGlyph Caption { get; set; }

        public FlatButton() {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint
                     | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
            BackColor = Color.Transparent;
            ForeColor = Theme.Text;
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
        protected override void OnMouseLeave(EventArgs e) { _hover = false; _down = false; Invalidate(); base.OnMouseLeave(e); }
        protected override void OnMouseDown(MouseEventArgs e) { _down = true; Invalidate(); base.OnMouseDown(e); }
        protected override void OnMouseUp(MouseEventArgs e) { _down = false; Invalidate(); base.OnMouseUp(e); }
        protected override void OnEnabledChanged(EventArgs e) { Invalidate(); base.OnEnabledChanged(e); }
        protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            Rectangle r = ClientRectangle;
            Color fill = Color.Empty, text = Enabled ? Theme.Text : Theme.TextDim;
            if (Caption != CaptionGlyph.None) {
                if (_hover) fill = Caption == CaptionGlyph.Close ? Theme.Error : Theme.Hover;
            } else if (Primary) {
                fill = !Enabled ? Theme.Line : _hover ? Theme.GoldHover : Theme.Gold;
                text = Enabled ? Theme.Bg : Theme.TextDim;
            } else if (NavItem) {
                if (Selected || _hover) fill = Theme.Hover;
            } else if (Link) {
                text = !Enabled ? Theme.Line : _hover ? Theme.GoldHover : Theme.TextDim;
            } else {
                fill = _hover && Enabled ? Theme.Hover : Theme.Panel;
            }
            if (_down && fill != Color.Empty) fill = ControlPaint.Dark(fill, 0.05f);
            if (fill != Color.Empty) using (SolidBrush b = new SolidBrush(fill)) g.FillRectangle(b, r);
            if (NavItem && Selected) using (SolidBrush b = new SolidBrush(Theme.Gold)) g.FillRectangle(b, 0, 0, 3, r.Height);

            if (Caption != CaptionGlyph.None) {
                int cx = r.Width / 2, cy = r.Height / 2;
                using (Pen pen = new Pen(Theme.Text, 1.2f)) {
                    if (Caption == CaptionGlyph.Close) {
                        g.DrawLine(pen, cx - 5, cy - 5, cx + 5, cy + 5);
                        g.DrawLine(pen, cx - 5, cy + 5, cx + 5, cy - 5);
                    } else {
                        g.DrawLine(pen, cx - 5, cy, cx + 5, cy);
                    }
                }
                return;
            }
            TextFormatFlags flags = TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis
                | (NavItem || Link ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter);
            Rectangle tr = NavItem || Link ? new Rectangle(r.X + 12, r.Y, r.Width - 16, r.Height) : r;
            TextRenderer.DrawText(g, Text, Font, tr, text, flags);
        }
    }
}
