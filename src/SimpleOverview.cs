using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
using static WinFwView.SimpleUi;

namespace WinFwView {
  // === Components ===

  /// <summary>The top-of-page summary strip: the logo badge with its caption, a title and body
  /// sentence with an optional link, and on the right the round "check" button above a status pill.</summary>
  internal sealed class SimpleBanner : Control {
    /// <summary>0 protected, 1 at risk, 2 under attack.</summary>
    public int State;
    public string Title = "", Body = "", Caption = "";
    public string RoundText = "Check now", PillText = "Under Attack";
    /// <summary>Optional trailing "Details >" text after the body, for warning banners.</summary>
    public string LinkText = "";
    public event Action RoundClicked, PillClicked, LinkClicked;

    private RectangleF _coinR, _textR, _round, _pill, _link;
    private float _titleH, _bodyH;
    private bool _small;
    private string _hover;
    private Bitmap _coin;
    private int _coinPx;

    public SimpleBanner() {
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
             | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
      BackColor = PageBg;
    }

    private Font TitleFont => F(_small ? 15f : 19f, FontStyle.Bold);
    private Font BodyFont => F(_small ? 9.5f : 10.5f, FontStyle.Regular);
    private Font LinkFont => F(_small ? 9.5f : 10, FontStyle.Bold);

    public int HeightFor(int w) => Lay(w, 0);

    /// <summary>Lays the banner out for a given width and height, returning the height the banner itself
    /// wants. Always going through here keeps <see cref="OnPaint"/>, hit-testing, and the height the
    /// panel reserves from ever disagreeing about where things are.</summary>
    private int Lay(int w, int h) {
      _small = w < P(620);
      float coin = P(_small ? 64 : 104), big = P(_small ? 84 : 112);
      float pad = P(_small ? 16 : 26), gap = P(_small ? 14 : 22);
      SizeF pillText = Measure(PillText, F(9, FontStyle.Bold), 1000f);
      float pillW = Math.Max(pillText.Width + P(28), P(96));
      float pillH = P(28);
      float right = Math.Max(big, pillW);   // the widest thing on the right edge
      float textW = Math.Max(P(120), w - pad - coin - gap - gap - right - pad);
      float th = Measure(Title, TitleFont, textW).Height;
      float bh = Measure(Body, BodyFont, textW).Height;
      SizeF lk = LinkText.Length > 0 ? Measure(LinkText, LinkFont, textW) : SizeF.Empty;
      float textH = th + P(6) + bh + (LinkText.Length > 0 ? P(8) + lk.Height : 0);
      float bullsH = big + P(10) + pillH;
      float circles = coin + P(18);
      int total = (int)Math.Ceiling(Math.Max(Math.Max(textH, bullsH), circles) + P(22) * 2);
      if (h <= 0) h = total;
      _coinR = new RectangleF(pad, (h - circles) / 2, coin, coin);
      _textR = new RectangleF(pad + gap + coin, (h - textH) / 2, textW, textH);
      _titleH = th; _bodyH = bh;
      _link = LinkText.Length > 0
        ? new RectangleF(pad + gap + coin, _textR.Y + th + P(6) + bh + P(8), Math.Min(textW, lk.Width + P(4)), lk.Height)
        : RectangleF.Empty;
      float cx = w - pad - right;
      float blockY = (h - bullsH) / 2;
      _round = new RectangleF(cx + (right - big) / 2, blockY, big, big);
      _pill = new RectangleF(cx + (right - pillW) / 2, blockY + big + P(10), pillW, pillH);
      return total;
    }

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Hq(g);
      g.Clear(BackColor);
      if (Width < 20 || Height < 20) return;
      // Lay out from the size being painted.
      Lay(Width, Height);
      var r = new RectangleF(0, 0, Width - 1, Height - 1);

      // Green by default; red/orange only when there's actually something to look at, so a clean
      // machine reads as clean at a glance.
      Color c1 = State == 2 ? Hex(0x7A0000) : State == 1 ? Hex(0x9A5A00) : Hex(0x0F6B45);
      Color c2 = State == 2 ? Red : State == 1 ? Hex(0xD08A1A) : Green;
      using (var path = Round(r, P(16)))
      using (var grad = new LinearGradientBrush(r, c1, c2, 30, true)) g.FillPath(grad, path);

      // The logo badge, drawn with a soft drop shadow so it reads as a floating badge on the banner
      // rather than a flat sticker
      int ipx = (int)_coinR.Width;
      if (_coin == null || _coinPx != ipx) { _coin?.Dispose(); _coin = Brand.Logo(ipx); _coinPx = ipx; }
      using (var shadow = new SolidBrush(Color.FromArgb(60, 0, 0, 0)))
        g.FillEllipse(shadow, _coinR.X + P(2f), _coinR.Y + P(5f), _coinR.Width, _coinR.Height);
      if (_coin != null) g.DrawImage(_coin, _coinR.X, _coinR.Y, _coinR.Width, _coinR.Height);
      else using (var gold = new SolidBrush(Gold)) g.FillEllipse(gold, _coinR);
      using (var cap = new SolidBrush(Color.FromArgb(225, 255, 255, 255)))
      using (var one = Line(StringAlignment.Center))
        g.DrawString(Caption, F(7, FontStyle.Bold), cap,
          new RectangleF(_coinR.X - P(12), _coinR.Bottom + P(3), _coinR.Width + P(24), P(15)), one);

      // text
      using (var w = new SolidBrush(Color.White))
      using (var sub = new SolidBrush(Color.FromArgb(235, 255, 255, 255))) {
        g.DrawString(Title, TitleFont, w, new RectangleF(_textR.X, _textR.Y, _textR.Width, _titleH + 2));
        g.DrawString(Body, BodyFont, sub, new RectangleF(_textR.X, _textR.Y + _titleH + P(6), _textR.Width, _bodyH + 2));
        // "Details >" - drawn as text with an underline so it's obviously a link without needing a focus ring
        if (LinkText.Length > 0) {
          using (var w2 = new SolidBrush(_hover == "link" ? Color.White : Color.FromArgb(235, 255, 255, 255))) {
            g.DrawString(LinkText, LinkFont, w2, _link);
            using (var un = new Pen(w2.Color, Math.Max(1f, S)))
              g.DrawLine(un, _link.X + P(1), _link.Bottom - P(2), _link.Right - P(5), _link.Bottom - P(2));
          }
        }
      }

      // the round button on the right, with the status pill below it
      using (var shadow = new SolidBrush(Color.FromArgb(55, 0, 0, 0)))
        g.FillEllipse(shadow, _round.X + P(1), _round.Y + P(5), _round.Width, _round.Height);
      using (var ring = new SolidBrush(Color.FromArgb(_hover == "round" ? 255 : 242, Color.White)))
        g.FillEllipse(ring, _round);
      using (var check = new SolidBrush(State == 2 ? Hex(0xA00000) : Hex(0x1B3D6E)))
      using (var at = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
        g.DrawString(RoundText, F(_small ? 10 : 11.5f, FontStyle.Bold), check,
          RectangleF.Inflate(_round, -P(8), -P(8)), at);

      using (var path = Round(_pill, _pill.Height / 2))
      {
        if (_hover == "pill") using (var hb = new SolidBrush(Color.FromArgb(45, 255, 255, 255)))
          g.FillPath(hb, path);
        using (var outline = new Pen(Color.FromArgb(204, 255, 255, 255), Math.Max(1.5f, 2 * S)))
          g.DrawPath(outline, path);
      }
      using (var t = new SolidBrush(Color.White))
      using (var one = Line(StringAlignment.Center))
        g.DrawString(PillText, F(9, FontStyle.Bold), t, _pill, one);
    }

    private string Hit(Point pt) {
      float cx = _round.X + _round.Width / 2, cy = _round.Y + _round.Height / 2, rr = _round.Width / 2;
      if ((pt.X - cx) * (pt.X - cx) + (pt.Y - cy) * (pt.Y - cy) <= rr * rr) return "round";
      if (LinkText.Length > 0 && _link.Contains(pt)) return "link";
      return _pill.Contains(pt) ? "pill" : null;
    }
    protected override void OnMouseMove(MouseEventArgs e) {
      base.OnMouseMove(e);
      string h = Hit(e.Location);
      Cursor = h != null ? Cursors.Hand : Cursors.Default;
      if (h != _hover) { _hover = h; Invalidate(); }
    }
    protected override void OnMouseLeave(EventArgs e) {
      base.OnMouseLeave(e); if (_hover != null) { _hover = null; Invalidate(); } }
    protected override void OnMouseClick(MouseEventArgs e) {
      base.OnMouseClick(e);
      if (e.Button != MouseButtons.Left) return;
      string h = Hit(e.Location);
      if (h == "round") RoundClicked?.Invoke();
      else if (h == "pill") PillClicked?.Invoke();
      else if (h == "link") LinkClicked?.Invoke();
    }
    protected override void Dispose(bool disposing) {
      if (disposing) { _coin?.Dispose(); _coin = null; }
      base.Dispose(disposing);
    }
  }

  /// <summary>One headline number card. The next drill-down lives on the card that triggers it, instead
  /// of on a separate "Details" button to discover, while keeping the full metric label on its own line.</summary>
  internal sealed class SimpleCard : Control {
    public string Caption = "", Value = "", Detail = "";
    public string Link = "Review";
    /// <summary>A feature this build doesn't enable: shown toned down, still clickable.</summary>
    public bool Locked;
    /// <summary>Not shown: skipped by the grid and kept invisible.</summary>
    public bool Hidden;
    /// <summary>Recent trend, oldest-first (scaled to its own max), or null for a flat card.</summary>
    public long[] Spark;
    public Color Stripe = Blue;
    public event Action Clicked;

    private static readonly ToolTip _tip = new ToolTip { AutoPopDelay = 15000 };
    private bool _hover;
    private string _tipText = "";

    public SimpleCard() {
      SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
             | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
      BackColor = PageBg;
      Cursor = Cursors.Hand;
    }

    private Color Ink(Color c) => Locked ? Fade(c, 0.5f) : c;

    protected override void OnPaint(PaintEventArgs e) {
      Graphics g = e.Graphics;
      Hq(g);
      g.Clear(BackColor);
      var r = new RectangleF(P(2), P(1), Width - P(5), Height - P(6));
      if (r.Width < 20 || r.Height < 20) return;
      float rad = P(14);
      for (int i = 3; i >= 1; i--)
        using (var sh = Round(new RectangleF(r.X, r.Y + i * S, r.Width, r.Height), rad))
        using (var shb = new SolidBrush(Color.FromArgb(_hover ? 18 : 10, 20, 40, 70))) g.FillPath(shb, sh);
      using (var path = Round(r, rad)) {
        g.FillPath(Brushes.White, path);
        g.SetClip(path);
        using (var stripe = new SolidBrush(Ink(Stripe))) g.FillRectangle(stripe, r.X, r.Y, P(5), r.Height);
        g.ResetClip();
      }
      float tx = r.X + P(18), tw = r.Width - P(34);
      float y = r.Y + P(13);
      float capW = tw;
      // A "PRO" pill top-right on a locked card, so the gate reads at a glance.
      if (Locked) {
        Font tiny = F(7.5f, FontStyle.Bold);
        SizeF ls = g.MeasureString("PRO", tiny);
        var badge = new RectangleF(r.Right - P(14) - ls.Width - P(10), y, ls.Width + P(10), ls.Height + P(1));
        using (var rp = Round(badge, badge.Height / 2))
          using (var gb = new SolidBrush(Gold)) g.FillPath(gb, rp);
        using (var gt = new SolidBrush(GoldInk))
        using (var at = Line(StringAlignment.Center)) g.DrawString("PRO", tiny, gt, badge, at);
        capW = badge.X - tx - P(6);
      }
      Font capF = F(8, FontStyle.Bold);
      float capH = capF.GetHeight(g);
      using (var cap = new SolidBrush(Ink(Hex(0x5B6B7C))))
      using (var one = Line(StringAlignment.Near))
        g.DrawString((Caption ?? "").ToUpperInvariant(), capF, cap,
          new RectangleF(tx, y, Math.Max(1, capW), capH + 2), one);
      y += capH + P(4);
      Font valF = F(20, FontStyle.Bold);
      float valH = valF.GetHeight(g);
      using (var dark = new SolidBrush(Ink(Hex(0x142233))))
      using (var one = Line(StringAlignment.Near))
        g.DrawString(Value ?? "", valF, dark, new RectangleF(tx - P(1), y, tw, valH + 2), one);
      y += valH + P(2);
      Font linkF = F(8.25f, FontStyle.Regular);
      SizeF ls2 = g.MeasureString(Link ?? "", linkF);
      float bh = ls2.Height + P(5), bw = ls2.Width + P(20);
      var bib = new RectangleF(r.Right - P(14) - bw, r.Bottom - P(11) - bh, bw, bh);
      if (Spark != null && Spark.Length > 0) {
        long bmax = Math.Max(1, Spark.Max());
        float barW = P(9), barG = P(3), barArea = P(26);
        float bareaY = y + P(4);
        for (int i = 0; i < Spark.Length; i++) {
          float bh_ = Math.Max(P(2), barArea * Spark[i] / bmax);
          var rr = new RectangleF(tx + i * (barW + barG), bareaY + barArea - bh_, barW, bh_);
          using (var bp = Round(rr, P(2)))
          using (var bb = new SolidBrush(Ink(i == Spark.Length - 1 ? Blue : Hex(0xC9D8EF))))
            g.FillPath(bb, bp);
        }
        float lblX = tx + Spark.Length * (barW + barG) + P(6);
        if (!string.IsNullOrEmpty(Detail))
          using (var mdB = new SolidBrush(Ink(Hex(0x445566))))
            using (var lft = Line(StringAlignment.Near))
              g.DrawString(Detail, F(8.25f, FontStyle.Regular), mdB,
                new RectangleF(lblX, bareaY, Math.Max(1, tw - Spark.Length * (barW + barG) - P(6)), barArea), lft);
      } else if (!string.IsNullOrEmpty(Detail)) {
        float detailH = bib.Y - y - P(4);
        if (detailH > 4)
          using (var mdB = new SolidBrush(Ink(Hex(0x445566))))
          using (var wrap = new StringFormat(StringFormatFlags.LineLimit) { Trimming = StringTrimming.EllipsisWord })
            g.DrawString(Detail, F(9, FontStyle.Regular), mdB, new RectangleF(tx, y, tw, detailH), wrap);
      }
      // The full sentence as a tooltip, for whoever wants the whole thing rather than its first few words.
      if (_tipText != (Detail ?? "")) {
        _tipText = Detail ?? "";
        try { _tip.SetToolTip(this, _tipText.Length > 0 ? (Caption ?? "") + ": " + Value + " - " + _tipText : null); } catch { }
      }
      using (var path = Round(bib, bh / 2)) {
        using (var bb = new SolidBrush(_hover ? (Locked ? Hex(0xFBF3DC) : Hex(0xEEF4FC)) : Color.White)) g.FillPath(bb, path);
        using (var bss = new Pen(Locked ? Gold : Hex(0xC9D3E0), 1)) g.DrawPath(bss, path);
      }
      using (var lb = new SolidBrush(Locked ? Hex(0x8A6418) : Blue))
      using (var at = Line(StringAlignment.Center)) g.DrawString(Link ?? "", linkF, lb, bib, at);
    }
    protected override void OnMouseEnter(EventArgs e) {
      base.OnMouseEnter(e); _hover = true; Invalidate(); }
    protected override void OnMouseLeave(EventArgs e) {
      base.OnMouseLeave(e); _hover = false; Invalidate(); }
    // A click hands the focus to the host panel rather than to this card.
    protected override void OnMouseDown(MouseEventArgs e) {
      base.OnMouseDown(e); if (Parent != null && Parent.CanFocus) Parent.Focus(); }
    // Only invoke on a left-button press.
    protected override void OnMouseClick(MouseEventArgs e) {
      base.OnMouseClick(e);
      if (e.Button == MouseButtons.Left && Clicked != null) Clicked();
    }
  }

  // === The page ===

  /// <summary>The overview page: a status banner, a grid of summary cards, and a notification
  /// settings link below them.</summary>
  internal sealed class SimpleOverview : Panel {
    public readonly SimpleBanner Banner = new SimpleBanner();
    /// <summary>The cards keyed by name, so the wiring can configure them without scrolling back
    /// through a page of paint code.</summary>
    public readonly Dictionary<string, SimpleCard> Cards = new Dictionary<string, SimpleCard>();
    public readonly LinkLabel NotifyLink = new LinkLabel { Text = "Notification settings", AutoSize = true, TabStop = false };
    /// <summary>The cards in their display order.</summary>
    private readonly List<string> _order = new List<string>();
    private bool _laying;

    public SimpleOverview() {
      Dock = DockStyle.Fill;
      AutoScroll = true;
      BackColor = PageBg;
      Visible = false;
      DoubleBuffered = true;
      SetStyle(ControlStyles.Selectable, true);
      TabStop = true;
      Controls.Add(Banner);
      foreach (string cap in new[] { "attacks", "bans", "logins", "programs", "check", "firewall", "web", "incidents", "report" }) {
        var card = new SimpleCard(); Cards[cap] = card; _order.Add(cap); Controls.Add(card); }
      NotifyLink.Font = F(8.25f, FontStyle.Regular);
      NotifyLink.BackColor = PageBg;
      NotifyLink.LinkColor = Blue;
      NotifyLink.ActiveLinkColor = Hex(0x174F9C);
      NotifyLink.LinkBehavior = LinkBehavior.HoverUnderline;
      Controls.Add(NotifyLink);
    }
    /// <summary>A click on the card opens its page.</summary>
    public void BindCard(string key, Action open) {
      SimpleCard c;
      if (Cards.TryGetValue(key, out c)) c.Clicked += open;
    }
    protected override void OnResize(EventArgs e) { base.OnResize(e); DoLayout(); }
    /// <summary>A click on the page content takes the focus, so the wheel and keyboard scroll the page.</summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); Focus(); }

    public void DoLayout() {
      if (_laying) return;
      // Laying out can make a scrollbar come or go, which changes the client width; a second pass
      // then lays the page out again for the final width.
      for (int pass = 0; pass < 2; pass++) {
        int width = ClientSize.Width;
        _laying = true;
        try {
          int M = P(24), gap = P(14), ban = P(20);
          int w = Math.Max(P(220), ClientSize.Width - M * 2);
          Point sp = AutoScrollPosition;
          int bannerH = Banner.HeightFor(w);
          Banner.Bounds = new Rectangle(M + sp.X, ban + sp.Y, w, bannerH);
          int y = ban + bannerH + P(18);
          List<SimpleCard> shown = _order.Select(k => Cards[k]).Where(c => !c.Hidden).ToList();
          int minCard = P(230);
          int cols = Math.Max(1, Math.Min(3, (w + gap) / (minCard + gap)));
          int cw = (w - gap * (cols - 1)) / cols, ch = P(150);
          for (int i = 0; i < shown.Count; i++)
            shown[i].Bounds = new Rectangle(M + i % cols * (cw + gap) + sp.X,
                                            y + i / cols * (ch + gap) + sp.Y, cw, ch);
          foreach (string k in _order) Cards[k].Visible = !Cards[k].Hidden;
          // Right-aligned under the cards, on the page background.
          int rows = (shown.Count + cols - 1) / cols;
          int linkY = y + rows * (ch + gap) - gap + P(4);
          Size ls = NotifyLink.PreferredSize;
          NotifyLink.Location = new Point(M + w - ls.Width + sp.X, linkY + sp.Y);
          var laid = new Size(0, linkY + ls.Height + P(14));
          if (AutoScrollMinSize != laid) AutoScrollMinSize = laid;
        } finally {
          _laying = false;
        }
        if (ClientSize.Width == width) break;   // no scrollbar came or went - the layout is final
      }
      Banner.Invalidate();
      foreach (var c in Cards.Values) c.Invalidate();
    }
  }
}
