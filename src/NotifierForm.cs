/*
 * Shows a stack of cards in a borderless, topmost window that never takes focus, anchored to the
 * bottom right of the primary screen's working area. Toast appends a card with an expiry time and
 * calls Arrange. Arrange lays out all cards from top to bottom, fits the window around them and
 * starts a half-second timer whose Expire drops cards that are past their time. The hovered card
 * never expires, and it gets three more seconds once the mouse moves off it. A left click removes
 * a card and, unless it hit the x, runs the card's action.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WinFwView {
    // The notification window at the bottom right of the screen: Notifier's
    // notifications stack up in it, newest at the bottom, drawn like the simple
    // view's cards. A click opens the matching page; each one goes after 10
    // seconds (not while the mouse is on it) or with its x.
    internal sealed class NotifierForm : Form {
        public const string SummarySample = "Sample: in the last 24 hours 1,250 attacks Windows blocked, 14 attackers banned by Quametix, 320 failed logins.";

        /// <summary>
        /// R is the card's area in client coordinates and X its close box; Arrange sets both. Until
        /// is the UTC expiry time.
        /// </summary>
        sealed class Toast_ { public string Title, Text; public ToolTipIcon Icon; public Action Click; public DateTime Until; public Rectangle R, X; }

        /// <summary>
        /// List order is drawing order from top to bottom, so the newest card, added last, sits at
        /// the bottom.
        /// </summary>
        readonly List<Toast_> _toasts = new List<Toast_>();
        /// <summary>
        /// A Forms timer ticks on the window's thread, so Expire can change the list without
        /// locking; a card may outlive Until by up to 500 ms.
        /// </summary>
        readonly Timer _timer = new Timer { Interval = 500 };
        Toast_ _hover;
        const int Seconds = 10;

        public NotifierForm() {
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            TopMost = true;
            StartPosition = FormStartPosition.Manual;
            BackColor = SimpleUi.PageBg;
            Text = "Quametix";
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            _timer.Tick += delegate { Expire(); };
            // Reading Handle creates the window, so IsHandleCreated is true and Host can marshal
            // through BeginInvoke.
            IntPtr h = Handle;     // the handle exists from the start, so Host works before the first notification
        }

        protected override bool ShowWithoutActivation { get { return true; } }

        protected override CreateParams CreateParams {
            get {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x80 | 0x08000000;     // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: no taskbar button, never takes the focus
                return cp;
            }
        }

        static int W { get { return SimpleUi.P(360); } }
        static int Gap { get { return SimpleUi.P(8); } }
        static Font TitleF { get { return SimpleUi.F(10f, FontStyle.Bold); } }
        static Font TextF { get { return SimpleUi.F(9f, FontStyle.Regular); } }

        // Runs the action on the window's thread.
        public void Host(Action a) {
            // Before the handle exists or after disposal, the action runs at once on the caller's
            // thread.
            if (IsHandleCreated && !IsDisposed) BeginInvoke(a); else a();
        }

        // Room for one more on the screen?
        public bool HasRoom {
            get {
                int h = 0;
                // Uses the heights stored by the last Arrange. Example: a working area of 1040,
                // with two 80-px cards and 8-px gaps, gives 176 + 110 = 286 < 1040, so there is
                // room.
                foreach (Toast_ t in _toasts) h += t.R.Height + Gap;
                return h + SimpleUi.P(110) < Screen.PrimaryScreen.WorkingArea.Height;
            }
        }

        public void Toast(string title, string text, ToolTipIcon icon, Action click) {
            // Null title or text becomes empty so that measuring and drawing always get a string.
            _toasts.Add(new Toast_ { Title = title ?? "", Text = text ?? "", Icon = icon, Click = click, Until = DateTime.UtcNow.AddSeconds(Seconds) });
            Arrange();
        }

        static int HeightOf(Toast_ t) {
            // The text width leaves 52 scaled px for the left padding with its stripe and for the
            // close box on the right.
            int tw = W - SimpleUi.P(52);
            float th = SimpleUi.Measure(t.Title, TitleF, tw).Height;
            // The body is capped at four lines plus 2 px, so a long text cannot make a card
            // taller; OnPaint ellipsizes the rest.
            float bh = Math.Min(SimpleUi.Measure(t.Text, TextF, tw).Height, TextF.GetHeight() * 4 + 2);
            // Height is 12 padding + title + 4 + body + 12 padding: a 17-px title with a 30-px
            // body gives 75 at unit scale.
            return (int)Math.Ceiling(SimpleUi.P(12) + th + SimpleUi.P(4) + bh + SimpleUi.P(12));
        }

        void Arrange() {
            // With no cards left, the timer stops and the hover is cleared, so nothing keeps
            // ticking while the window is hidden.
            if (_toasts.Count == 0) { _timer.Stop(); _hover = null; Hide(); return; }
            int y = 0;
            foreach (Toast_ t in _toasts) {
                int h = HeightOf(t);
                t.R = new Rectangle(0, y, W, h);
                t.X = new Rectangle(W - SimpleUi.P(26), y + SimpleUi.P(8), SimpleUi.P(16), SimpleUi.P(16));
                y += h + Gap;
            }
            // Dropping the trailing gap, then placing the bottom 12 scaled px above the working
            // area's bottom, makes the window grow upward.
            int total = y - Gap;
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            Bounds = new Rectangle(wa.Right - W - SimpleUi.P(12), wa.Bottom - total - SimpleUi.P(12), W, total);
            if (!Visible) Show();
            _timer.Start();
            Invalidate();
        }

        void Expire() {
            DateTime now = DateTime.UtcNow;
            // RemoveAll returns the count removed, so the cards are laid out and repainted only
            // when one has gone.
            int n = _toasts.RemoveAll(t => t != _hover && t.Until <= now);
            if (n > 0) Arrange();
        }

        protected override void OnPaint(PaintEventArgs e) {
            Graphics g = e.Graphics;
            SimpleUi.Hq(g);
            g.Clear(BackColor);
            foreach (Toast_ t in _toasts) {
                // The half-pixel offset and the 1.5-px shrink keep the 1-px border inside the
                // card's rectangle.
                RectangleF r = new RectangleF(t.R.X + 0.5f, t.R.Y + 0.5f, t.R.Width - 1.5f, t.R.Height - 1.5f);
                Color stripe = t.Icon == ToolTipIcon.Error ? SimpleUi.Red : t.Icon == ToolTipIcon.Warning ? SimpleUi.Amber : SimpleUi.Blue;
                using (GraphicsPath p = SimpleUi.Round(r, SimpleUi.P(10))) {
                    using (SolidBrush b = new SolidBrush(t == _hover ? SimpleUi.Hex(0xF7FAFE) : Color.White)) g.FillPath(b, p);
                    // Clipping to the rounded path makes the 5-px coloured stripe follow the left
                    // corners.
                    g.SetClip(p);
                    using (SolidBrush b = new SolidBrush(stripe)) g.FillRectangle(b, r.X, r.Y, SimpleUi.P(5), r.Height);
                    g.ResetClip();
                    using (Pen pen = new Pen(SimpleUi.Hex(0xC9D3E0), 1f)) g.DrawPath(pen, p);
                }
                int tx = t.R.X + SimpleUi.P(18), tw = t.R.Width - SimpleUi.P(52);
                float th = SimpleUi.Measure(t.Title, TitleF, tw).Height;
                using (SolidBrush b = new SolidBrush(SimpleUi.Hex(0x142233)))
                    g.DrawString(t.Title, TitleF, b, new RectangleF(tx, t.R.Y + SimpleUi.P(12), tw, th + 2));
                using (SolidBrush b = new SolidBrush(SimpleUi.Hex(0x445566)))
                using (StringFormat sf = new StringFormat(StringFormatFlags.LineLimit) { Trimming = StringTrimming.EllipsisWord })
                    g.DrawString(t.Text, TextF, b, new RectangleF(tx, t.R.Y + SimpleUi.P(16) + th, tw, t.R.Bottom - SimpleUi.P(12) - (t.R.Y + SimpleUi.P(16) + th) + 2), sf);
                using (Pen x = new Pen(SimpleUi.Hex(0x8A99AB), Math.Max(1.2f, 1.5f * SimpleUi.S))) {
                    // Shrinking the 16-px close box by 4 on each side draws an 8-px cross.
                    Rectangle c = Rectangle.Inflate(t.X, -SimpleUi.P(4), -SimpleUi.P(4));
                    g.DrawLine(x, c.Left, c.Top, c.Right, c.Bottom);
                    g.DrawLine(x, c.Left, c.Bottom, c.Right, c.Top);
                }
            }
        }

        Toast_ At(Point pt) {
            foreach (Toast_ t in _toasts) if (t.R.Contains(pt)) return t;
            return null;
        }

        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            Toast_ t = At(e.Location);
            Cursor = t != null ? Cursors.Hand : Cursors.Default;
            if (t != _hover) {
                if (_hover != null) _hover.Until = DateTime.UtcNow.AddSeconds(3);   // read it: a few more seconds
                _hover = t;
                Invalidate();
            }
        }

        protected override void OnMouseLeave(EventArgs e) {
            base.OnMouseLeave(e);
            // The hovered card was kept through expiry, so without these extra seconds it could
            // vanish the moment the mouse leaves.
            if (_hover != null) { _hover.Until = DateTime.UtcNow.AddSeconds(3); _hover = null; Invalidate(); }
        }

        protected override void OnMouseClick(MouseEventArgs e) {
            base.OnMouseClick(e);
            Toast_ t = At(e.Location);
            if (t == null || e.Button != MouseButtons.Left) return;
            // The card is removed before its action runs, and any exception the action throws is
            // swallowed.
            _toasts.Remove(t);
            if (_hover == t) _hover = null;
            Arrange();
            if (!t.X.Contains(e.Location) && t.Click != null) {
                try { t.Click(); } catch { }
            }
        }
    }
}
