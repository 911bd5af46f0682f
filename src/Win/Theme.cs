using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace BrileVel.Win {
    /// <summary>The launcher's colours, fonts, embedded art and small drawing helpers.</summary>
    internal static class Theme {
        public static readonly Color Bg = Color.FromArgb(14, 20, 24);
        public static readonly Color Panel = Color.FromArgb(26, 34, 40);
        public static readonly Color Sidebar = Color.FromArgb(18, 26, 30);
        public static readonly Color Line = Color.FromArgb(44, 58, 64);
        public static readonly Color Text = Color.FromArgb(232, 236, 236);
        public static readonly Color TextDim = Color.FromArgb(150, 164, 168);
        public static readonly Color Error = Color.FromArgb(240, 96, 88);
        public static readonly Color Gold = Color.FromArgb(214, 168, 72);
        public static readonly Color GoldHover = Color.FromArgb(236, 192, 98);
        public static readonly Color Hover = Color.FromArgb(40, 52, 58);

        public static Font Ui(float size, FontStyle style = FontStyle.Regular) {
            return new Font("Segoe UI", size, style, GraphicsUnit.Point);
        }

        private static Stream Resource(string name) {
            return typeof(Theme).Assembly.GetManifestResourceStream("BrileVel.Win." + name);
        }

        public static Icon AppIcon() {
            using (Stream s = Resource("app.ico")) return s == null ? null : new Icon(s);
        }

        /// <summary>The window backdrop shipped in the exe; null when it is missing.</summary>
        public static Image EmbeddedBackground() { return EmbeddedImage("background.png"); }

        /// <summary>The sidebar's brand mark; null makes MainForm fall back to the icon.</summary>
        public static Image EmbeddedBrand() { return EmbeddedImage("brand.png"); }

        private static Image EmbeddedImage(string name) {
            using (Stream s = Resource(name)) {
                if (s == null) return null;
                MemoryStream mem = new MemoryStream();
                s.CopyTo(mem);
                return Image.FromStream(mem);
            }
        }

        public static void DrawWindowBorder(Graphics g, Rectangle r) {
            using (Pen pen = new Pen(Line)) g.DrawRectangle(pen, r.X, r.Y, r.Width - 1, r.Height - 1);
        }

        /// <summary>1536 → "1,5 KB": one decimal from KB up, in the current culture.</summary>
        public static string FormatBytes(long bytes) {
            string[] units = { "KB", "MB", "GB", "TB" };
            if (bytes < 1024) return bytes + " B";
            double v = bytes;
            int u = -1;
            while (v >= 1024 && u < units.Length - 1) { v /= 1024; u++; }
            return v.ToString("0.#") + " " + units[u];
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct FLASHWINFO {
            public uint cbSize;
            public IntPtr hwnd;
            public uint dwFlags;
            public uint uCount;
            public uint dwTimeout;
        }

        [DllImport("user32.dll")] private static extern bool FlashWindowEx(ref FLASHWINFO info);

        /// <summary>Flashes the taskbar button until the window comes to the front; a Windows nicety that fails silently without user32.</summary>
        public static void FlashTaskbar(Form form) {
            try {
                FLASHWINFO f = new FLASHWINFO {
                    cbSize = (uint)Marshal.SizeOf(typeof(FLASHWINFO)),
                    hwnd = form.Handle,
                    dwFlags = 3 | 12,   // FLASHW_ALL | FLASHW_TIMERNOFG
                };
                FlashWindowEx(ref f);
            } catch (Exception) {
            }
        }
    }
}
