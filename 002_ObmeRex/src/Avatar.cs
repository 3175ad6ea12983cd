/*
 * Draws a circular badge holding a short text such as initials: a card-coloured disc with a soft
 * outline, an inset gradient disc whose colours depend on Theme.Aurora, and the text centred on
 * top. Setting Initials repaints, and an empty value leaves only the themed background.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Cari/personel avatarı: baş harfler, dairesel, gradyan dolgulu.</summary>
internal class Avatar : Control
{
    string initials = "";
    /// <summary>
    /// Null is stored as an empty string so OnPaint can test Length without a null check.
    /// </summary>
    public string Initials { get { return initials; } set { initials = value ?? ""; Invalidate(); } }

    public Avatar()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Size = new Size(U.P(68), U.P(68));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.PaintBack(this, g);
        // With no initials only the background is drawn, so an empty avatar shows nothing of its
        // own.
        if (initials.Length == 0) return;
        // The Width - 3 and Height - 3 sizes from 1,1 keep the ellipse and its one-pixel pen
        // inside the client area.
        using (var b = new SolidBrush(Theme.Card)) g.FillEllipse(b, 1, 1, Width - 3, Height - 3);
        using (var p = new Pen(Theme.StrokeSoft)) g.DrawEllipse(p, 1, 1, Width - 3, Height - 3);
        int ins = U.P(5);
        var r = new RectangleF(ins, ins, Width - ins * 2 - 1, Height - ins * 2 - 1);
        var baseC = Color.FromArgb(18, 40, 72);
        bool au = Theme.Aurora;
        using (var b = au
            ? new LinearGradientBrush(r, Color.FromArgb(94, 240, 191), Color.FromArgb(88, 101, 242), 45f)   // Aurora: Nane → İndigo
            : new LinearGradientBrush(r, Theme.Mix(baseC, Color.White, .08f), Theme.Mix(baseC, U.Accent, .45f), 60f))
            g.FillEllipse(b, r);
        // Taller avatars get 15pt text and shorter ones 11pt, and the text is dark on the Aurora
        // gradient and white otherwise.
        using (var f = new Font(U.FontName, Height >= U.P(56) ? 15f : 11f, FontStyle.Bold))
            TextRenderer.DrawText(g, initials, f, new Rectangle(0, 0, Width, Height), au ? Color.FromArgb(8, 12, 18) : Color.White,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
    }
}
