/*
 * Owner-drawn square button for a vertical rail. It paints a rounded highlight whose colour
 * depends on Filled, Selected and hover, then an icon that is either a glyph or a caller-supplied
 * Painter, an optional caption under it, and a numeric badge near the top right. Hover is tracked
 * in hot from mouse enter and leave. The public fields are read only at paint time, so callers
 * must Invalidate after changing them. The tooltip is attached once in the constructor.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Dikey modül rayındaki düğme: simge + (seçiliyse) etiket; üzerine gelince parlar.</summary>
internal class RailButton : Control
{
    public string Icon_;
    public bool Selected, Filled;
    public int Badge;
    public string Caption;     // nil değil + Named → simgenin altında etiketle çizilir
    public bool Named;
    public Action<Graphics, Rectangle> Painter; // verilirse özel çizim

    bool hot;
    bool ShowCaption { get { return Caption != null && Named; } }

    public RailButton(string glyph, string tip)
    {
        Icon_ = glyph;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(U.P(48), U.P(48));
        Cursor = Cursors.Hand;
        Margin = new Padding(0, 0, 0, U.P(6));
        new ToolTip { InitialDelay = 300 }.SetToolTip(this, tip);
    }

    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.PaintBack(this, g);

        var r = new RectangleF(1, 1, Width - 2, Height - 2);
        // Filled takes precedence over Selected, which takes precedence over hover; a button that
        // is none of these gets Color.Empty, and no highlight is painted.
        Color fill = Filled ? (hot ? Theme.Mix(U.Accent, Color.White, .10f) : U.Accent)
                    : Selected ? Theme.RailSel
                    : hot ? Theme.Mix(Theme.Rail, Color.White, .07f) : Color.Empty;
        if (!fill.IsEmpty)
            using (var gp = Theme.Round(r, U.P(12))) using (var b = new SolidBrush(fill)) g.FillPath(b, gp);

        // The glyph is white on filled or selected backgrounds and light grey otherwise.
        var col = (Filled || Selected) ? Color.White : Color.FromArgb(205, 214, 226);
        bool cap = ShowCaption;
        // With a caption, the icon area gives up U.P(4) at the top and U.P(22) at the bottom for
        // the caption line.
        Rectangle iconRect = cap ? new Rectangle(0, U.P(4), Width, Height - U.P(4) - U.P(22)) : new Rectangle(0, 0, Width, Height);

        if (Painter != null)
        {
            // Painter gets a centred square sized from the icon area's shorter side: 78% with a
            // caption, otherwise 74% on hover and 68% at rest. For example, a 48 by 48 button
            // without a caption gives 32 at rest and 35 on hover.
            int s = (int)(Math.Min(iconRect.Width, iconRect.Height) * (cap ? .78f : (hot ? .74f : .68f)));
            Painter(g, new Rectangle((Width - s) / 2, iconRect.Y + (iconRect.Height - s) / 2, s, s));
        }
        else
            using (var f = new Font(Glyph.Family, Filled ? 15f : 14f))
                TextRenderer.DrawText(g, Icon_, f, iconRect, col,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        if (cap)
            using (var f = new Font(U.FontName, 9f, FontStyle.Bold))
                TextRenderer.DrawText(g, Caption, f,
                    new Rectangle(0, iconRect.Bottom, Width, Height - iconRect.Bottom - U.P(2)),
                    (Selected || hot) ? Color.White : Color.FromArgb(214, 222, 232),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

        if (Badge > 0)
        {
            // Counts above 99 show as 99+, and zero or negative counts hide the badge.
            string t = Badge > 99 ? "99+" : Badge.ToString();
            using (var f = new Font(U.FontName, 7.5f, FontStyle.Bold))
            {
                var sz = TextRenderer.MeasureText(t, f);
                // The pill is at least U.P(18) wide and grows with the text, and the radius of h /
                // 2 makes its ends fully round.
                float w = Math.Max(U.P(18), sz.Width + U.P(4)), h = U.P(18);
                // The pill starts just right of centre but is pulled left so it never passes the
                // right edge minus U.P(2).
                var c = new RectangleF(Math.Min(Width - w - U.P(2), Width / 2f + U.P(6)), U.P(4), w, h);
                using (var gp = Theme.Round(c, h / 2)) using (var b = new SolidBrush(Color.FromArgb(242, 166, 40))) g.FillPath(b, gp);
                TextRenderer.DrawText(g, t, f, Rectangle.Round(c), Color.FromArgb(40, 25, 0),
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
    }
}
