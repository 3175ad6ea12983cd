/*
 * Draws a radio button entirely by hand as a rounded card: a tinted circle holding the glyph, a
 * bold title, a wrapped hint and, while checked, a check badge in the top-right corner. Each
 * colour comes from mixing Theme colours with the tile's tone, chosen in the order checked, then
 * hover, then plain. The hot flag, Checked changes and focus changes all call Invalidate, so
 * OnPaint rebuilds the look from current state.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Başlık, açıklama ve simgeyle çizilen, döşeme görünümlü bir seçenek düğmesi.
/// Seçiliyken tonla dolar ve köşede onay işareti gösterir.
/// </summary>
class KindTile : RadioButton
{
    /// <summary>
    /// hint and glyph are only read by OnPaint; tone tints the fill, border, circle and check
    /// badge.
    /// </summary>
    private readonly string hint, glyph;
    private readonly Color tone;
    /// <summary>
    /// True while the pointer is over the tile; it only matters when the tile is unchecked.
    /// </summary>
    private bool hot;
    public KindTile(string title, string hint, string glyph, Color tone)
    {
        Text = title; this.hint = hint; this.glyph = glyph; this.tone = tone;
        // With UserPaint, OnPaint draws the whole control, so the standard radio circle never
        // shows; ResizeRedraw is needed because all layout comes from Width and Height.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        AutoSize = false;
        Cursor = Cursors.Hand;
        // Checked also clears when a sibling radio gets checked, and the look depends on it, so
        // every change repaints.
        CheckedChanged += delegate { Invalidate(); };
    }
    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnGotFocus(EventArgs e) { Invalidate(); base.OnGotFocus(e); }
    protected override void OnLostFocus(EventArgs e) { Invalidate(); base.OnLostFocus(e); }
    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.PaintBack(this, g);
        bool on = Checked;
        // Inset so the 2-wide checked border stays inside the bounds: the right edge lands at
        // Width - 1.5.
        var r = new RectangleF(1.0f, 1.0f, Width - 2.5f, Height - 2.5f);
        // Checked wins over hover; the dark theme gets a stronger tint (0.20 against 0.09) so the
        // selection stays visible.
        var fill = on ? Theme.Mix(Theme.Card, tone, Theme.Dark ? 0.20f : 0.09f) :
                   hot ? Theme.Mix(Theme.Card, tone, 0.05f) : Theme.Card;
        using (var path = Theme.Round(r, U.P(14)))
        {
            using (var br = new SolidBrush(fill)) g.FillPath(br, path);
            using (var pen = new Pen(on ? tone : (hot ? Theme.Mix(Theme.Stroke, tone, 0.40f) : Theme.StrokeSoft), on ? 2 : 1))
                g.DrawPath(pen, path);
        }

        int glyphSize = U.P(40), pad = U.P(14);
        // Centres the circle vertically: Height 80 with a 40 circle gives glyphY 20.
        int glyphY = (Height - glyphSize) / 2;
        using (var circle = new SolidBrush(on ? tone : Theme.Mix(Theme.Card, tone, Theme.Dark ? 0.28f : 0.14f)))
            g.FillEllipse(circle, pad, glyphY, glyphSize, glyphSize);
        using (var gf = new Font(Glyph.Family, 13f))
            TextRenderer.DrawText(g, glyph, gf,
                new Rectangle(pad, glyphY, glyphSize, glyphSize),
                on ? Color.White : tone,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);

        // The text column starts after the left pad, the circle and a 10 gap (14 + 40 + 10 = 64)
        // and leaves 8 on the right.
        int tx = pad + glyphSize + U.P(10), tw = Width - tx - U.P(8);
        // The title is bottom-aligned in a band that ends at mid-height, and the hint starts just
        // below it, so the pair stays centred around the middle; NoPrefix shows '&' literally.
        using (var bf = new Font(U.FontName, U.FontSize + 0.5f, FontStyle.Bold))
            TextRenderer.DrawText(g, Text, bf, new Rectangle(tx, Height / 2 - U.P(22), tw, U.P(22)), Theme.Text, TextFormatFlags.Bottom | TextFormatFlags.NoPrefix | TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine);
        using (var hf = new Font(U.FontName, U.FontSize - 1.5f))
            TextRenderer.DrawText(g, hint, hf, new Rectangle(tx, Height / 2 + U.P(1), tw, U.P(34)), Theme.SubText, TextFormatFlags.NoPrefix | TextFormatFlags.WordBreak);

        if (on)
        {
            using (var cf = new Font(Glyph.Family, 8f))
            {
                // An 18-square badge ending 8 from the right edge (Width - 26 + 18).
                var c = new Rectangle(Width - U.P(26), U.P(8), U.P(18), U.P(18));
                using (var br = new SolidBrush(tone)) g.FillEllipse(br, c);
                TextRenderer.DrawText(g, Glyph.Check, cf, c, Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
        // The dotted outline is inset 4 and drawn only when keyboard focus cues are shown.
        if (Focused && ShowFocusCues)
            using (var pen = new Pen(Theme.Mix(tone, Color.White, 0.3f)) { DashStyle = DashStyle.Dot })
            using (var path = Theme.Round(new RectangleF(4f, 4f, Width - 9, Height - 9), U.P(11)))
                g.DrawPath(pen, path);
    }
}
