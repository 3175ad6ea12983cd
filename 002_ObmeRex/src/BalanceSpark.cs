/*
 * Draws a small line chart of the Values list: a caption from Yazi on top, a line at zero, the
 * values scaled into the area under the caption, and a dot on the last point. Values is a public
 * list that the caller fills, and changing it does not repaint, so the caller must Invalidate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>Cari ekstre bakiye özeti: başlıktaki kısa çizgi grafiği.</summary>
internal class BalanceSpark : Control
{
    public List<float> Values = new List<float>();
    public BalanceSpark() { SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }

    /// <summary>Değerlerin yazılı özeti, ör. "Son 6 hareket · en yüksek ₺3.246,00" (yoksa "").</summary>
    public string Yazi()
    {
        // Fewer than two values give no caption, which matches OnPaint drawing nothing in that
        // case.
        if (Values.Count < 2) return "";
        return "Son " + Values.Count + " hareket · en yüksek " + U.Money((decimal)System.Linq.Enumerable.Max(Values));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        Theme.PaintBack(this, g);
        g.SmoothingMode = SmoothingMode.AntiAlias;
        if (Values.Count < 2) return;
        using (var fy = new Font(U.FontName, 9.5f))
            TextRenderer.DrawText(g, Yazi(), fy, new Rectangle(0, 0, Width, U.P(22)), Theme.SubText,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        float top = U.P(28), h = Height - top - U.P(8), w = Width - U.P(10);
        // Too small an area skips the chart but keeps the caption already drawn.
        if (h < 8 || w < 20) return;
        // min is clamped to at most 0, so non-negative data is charted from zero; for example,
        // values 3 and 5 give min 0 and max 5.
        float min = Math.Min(0f, System.Linq.Enumerable.Min(Values)), max = System.Linq.Enumerable.Max(Values);
        // A range under 1, such as all values being 0, is widened to 1 so the scaling below never
        // divides by zero.
        if (max - min < 1) max = min + 1;
        // x spreads the points evenly across w, and y maps min to top + h at the bottom and max to
        // top.
        var pts = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(Values, (v, i) =>
            new PointF(U.P(4) + w * i / (Values.Count - 1), top + h - (v - min) / (max - min) * h)));
        Color c = Theme.Aurora ? Color.FromArgb(94, 240, 191) : U.Accent;
        // sıfır çizgisi
        float z = top + h - (0f - min) / (max - min) * h;
        using (var p = new Pen(Theme.StrokeSoft)) g.DrawLine(p, U.P(4), z, U.P(4) + w, z);
        // eğri
        using (var p = new Pen(c, U.P(2))) g.DrawLines(p, pts);
        // son nokta
        var last = pts[pts.Length - 1];
        float d = U.P(8);
        using (var b = new SolidBrush(c)) g.FillEllipse(b, last.X - d / 2, last.Y - d / 2, d, d);
    }
}
