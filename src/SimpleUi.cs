/*
 * Supplies DPI-scaled sizes, cached fonts, colours, rounded-rectangle paths, text measuring and
 * small stroke icons, and a custom-drawn left navigation rail built on them. SimpleUi's static
 * fields are set once at type initialisation, so every later size from P uses the scale factor
 * read at that moment. SimpleNav keeps a fixed list of items and lays them out inside OnPaint,
 * storing each row's rectangle on the item. Mouse handling then hit-tests against those stored
 * rectangles. It also tracks hover, and on a left click it raises Picked with the item's key,
 * leaving Selected for the host to set.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WinFwView
{
    /// <summary>Design tokens + small drawing helpers for the shell.
    /// Sizes are DPI-scaled by the scale factor read at startup.
    /// Design sizes are in 96 dpi pixels.</summary>
    internal static class SimpleUi
    {
        /// <summary>Current DPI scale factor relative to 96 dpi.</summary>
        private static float Dpi()
        {
            try
            {
                // Graphics.FromHwnd(IntPtr.Zero) gives a screen surface; if creating or reading it
                // throws, the catch falls back to a scale of 1.
                using (var graphics = Graphics.FromHwnd(IntPtr.Zero))
                {
                    // Clamped so the scale never drops below 1: 120 dpi gives 1.25 and P(210) then
                    // rounds 262.5 to 262, while 72 dpi still gives 1.
                    return Math.Max(1f, graphics.DpiX / 96f);
                }
            }
            catch { return 1f; }
        }
        /// <summary>Scale a single design pixel to the current DPI.</summary>
        public static int P(float px) { return (int)Math.Round(px * S); }

        /// <summary>Font family matches the system message-box font everywhere.</summary>
        private static string FamilyName()
        {
            // Any exception while reading the system message-box font drops through to the fixed
            // family name below.
            try { return System.Drawing.SystemFonts.MessageBoxFont.FontFamily.Name; }
            catch { }
            return "Segoe UI";
        }

        /// <summary>
        /// One shared Font per size and style pair; callers get the same instance back on every
        /// call, so they must not dispose it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Font> _fonts =
            new System.Collections.Generic.Dictionary<string, Font>();
        public static Font F(float pt, FontStyle st)
        {
            // Invariant culture keeps the decimal point fixed regardless of locale, so 8.25pt
            // Regular always keys as "8.25|0".
            string key = pt.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + (int)st;
            Font f;
            if (!_fonts.TryGetValue(key, out f))
            {
                // If the chosen family cannot build the font, the generic sans-serif family is
                // used with the same size and style.
                try { f = new Font(Family, pt, st); }
                catch { f = new Font(FontFamily.GenericSansSerif, pt, st); }
                _fonts[key] = f; // never disposed — lives as long as the process
            }
            return f;
        }

        /// <summary>
        /// Read once; a DPI change after startup does not alter S or any size already computed from
        /// it.
        /// </summary>
        public static readonly float S = Dpi();

        /// <summary>
        /// Looked up once; F relies on it for every newly created font.
        /// </summary>
        private static readonly string Family = FamilyName();

        /// <summary>
        /// Colours are built from packed 0xRRGGBB integers through Hex.
        /// </summary>
        public static readonly Color Green = Hex(0x1D9A62);
        public static readonly Color Amber = Hex(0xE09A1A);
        public static readonly Color Red    = Hex(0xC41616);
        public static readonly Color Blue   = Hex(0x1F5FB8);

        /// <summary>
        /// Page background plus the fill and ink colours of the PRO badge drawn by SimpleNav.
        /// </summary>
        public static readonly Color PageBg = Hex(0xF3F6FA);
        public static readonly Color Gold   = Hex(0xE7C46C);
        public static readonly Color GoldInk = Hex(0x3A2A06);

        public static Color Hex(int rgb)
        {
            // Alpha is forced to opaque and each byte is shifted out: 0x112233 gives R 17, G 34, B
            // 51.
            return Color.FromArgb(255, (rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
        }
        /// <summary>Mix toward white: keep=0.15 leaves 15% of the original tint.</summary>
        public static Color Fade(Color c, float keep)
        {
            // Alpha is kept as is; for R 29 with keep 0.15, 255 − 226 × 0.15 = 221.1 truncates to
            // 221. keep 1 returns the colour unchanged and keep 0 gives white.
            return Color.FromArgb(
                c.A,
                (int)(255f - (255 - c.R) * keep),
                (int)(255f - (255 - c.G) * keep),
                (int)(255f - (255 - c.B) * keep));
        }

        public static GraphicsPath Round(RectangleF r, float rad)
        {
            GraphicsPath p = new GraphicsPath();
            // The corner diameter is capped by the shorter side: a 100×20 rectangle with rad 9
            // gets d 18, while rad 15 gets d 20 and turns into a pill.
            float d = Math.Min(rad * 2f, Math.Min(r.Width, r.Height));
            // Corners of one pixel or less are pointless, so a plain rectangle path is returned
            // instead.
            if (d <= 1f) { p.AddRectangle(r); return p; }
            // The four arcs run clockwise from the top-left corner, and CloseFigure joins them
            // with straight edges.
            p.AddArc(r.X, r.Y, d, d, 180f, 90f);
            p.AddArc(r.Right - d, r.Y, d, d, 270f, 90f);
            p.AddArc(r.Right - d, r.Bottom - d, d, d, 0f, 90f);
            p.AddArc(r.X, r.Bottom - d, d, d, 90f, 90f);
            p.CloseFigure();
            return p;
        }
        /// <summary>
        /// Sets anti-aliased shapes and text plus high-quality image and pixel offset on the given
        /// Graphics before custom drawing.
        /// </summary>
        public static void Hq(Graphics g)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        }

        /// <summary>
        /// A 1×1 bitmap gives a measuring surface that needs no window or paint event.
        /// </summary>
        private static readonly Bitmap _mb = new Bitmap(1, 1);
        private static readonly Graphics _mg = MeasureGraphics();
        private static Graphics MeasureGraphics()
        {
            Graphics g = Graphics.FromImage(_mb);
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            return g;
        }
        /// <summary>
        /// Null text measures as empty, and the wrap width is floored at 1 and truncated to an int
        /// before measuring.
        /// </summary>
        public static SizeF Measure(string text, Font f, float width)
        {
            // Graphics.MeasureString is not thread-safe (GDI+);
            // guard the shared measuring surface.
            lock (_mb) { return _mg.MeasureString(text ?? "", f, (int)Math.Max(1f, width)); }
        }
        /// <summary>
        /// Single line, no wrapping, overflow trimmed with an ellipsis and vertically centred; the
        /// caller owns the returned StringFormat and disposes it, as SimpleNav does with using.
        /// </summary>
        public static StringFormat Line(StringAlignment h)
        {
            StringFormat sf = new StringFormat(StringFormatFlags.NoWrap);
            sf.Trimming = StringTrimming.EllipsisCharacter;
            sf.Alignment = h;
            sf.LineAlignment = StringAlignment.Center;
            return sf;
        }

        // Stroke icons on a 16x16 design grid; all coordinates are scaled by S.
        public static void Icon(Graphics g, string key, RectangleF r, Color c)
        {
            // Offsets in each case are design pixels multiplied by s, so they assume r is about 16
            // design pixels square, as SimpleNav passes.
            float s = S; // current DPI scale
            float x = r.X; float y = r.Y; float w = r.Width; float h = r.Height;
            float cx = x + w / 2f; float cy = y + h / 2f;
            // Stroke width scales with DPI but never goes below 1.2 pixels.
            using (Pen p = new Pen(c, Math.Max(1.2f, 1.6f * s)))
            using (SolidBrush fill = new SolidBrush(c))
            {
                p.StartCap = LineCap.Round; p.EndCap = LineCap.Round; p.LineJoin = LineJoin.Round;
                // An unrecognised key draws nothing; the pen and brush are still disposed.
                switch (key)
                {
                    case "overview":
                        g.DrawEllipse(p, x + 1f*s, y + 1f*s, w - 2f*s, h - 2f*s);
                        g.FillEllipse(fill, cx - 3f*s, cy - 3f*s, 6f*s, 6f*s);
                        break;
                    case "attacks":
                        // Six-point outline from top centre down the right side to bottom centre
                        // and back up the left.
                        g.DrawPolygon(p, new[] { new PointF(cx, y + 1f*s), new PointF(x + w - 2f*s, y + 4f*s), new PointF(x + w - 2f*s, cy + 1f*s),
                                                 new PointF(cx, y + h - 1f*s), new PointF(x + 2f*s, cy + 1f*s), new PointF(x + 2f*s, y + 4f*s) });
                        break;
                    case "logins":
                        // A ring on the left, a horizontal shaft to the right edge and two short
                        // downward teeth.
                        g.DrawEllipse(p, x + 1f*s, cy - 4f*s, 8f*s, 8f*s);
                        g.DrawLine(p, x + 9f*s, cy, x + w - 1f*s, cy);
                        g.DrawLine(p, x + w - 3f*s, cy, x + w - 3f*s, cy + 3f*s);
                        g.DrawLine(p, x + w - 6f*s, cy, x + w - 6f*s, cy + 3f*s);
                        break;
                    case "programs":
                        // Vertical stem with an arrowhead at the top, above a baseline.
                        g.DrawLine(p, cx, y + h - 4f*s, cx, y + 2f*s);
                        g.DrawLines(p, new[] { new PointF(cx - 5f*s, y + 7f*s), new PointF(cx, y + 2f*s), new PointF(cx + 5f*s, y + 7f*s) });
                        g.DrawLine(p, x + 2f*s, y + h - 1f*s, x + w - 2f*s, y + h - 1f*s);
                        break;
                    case "check":
                        g.DrawLines(p, new[] { new PointF(x + 2f*s, cy), new PointF(cx - 1.5f*s, y + h - 3f*s), new PointF(x + w - 1.5f*s, y + 3f*s) });
                        break;
                    case "incidents":
                        // Folder glyph: tab at top, body below.
                        g.DrawRectangle(p, x + 2.5f*s, y + 2.5f*s, w - 5f*s, h - 3.5f*s);
                        g.FillRectangle(fill, cx - 3f*s, y + 0.5f*s, 6f*s, 3.5f*s);
                        g.DrawLine(p, x + 5.5f*s, cy, x + w - 5.5f*s, cy);
                        g.DrawLine(p, x + 5.5f*s, cy + 3.5f*s, x + w - 7.5f*s, cy + 3.5f*s);
                        break;
                    case "reports":
                        // Bar chart: three rising bars, bottom-aligned.
                        g.FillRectangle(fill, x + 2f*s, y + 9f*s, 3f*s, h - 10f*s);
                        g.FillRectangle(fill, cx - 1.5f*s, y + 5f*s, 3f*s, h - 6f*s);
                        g.FillRectangle(fill, x + w - 5f*s, y + 2f*s, 3f*s, h - 3f*s);
                        break;
                    case "log":
                        // Three bullet rows at 3.5, 8 and 12.5 design pixels from the top, each a
                        // filled dot followed by a line.
                        for (int i = 0; i < 3; i++)
                        {
                            float ly = y + (3.5f + i * 4.5f) * s;
                            g.FillEllipse(fill, x + 1.5f*s, ly - 1.2f*s, 2.4f*s, 2.4f*s);
                            g.DrawLine(p, x + 6f*s, ly, x + w - 1.5f*s, ly);
                        }
                        break;
                    // Three full-width horizontal strokes: top, middle and bottom.
                    case "full":
                        g.DrawLine(p, x + 2f*s, y + 4f*s, x + w - 2f*s, y + 4f*s);
                        g.DrawLine(p, x + 2f*s, cy, x + w - 2f*s, cy);
                        g.DrawLine(p, x + 2f*s, y + h - 4f*s, x + w - 2f*s, y + h - 4f*s);
                        break;
                }
            }
        }
    }

    /// <summary>Left navigation rail (dark rail, light labels, PRO badge).</summary>
    internal sealed class SimpleNav : Control
    {
        /// <summary>
        /// Raised with the item key on a left click over an item, including "full"; the control
        /// does not change Selected by itself.
        /// </summary>
        public event Action<string> Picked;
        private readonly System.Collections.Generic.List<Item> _items = new System.Collections.Generic.List<Item>();
        /// <summary>
        /// Kept out of _items so it can be laid out separately, pinned near the bottom.
        /// </summary>
        private readonly Item _full = new Item { Key = "full", Text = "Full view" };
        /// <summary>
        /// _hover is null whenever the pointer is not over any item.
        /// </summary>
        private string _sel = "overview", _foot = "", _hover;
        private bool _locked;

        public SimpleNav()
        {
            // All drawing happens in OnPaint with double buffering, and every resize triggers a
            // repaint.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint
                   | ControlStyles.OptimizedDoubleBuffer, true);
            Dock = DockStyle.Left;
            Width = SimpleUi.P(210);
            Add("overview", "Overview", false);
            Add("attacks", "Attacks & bans", false);
            Add("logins", "Logins", false);
            Add("programs", "Programs", false);
            Add("check", "Security check", false);
            Add("log", "Log", false);
            Add("incidents", "Incidents", true);
            Add("reports", "Reports", true);
        }
        /// <summary>
        /// Pro items get a PRO badge and dimmed colours only while ProLocked is true.
        /// </summary>
        private void Add(string key, string text, bool pro) { _items.Add(new Item { Key = key, Text = text, Pro = pro }); }
        /// <summary>
        /// Each setter repaints only when the value actually changes.
        /// </summary>
        public string Selected { get { return _sel; } set { if (_sel != value) { _sel = value; Invalidate(); } } }
        public bool ProLocked { get { return _locked; } set { if (_locked != value) { _locked = value; Invalidate(); } } }
        /// <summary>
        /// Null is stored as an empty string, so _foot.Length is safe in OnPaint.
        /// </summary>
        public string Footer { get { return _foot; } set { if (_foot != (value ?? "")) { _foot = value ?? ""; Invalidate(); } } }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            SimpleUi.Hq(g);
            Rectangle area = ClientRectangle;
            // A zero-sized client area paints nothing and leaves item rectangles as they were.
            if (area.Width <= 0 || area.Height <= 0) return;
            using (LinearGradientBrush back = new LinearGradientBrush(area, SimpleUi.Hex(0x13294B), SimpleUi.Hex(0x1B3D6E), LinearGradientMode.Vertical))
                g.FillRectangle(back, area);
            float pad = SimpleUi.P(10), rowH = SimpleUi.P(36), top = SimpleUi.P(16);
            float iw = area.Width - 2 * pad;
            foreach (Item it in _items)
            {
                // Hit-testing reads these rectangles, so before the first paint every rectangle is
                // empty and no click or hover hits an item.
                it.R = new RectangleF(pad, top, iw, rowH);
                DrawItem(g, it);
                top += rowH + SimpleUi.P(3);
            }
            // full view pinned to the bottom, separated
            Font small = SimpleUi.F(8.25f, FontStyle.Regular);
            float ftw = area.Width - 2 * SimpleUi.P(10 + 12);
            // Size the footer block to its content and keep a floor so "Full view"
            // still clears the item list; if the window is too small to fit both,
            // overlap is accepted over clipped text.
            float footH = _foot.Length > 0 ? SimpleUi.Measure(_foot, small, ftw).Height : 0;
            // At 96 dpi with eight items, top ends at 16 + 8 × 39 = 328. A 600-pixel rail with no
            // footer gives max(353, 600 − 12 − 0 − 8 − 36) = 544.
            float fullTop = Math.Max(top + SimpleUi.P(25), area.Height - SimpleUi.P(12) - footH - SimpleUi.P(8) - rowH);
            using (Pen sep = new Pen(Color.FromArgb(38, 255, 255, 255)))
                g.DrawLine(sep, pad + SimpleUi.P(6), fullTop - SimpleUi.P(12), area.Width - pad - SimpleUi.P(6), fullTop - SimpleUi.P(12));
            _full.R = new RectangleF(pad, fullTop, iw, rowH);
            DrawItem(g, _full);
            if (_foot.Length > 0)
            {
                using (SolidBrush fb = new SolidBrush(SimpleUi.Hex(0x9FB3CF)))
                    g.DrawString(_foot, small, fb, new RectangleF(SimpleUi.P(22), fullTop + rowH + SimpleUi.P(8), ftw, footH + 2f));
            }
        }
        private void DrawItem(Graphics g, Item it)
        {
            // An item can be both selected and hovered; selection wins with the stronger 36-alpha
            // highlight.
            bool sel = it.Key == _sel, hover = it.Key == _hover, locked = it.Pro && _locked;
            if (sel || hover)
                using (GraphicsPath gp = SimpleUi.Round(it.R, SimpleUi.P(9)))
                using (SolidBrush hb = new SolidBrush(Color.FromArgb(sel ? 36 : 18, 255, 255, 255)))
                    g.FillPath(hb, gp);
            // The selected item is pure white; locked Pro items drop to alpha 150 for both icon
            // and label.
            Color ic = sel ? Color.White : Color.FromArgb(locked ? 150 : 255, 223, 232, 245);
            float isz = SimpleUi.P(16);
            float ix = it.R.X + SimpleUi.P(12);
            SimpleUi.Icon(g, it.Key, new RectangleF(ix, it.R.Y + (it.R.Height - isz) / 2f, isz, isz), ic);
            float tx = ix + isz + SimpleUi.P(10);
            float tw2 = it.R.Right - SimpleUi.P(8);
            if (locked)
            {
                Font bf = SimpleUi.F(7f, FontStyle.Bold);
                SizeF sz = SimpleUi.Measure("PRO", bf, 200);
                // The badge is the measured "PRO" size plus 8 pixels of width and 2 of height. Its
                // radius of half the height makes it a pill set 10 pixels in from the row's right
                // edge.
                float bw = sz.Width + SimpleUi.P(8), bh = sz.Height + SimpleUi.P(2);
                RectangleF br = new RectangleF(it.R.Right - SimpleUi.P(10) - bw, it.R.Y + (it.R.Height - bh) / 2f, bw, bh);
                using (GraphicsPath gp = SimpleUi.Round(br, bh / 2f)) using (SolidBrush gb = new SolidBrush(SimpleUi.Gold)) g.FillPath(gb, gp);
                using (SolidBrush gb = new SolidBrush(SimpleUi.GoldInk)) using (StringFormat sf = SimpleUi.Line(StringAlignment.Center)) g.DrawString("PRO", bf, gb, br, sf);
                // The label's right limit moves to 4 pixels left of the badge so the two never
                // overlap.
                tw2 = br.X - SimpleUi.P(4);
            }
            // Label width is held to at least 1 so a very narrow rail still yields a valid
            // rectangle.
            using (SolidBrush tb = new SolidBrush(ic)) using (StringFormat sf = SimpleUi.Line(StringAlignment.Near))
                g.DrawString(it.Text, SimpleUi.F(10f, sel ? FontStyle.Bold : FontStyle.Regular), tb, new RectangleF(tx, it.R.Y, Math.Max(1, tw2 - tx), it.R.Height), sf);
        }
        /// <summary>
        /// List items are checked before "Full view", and null means the point is over no item.
        /// </summary>
        private string HitKey(Point pt)
        {
            foreach (Item it in _items) if (it.R.Contains(pt)) return it.Key;
            return _full.R.Contains(pt) ? _full.Key : null;
        }
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            string k = HitKey(e.Location);
            // The hand cursor shows over any item, locked Pro items included.
            Cursor = k != null ? Cursors.Hand : Cursors.Default;
            if (k != _hover) { _hover = k; Invalidate(); }
        }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); if (_hover != null) { _hover = null; Invalidate(); } }
        /// <summary>
        /// Picked fires for locked Pro items as well; the lock only changes how they are drawn.
        /// </summary>
        protected override void OnMouseClick(MouseEventArgs e)
        {
            base.OnMouseClick(e);
            if (e.Button != MouseButtons.Left) return;
            string k = HitKey(e.Location);
            if (k != null && Picked != null) Picked(k);
        }
        /// <summary>
        /// R is written on every paint and read by HitKey.
        /// </summary>
        private sealed class Item { public string Key, Text; public bool Pro; public RectangleF R; }
    }
}
