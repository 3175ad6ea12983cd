/*
 * Paints its own text as up to two lines split on '\n', each line cut on " · " into segments drawn
 * left to right. Each segment may get an icon glyph and warning or success colours, chosen from
 * its literal content and the current theme. The first line uses a larger font and row height than
 * the second. Segments that start past the right edge are skipped, and a segment that overruns the
 * edge is cut short with an ellipsis.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

class InfoLabel : Label
{
    public InfoLabel()
    {
        // User painting with double buffering makes OnPaint responsible for all drawing, and makes
        // a resize repaint without flicker; AutoSize off keeps the size that layout assigns.
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        AutoSize = false;
    }
    /// <summary>
    /// Painting is custom, so a text change must request the repaint itself.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }
    protected override void OnPaint(PaintEventArgs e)
    {
        const TextFormatFlags one = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding;
        Graphics g = e.Graphics;
        Theme.PaintBack(this, g);
        // Null text is treated as empty, which gives one empty line and draws no segments.
        string[] lines = (Text ?? "").Split('\n');
        Color warn = Theme.Dark ? Color.FromArgb(255, 180, 80) : Color.FromArgb(196, 110, 0);
        Color ok = Theme.Dark ? Color.FromArgb(95, 210, 140) : Color.FromArgb(22, 128, 80);
        int y = 0;
        // Any lines after the second are ignored.
        for (int li = 0; li < lines.Length && li < 2; li++)
        {
            float fs = li == 0 ? 10.5f : 9f; int h = U.P(li == 0 ? 26 : 22);
            int x = 0;
            using (Font f = new Font(U.FontName, fs))
            using (Font gf = new Font(Glyph.Family, fs - 0.5f))
            {
                foreach (string seg in lines[li].Split(new[] { " · " }, StringSplitOptions.None))
                {
                    // Once x reaches Width, the remaining segments are skipped rather than drawn
                    // out of view.
                    string s = seg.Trim(); if (s.Length == 0 || x >= Width) continue;
                    string icon = null; Color c = li == 0 ? Theme.Text : Theme.SubText, ic = Theme.SubText;
                    if (s.EndsWith(" yaş")) icon = Glyph.Contact;
                    else if (s == "Telefon eksik") { icon = Glyph.Warn; c = ic = warn; }
                    else if (s.Length > 0 && char.IsDigit(s[0]) || s.StartsWith("+")) icon = Glyph.Phone;
                    else if (s.StartsWith("Raporlu ilaç") || s.StartsWith("Raporu")) { icon = Glyph.Health; c = ic = warn; }
                    else if (s.StartsWith("Medula'dan")) { icon = Glyph.Check; ic = ok; }
                    // The icon sits in an 18-wide cell, and x advances 22, leaving a gap before
                    // the text.
                    if (icon != null) { TextRenderer.DrawText(g, icon, gf, new Rectangle(x, y, U.P(18), h), ic, one | TextFormatFlags.HorizontalCenter); x += U.P(22); }
                    int w = TextRenderer.MeasureText(g, s, f, Size.Empty, TextFormatFlags.NoPadding).Width;
                    // The rectangle is capped at the remaining width, so a segment that overruns
                    // ends in an ellipsis, while x still advances by the full measured width plus
                    // 22. Example: Width 300, x 250, w 100 gives a 50-wide rectangle and x 372, so
                    // all later segments are skipped.
                    TextRenderer.DrawText(g, s, f, new Rectangle(x, y, Math.Min(w + U.P(2), Width - x), h), c, one); x += w + U.P(22);
                }
            }
            y += h + U.P(2);
        }
    }
}
