/*
 * Horizontal selector that splits its width, minus a U.P(4) inset on each side, into equal
 * segments, one per Items entry. Mouse moves map x to a segment through At to highlight it, and
 * mouse down selects one through Select, which raises Changed only when the index actually
 * changes. The selected segment gets a vertical gradient from the Colors entry at its index, so
 * Colors must be at least as long as Items, while Glyphs may be shorter or null.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Segmentli seçici (tarih aralığı, filtre, rapor...). Seçim değişince Changed tetiklenir.</summary>
internal class Segmented : Control
{
    public readonly string[] Items;
    public readonly Color[] Colors;
    /// <summary>
    /// Can be assigned directly, but that skips the repaint and the Changed event that Select
    /// performs.
    /// </summary>
    public int Index;
    public string[] Glyphs;
    public event EventHandler Changed;
    /// <summary>
    /// Segment under the mouse, or -1 when the mouse has left the control.
    /// </summary>
    int hot = -1;

    public Segmented(string[] items, Color[] colors)
    {
        Items = items; Colors = colors;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = U.P(46);
        Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Maps x to a segment index clamped to 0..Items.Length-1; for example, 3 items, Width - U.P(8)
    /// = 300 and x - U.P(4) = 150 give 150 * 3 / 300 = 1.
    /// </summary>
    int At(int x) { return Math.Max(0, Math.Min(Items.Length - 1, ((x - U.P(4)) * Items.Length) / Math.Max(1, Width - U.P(8)))); }
    /// <summary>
    /// Repaints only when the hovered segment changes, not on every move.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e) { int h = At(e.X); if (h != hot) { hot = h; Invalidate(); } base.OnMouseMove(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = -1; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { Select(At(e.X)); base.OnMouseDown(e); }

    public void Select(int i)
    {
        // Re-selecting the current index returns early, so clicking the selected segment raises
        // nothing; mouse input always passes an index already clamped by At.
        if (i == Index) return;
        Index = i; Invalidate();
        if (Changed != null) Changed(this, EventArgs.Empty);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.PaintBack(this, g);
        // The track is the card lightened in dark mode and the background darkened slightly
        // otherwise.
        var track = Theme.Dark ? Theme.Mix(Theme.Card, Color.White, .06f) : Theme.Mix(Theme.Bg, Color.Black, .02f);
        using (var gp = Theme.Round(new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f), U.P(12)))
        using (var b = new SolidBrush(track))
            g.FillPath(b, gp);
        float seg = (float)(Width - U.P(8)) / Items.Length;
        for (int i = 0; i < Items.Length; i++)
        {
            var r = new RectangleF(U.P(4) + seg * i, U.P(4), seg, Height - U.P(8));
            bool sel = i == Index;
            if (sel)
            {
                // The gradient runs top to bottom, from the colour mixed with white at .18 down to
                // the colour itself.
                Color c = Colors[i], t = Theme.Mix(c, Color.White, .18f);
                using (var gp = Theme.Round(r, U.P(9)))
                using (var br = new LinearGradientBrush(r, t, c, 90f))
                    g.FillPath(br, gp);
            }
            else if (i == hot)
                using (var gp = Theme.Round(r, U.P(9)))
                using (var br = new SolidBrush(Theme.Hover))
                    g.FillPath(br, gp);
            Color fore = sel ? Color.White : (i == hot ? Theme.Text : Theme.SubText);
            using (var f = new Font(U.FontName, 10.5f, sel ? FontStyle.Bold : FontStyle.Regular))
            {
                // Missing or null glyph entries fall back to plain centred text.
                string gl = Glyphs != null && i < Glyphs.Length ? Glyphs[i] : null;
                if (gl == null)
                {
                    TextRenderer.DrawText(g, Items[i], f, Rectangle.Round(r), fore,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                    continue;
                }
                using (var gf = new Font(Glyph.Family, 11.5f))
                {
                    int tw = TextRenderer.MeasureText(Items[i], f, Size.Empty, TextFormatFlags.NoPadding).Width;
                    int gw = U.P(18), kw = U.P(8);
                    // Glyph width gw, gap kw and measured text width tw are centred as one group;
                    // for example, r.Width 120, tw 50, gw 18 and kw 8 give left = r.X + 22.
                    int left = (int)(r.X + (r.Width - tw - gw - kw) / 2f);
                    // An unselected, unhovered glyph takes its segment's own colour; otherwise it
                    // takes the same colour as the text.
                    TextRenderer.DrawText(g, gl, gf, new Rectangle(left, (int)r.Y, gw, (int)r.Height), sel ? Color.White : (i == hot ? Theme.Text : Colors[i]),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                    // The text box is U.P(4) wider than the measured text to give the label some
                    // slack.
                    TextRenderer.DrawText(g, Items[i], f, new Rectangle(left + gw + kw, (int)r.Y, tw + U.P(4), (int)r.Height), fore,
                        TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                }
            }
        }
    }
}
