/*
 * A Panel that paints itself as a rounded card with a solid or two-colour gradient fill, an
 * optional outline, an optional large faint glyph clipped to the card, and an optional header
 * glyph on a translucent tile at the padding corner. The fields are plain public fields read at
 * paint time, so changing them after the card is shown needs an Invalidate. BackColor always
 * reports the fill colour and ignores sets, so child controls that inherit their parent's back
 * colour match the card.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Yuvarlak köşeli, kenarlıklı, isteğe bağlı simgeli "kart".</summary>
internal class CardPanel : Panel
{
    public string Icon_;
    public string Deco;
    public Color Fill = Color.Empty;     // Color.Empty → tema kartı
    public bool Border = true;
    public int Radius = 14;

    public Color Fill2 = Color.Empty;   // dolu → iki renkli eğik gradyan tonu

    public CardPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Padding = new Padding(U.P(18));
    }

    /// <summary>
    /// A Fill left as Color.Empty falls back to Theme.Card on every read, so such a card follows
    /// the theme.
    /// </summary>
    public Color FillColor { get { return Fill.IsEmpty ? Theme.Card : Fill; } }

    public override Color BackColor { get { return FillColor; } set { } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.PaintBack(this, g);

        // The half-pixel offset and the 1.5 shrink keep the anti-aliased outline inside the
        // control; a card under 2 pixels returns here and skips the header icon as well.
        var r = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        if (r.Width < 2 || r.Height < 2) return;
        using (var gp = Theme.Round(r, U.P(Radius)))
        {
            // Fill2 boşsa düz renk, doluysa bitiş rengine (Fill2) eğik gradyan
            if (Fill2.IsEmpty)
                using (var b = new SolidBrush(FillColor)) g.FillPath(b, gp);
            else
                using (var b = new LinearGradientBrush(r, FillColor, Fill2, 25f)) g.FillPath(b, gp);
            if (Border) using (var p = new Pen(Theme.StrokeSoft)) g.DrawPath(p, gp);
            if (Deco != null)  // büyük, soluk dekoratif simge
            {
                // The current clip is saved and the rounded path is set as the clip so the
                // oversized glyph cannot spill past the corners; afterwards the old clip is
                // restored and the saved Region is disposed.
                var clip = g.Clip;
                g.SetClip(gp);
                // The glyph sits near the right edge, vertically centred with a small downward
                // shift, and is coloured from the end colour mixed with white at .10 so it stays
                // faint against the fill.
                using (var f = new Font(Glyph.Family, 64f))
                    TextRenderer.DrawText(g, Deco, f,
                        new Rectangle(Width - U.P(130), (Height - U.P(110)) / 2 + U.P(6), U.P(120), U.P(110)),
                        Theme.Mix(Fill2.IsEmpty ? FillColor : Fill2, Color.White, .10f),
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
                g.Clip = clip;
                clip.Dispose();
            }
        }

        // Başlık simgesi: yarı saydam bir fayansın içinde
        if (Icon_ != null)
        {
            // The tile is a 34 by 34 rounded square at the top-left padding corner, filled with
            // white at alpha 60, and the glyph is drawn white and centred on it.
            var fayans = new RectangleF(Padding.Left, Padding.Top, U.P(34), U.P(34));
            using (var gpp = Theme.Round(fayans, U.P(9)))
            using (var b = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                g.FillPath(b, gpp);
            using (var f = new Font(Glyph.Family, 13f))
                TextRenderer.DrawText(g, Icon_, f, Rectangle.Round(fayans), Color.White,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        }
    }
}
