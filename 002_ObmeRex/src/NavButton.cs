using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Ayarlar penceresinin sol menüsündeki satır: simge + sayfa adı; seçili olan vurgulu, üzerine gelince parlar.</summary>
internal class NavButton : Control
{
    public bool Selected;
    bool hot;

    public NavButton(string text)
    {
        Text = text;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = U.P(40);
        Cursor = Cursors.Hand;
    }

    protected override void OnMouseEnter(EventArgs e) { hot = true; Invalidate(); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { hot = false; Invalidate(); base.OnMouseLeave(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.PaintBack(this, g);

        var r = new RectangleF(1, 1, Width - 2, Height - 2);
        // Seçili satır, yoksa üzerine gelinen satır yuvarlak zeminle çizilir.
        Color fill = Selected ? Theme.Sel : hot ? Theme.Hover : Color.Empty;
        if (!fill.IsEmpty)
            using (var gp = Theme.Round(r, U.P(10))) using (var b = new SolidBrush(fill)) g.FillPath(b, gp);
        // Seçili satırın solunda kısa vurgu çizgisi
        if (Selected)
            using (var gp = Theme.Round(new RectangleF(U.P(4), Height / 2f - U.P(9), U.P(3), U.P(18)), U.P(2)))
            using (var b = new SolidBrush(U.Accent)) g.FillPath(b, gp);

        using (var f = new Font(U.FontName, 10f, Selected ? FontStyle.Bold : FontStyle.Regular))
            TextRenderer.DrawText(g, Text, f, new Rectangle(U.P(14), 0, Width - U.P(20), Height), Theme.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
    }
}
