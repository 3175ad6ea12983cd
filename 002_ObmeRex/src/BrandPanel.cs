using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Pencere başlığı: solda logo (Zoe), yanında "ObmeRex" ve altında Sub.</summary>
internal class BrandPanel : Control
{
    int logoSize = U.P(44);
    string sub = "";
    Image logo;

    public int LogoSize { get { return logoSize; } set { logoSize = value; if (logo != null) { logo.Dispose(); logo = null; } Invalidate(); } }
    public string Sub { get { return sub; } set { sub = value ?? ""; Invalidate(); } }

    public BrandPanel()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.PaintBack(this, g);
        int x = 0;
        // logo yoksa yalnız yazı kalır
        try { if (logo == null) logo = Zoe.Bmp(logoSize); } catch { }
        if (logo != null) { g.DrawImage(logo, 0, (Height - logoSize) / 2, logoSize, logoSize); x = logoSize + U.P(12); }
        const TextFormatFlags one = TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding;
        using (var f = new Font(U.FontName, 16f, FontStyle.Bold))
            TextRenderer.DrawText(g, "ObmeRex", f, new Rectangle(x, Height / 2 - U.P(30), Width - x, U.P(32)), Theme.Text, one | TextFormatFlags.Bottom);
        using (var f = new Font(U.FontName, 9.5f))
            TextRenderer.DrawText(g, sub, f, new Rectangle(x, Height / 2 + U.P(3), Width - x, U.P(22)), Theme.SubText, one);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && logo != null) { logo.Dispose(); logo = null; }
        base.Dispose(disposing);
    }
}
