/*
 * Two owner-drawn WinForms controls for the Simple tab: a pill-shaped button and a header block.
 * Both paint everything themselves with double buffering and repaint through Invalidate when hover
 * or state changes. The header's Lay method both measures and draws, taking a null Graphics to
 * measure only, so HeightFor and OnPaint share one layout. Lay also records the back link's hit
 * rectangle, which the mouse handlers test against.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WinFwView {
    // A rounded pill button for the Simple tab. PreferredW lets the parent
    // shrink-wrap a button into a horizontal FlowLayoutPanel.
    // Bounds rect is inset 0.5px so the 1px stroke lands crisp.
    internal sealed class SimpleButton : Control {
        public bool Primary;   // solid blue fill (the positive/default action)
        public bool Checked;   // stays selected regardless of hover
        public bool Hidden;

        private bool _hover;

        /// <summary>
        /// The initial width comes from PreferredW at construction time. Later text changes only
        /// repaint, so a parent that wants the pill to fit new text must read PreferredW again and
        /// resize it.
        /// </summary>
        public SimpleButton(string text, bool primary) {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = SimpleUi.PageBg;
            Cursor = Cursors.Hand;
            TabStop = false;
            Primary = primary;
            Text = text;
            Size = new Size(PreferredW, SimpleUi.P(32));
        }

        /// <summary>
        /// Primary pills draw in bold. PreferredW uses the same font, so the width tracks the
        /// weight.
        /// </summary>
        Font Fnt { get { return SimpleUi.F(9f, Primary ? FontStyle.Bold : FontStyle.Regular); } }

        public int PreferredW {
            get {
                // Text is measured against a 2000-wide limit so that normal labels do not wrap,
                // then a fixed amount of horizontal padding is added.
                return (int)Math.Ceiling(SimpleUi.Measure(Text, Fnt, 2000).Width) + SimpleUi.P(30);
            }
        }

        protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
        protected override void OnEnabledChanged(EventArgs e) { base.OnEnabledChanged(e); Cursor = Enabled ? Cursors.Hand : Cursors.Default; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics gr = e.Graphics;
            SimpleUi.Hq(gr);
            gr.Clear(BackColor);
            // Width minus 1.5 keeps the right and bottom edges inside the control after the 0.5
            // offset.
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Very small controls get only the cleared background, with no pill or text.
            if (r.Width < 4 || r.Height < 4) return;

            // Hover has no effect on a disabled button.
            bool over = _hover && Enabled;
            Color fill, stroke, ink;
            // Checked takes precedence over Primary and ignores hover, so a checked pill looks the
            // same whether or not the pointer is over it.
            if (Checked) {
                fill = SimpleUi.Hex(0x1B3D6E); stroke = fill; ink = Color.White;
            } else if (Primary) {
                fill = over ? SimpleUi.Hex(0x174F9C) : SimpleUi.Blue;
                stroke = fill; ink = Color.White;
            } else {
                fill = over ? SimpleUi.Hex(0xEEF4FC) : Color.White;
                stroke = SimpleUi.Hex(0xC9D3E0);
                ink = SimpleUi.Blue;
            }
            if (!Enabled) {
                // Disabled: a faded fill for a primary pill, grey text otherwise.
                // A disabled Checked pill keeps its colors.
                if (Primary && !Checked) { fill = SimpleUi.Fade(SimpleUi.Blue, 0.35f); stroke = fill; }
                else if (!Checked) ink = SimpleUi.Hex(0xA8B4C3);
            }

            // A corner radius of half the height turns the rounded rectangle into a full pill with
            // semicircular ends.
            using (GraphicsPath path = SimpleUi.Round(r, r.Height / 2f)) {
                using (SolidBrush b = new SolidBrush(fill)) gr.FillPath(b, path);
                using (Pen pen = new Pen(stroke, 1f)) gr.DrawPath(pen, path);
            }
            using (SolidBrush b = new SolidBrush(ink))
            using (StringFormat sf = SimpleUi.Line(StringAlignment.Center)) {
                // Text is centred in the same inset rectangle as the pill.
                gr.DrawString(Text, Fnt, b, r, sf);
            }
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); _hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = false; Invalidate(); }
    }

    // The shared header: optional back link, a title, an optional chip, and a grey
    // body. The chip sits right of the title when both fit on one line and wraps
    // below it otherwise. HeightFor replays the exact layout of OnPaint - the caller
    // needs the number before the control is handed a width.
    internal sealed class SimpleHead : Control {
        /// <summary>
        /// Raised only by a left click inside the back link's last laid-out rectangle.
        /// </summary>
        public event Action BackClicked;

        public string Back = "";      // back link text - empty hides the link
        public string Title = "";
        public string Chip = "";
        public string Body = "";
        public Color ChipColor = SimpleUi.Blue;

        /// <summary>
        /// Written by every Lay call, including the measure-only one from HeightFor, so it always
        /// reflects the most recent width.
        /// </summary>
        private RectangleF _back;     // last-painted hit rect (client coords)
        private bool _hoverBack;

        public SimpleHead() {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = SimpleUi.PageBg;
        }

        static Font TitleF { get { return SimpleUi.F(17f, FontStyle.Bold); } }
        static Font BodyF { get { return SimpleUi.F(9.75f, FontStyle.Regular); } }
        static Font ChipF { get { return SimpleUi.F(8.5f, FontStyle.Bold); } }
        static Font BackF { get { return SimpleUi.F(9f, FontStyle.Regular); } }

        /// <summary>
        /// Rounds up so the control is never shorter than the laid-out content.
        /// </summary>
        public int HeightFor(int w) {
            return (int)Math.Ceiling(Lay(w, null));
        }

        /// <summary>
        /// Returns the total content height for width w. With g null it only measures; with a
        /// Graphics it draws each part at the same positions it measures.
        /// </summary>
        float Lay(int w, Graphics g) {
            float y = 0;
            if (Back.Length > 0) {
                SizeF bs = SimpleUi.Measure(Back, BackF, w);
                // The hit rectangle is the measured text width plus a little slack, capped at the
                // full width.
                _back = new RectangleF(0, 0, Math.Min(w, bs.Width + SimpleUi.P(4)), bs.Height);
                if (g != null) {
                    using (SolidBrush b = new SolidBrush(_hoverBack ? SimpleUi.Hex(0x174F9C) : SimpleUi.Blue))
                        g.DrawString(Back, BackF, b, _back);
                }
                y += bs.Height + SimpleUi.P(4);
            } else {
                _back = RectangleF.Empty;
            }

            SizeF ts = SimpleUi.Measure(Title, TitleF, w);
            float tw = Math.Min(w, ts.Width);
            // Chip height is fixed; its width is the text width plus padding, capped at w.
            float ch = SimpleUi.P(24);
            float cw = 0;
            if (Chip.Length > 0) cw = Math.Min(w, SimpleUi.Measure(Chip, ChipF, 2000).Width + SimpleUi.P(20));

            // The chip stays beside the title only when title, gap and chip all fit in w. For w
            // 400, a title of 300 and a chip of 90, this holds only while the gap is at most 10.
            bool side = Chip.Length > 0 && tw + SimpleUi.P(14) + cw <= w;
            if (g != null) {
                using (SolidBrush b = new SolidBrush(SimpleUi.Hex(0x142233)))
                using (StringFormat sf = SimpleUi.Line(StringAlignment.Near)) {
                    g.DrawString(Title, TitleF, b, new RectangleF(0, y, w, ts.Height + 2), sf);
                }
            }

            RectangleF cr = RectangleF.Empty;
            if (Chip.Length > 0) {
                // Beside the title, the chip is vertically centred on the title line. When
                // wrapped, it sits at the left edge just below the title.
                cr = side
                    ? new RectangleF(tw + SimpleUi.P(14), y + (ts.Height - ch) / 2, cw, ch)
                    : new RectangleF(0, y + ts.Height + SimpleUi.P(4), cw, ch);
            }
            // Only a wrapped chip adds height. A side chip shares the title's line, assuming the
            // title line is at least as tall as the chip.
            y += (side || Chip.Length == 0) ? ts.Height : ts.Height + SimpleUi.P(4) + ch;

            if (g != null && Chip.Length > 0) {
                using (GraphicsPath ph = SimpleUi.Round(cr, ch / 2f)) {
                    using (SolidBrush b = new SolidBrush(SimpleUi.Fade(ChipColor, 0.14f))) g.FillPath(b, ph);
                }
                using (SolidBrush b = new SolidBrush(ChipColor))
                using (StringFormat sf = SimpleUi.Line(StringAlignment.Center)) {
                    g.DrawString(Chip, ChipF, b, cr, sf);
                }
            }

            if (Body.Length > 0) {
                // The gap before the body is added only when there is a body, so an empty body
                // adds no height.
                y += SimpleUi.P(8);
                float bh = SimpleUi.Measure(Body, BodyF, w).Height;
                if (g != null) {
                    using (SolidBrush b = new SolidBrush(SimpleUi.Hex(0x445566)))
                        g.DrawString(Body, BodyF, b, new RectangleF(0, y, w, bh + 2));
                }
                y += bh;
            }
            // A small bottom margin is included in both the measured and painted height.
            return y + SimpleUi.P(2);
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics gr = e.Graphics;
            SimpleUi.Hq(gr);
            gr.Clear(BackColor);
            // Very narrow widths skip layout, and _back is then left from the previous layout.
            if (Width > 10) Lay(Width, gr);
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            // Tests against the rectangle from the last Lay call and repaints only when the hover
            // state flips, not on every move.
            bool hit = Back.Length > 0 && _back.Contains(e.Location);
            Cursor = hit ? Cursors.Hand : Cursors.Default;
            if (hit != _hoverBack) { _hoverBack = hit; Invalidate(); }
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            if (_hoverBack) { _hoverBack = false; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            if (e.Button == MouseButtons.Left && Back.Length > 0 && _back.Contains(e.Location) && BackClicked != null) BackClicked();
        }
    }
}
