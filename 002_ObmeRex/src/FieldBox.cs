/*
 * Wraps one input control in a rounded panel that draws the frame, a focus highlight and an
 * optional leading glyph, while the inner control is made borderless and positioned by Place on
 * every layout pass. Focus events of the inner control set the focus flag and repaint, so the
 * outline turns accent-coloured and thicker while it has focus; a click on the frame passes focus
 * to the inner control.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Duyarlı metin alanı kabuğu: ikonlu, yuvarlak köşeli çerçeve içindeki TextBox.
/// TextBox borderStyle=None olduğu için denetime düzenli kenar boşluğu verilir.
/// </summary>
internal class FieldBox : Panel
{
    public readonly Control Inner;
    public string Glyph_;
    /// <summary>
    /// Mirrors whether Inner has focus, and only the GotFocus and LostFocus handlers change it.
    /// </summary>
    bool focus;

    public FieldBox(Control inner, string glyph = null)
    {
        Inner = inner;
        Glyph_ = glyph;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        Height = U.P(42);
        Margin = new Padding(0, 0, U.P(8), U.P(8));
        var tb = inner as TextBox;
        // Only TextBox and NumericUpDown have their borders removed; any other inner control keeps
        // its own.
        if (tb != null) tb.BorderStyle = BorderStyle.None;
        var num = inner as NumericUpDown;
        if (num != null) num.BorderStyle = BorderStyle.None;
        Controls.Add(inner);
        inner.GotFocus += delegate { focus = true; Invalidate(); };
        inner.LostFocus += delegate { focus = false; Invalidate(); };
        Click += delegate { inner.Focus(); };
        Layout += delegate { Place(); };
    }

    void Place()
    {
        // The left inset leaves room for the glyph drawn between U.P(12) and U.P(34), and
        // NumericUpDown gets a smaller right inset than other controls.
        int lx = U.P(Glyph_ != null ? 38 : 14), rx = U.P(Inner is NumericUpDown ? 4 : 12);
        // Multiline text boxes fill the height minus fixed top and bottom margins; other controls
        // keep their own height and are centred vertically.
        bool ml = Inner is TextBox && ((TextBox)Inner).Multiline;
        if (ml)
            Inner.Bounds = new Rectangle(lx, U.P(9), Width - lx - rx, Height - U.P(16));
        else
            Inner.Bounds = new Rectangle(lx, (Height - Inner.Height) / 2, Width - lx - rx, Inner.Height);
    }

    /// <summary>
    /// Assignments are ignored, and the colour follows Theme.Dark on each read, so the frame fill
    /// and the reported back colour always agree.
    /// </summary>
    public override Color BackColor { get { return Theme.Dark ? Theme.Field : Theme.Card; } set { } }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.PaintBack(this, g);
        var r = new RectangleF(.5f, .5f, Width - 1.5f, Height - 1.5f);
        using (var gp = Theme.Round(r, U.P(10)))
        using (var b = new SolidBrush(BackColor))
        {
            g.FillPath(b, gp);
            // A focused field gets an accent pen 1.6 wide; otherwise a 1-pixel Theme.Stroke pen is
            // used.
            using (var p = new Pen(focus ? U.Accent : Theme.Stroke, focus ? 1.6f : 1f))
                g.DrawPath(p, gp);
        }
        if (Glyph_ != null)
            using (var f = new Font(Glyph.Family, 11f))
                TextRenderer.DrawText(g, Glyph_, f, new Rectangle(U.P(12), 0, U.P(22), Height), Theme.SubText,
                    TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
    }
}
