/*
 * Lets the user drag black rectangles over a scaled preview of a private copy of an image, then
 * bakes them into a JPEG. Fit computes where the preview sits, and both the mouse-up handler and
 * PaintView use it to convert between preview and source coordinates, so boxes are stored in
 * source pixels whatever the window size. The Add button works only while the confirmation box is
 * checked; it passes the boxes to Gorsel.Redact, encodes the result, stores it in Jpeg and closes
 * with OK. The caller should read Jpeg only after an OK result; the copy is disposed when the form
 * closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

/// <summary>
/// Cihazda, yüklenmeden ÖNCE görselin üzerine elle siyah kutu çizilir.
/// Buradan dönen jpeg'de kutuların altındaki pikseller kalmaz.
/// </summary>
class RedactDialog : Form
{
    /// <summary>
    /// A copy made in the constructor, so the caller's image is never changed; it is disposed on
    /// FormClosed.
    /// </summary>
    private readonly Bitmap img;
    /// <summary>
    /// Kept in source-image pixels and in the order they were drawn, because undo removes the last
    /// one.
    /// </summary>
    private readonly List<Rectangle> boxes = new List<Rectangle>();
    private readonly CanvasPanel view;
    private readonly CheckBox chk;
    private readonly Button bAdd, bUndo;
    /// <summary>
    /// Has a value only between a left press inside the image and the release; dragNow is the
    /// preview-space rectangle shown meanwhile.
    /// </summary>
    private Point? dragFrom;
    private Rectangle dragNow;
    /// <summary>
    /// Stays null unless Add produced an encoded image.
    /// </summary>
    public byte[] Jpeg { get; private set; }
    public int BoxCount { get { return boxes.Count; } }

    public RedactDialog(Image src)
    {
        img = new Bitmap(src);
        Text = "Görseli hazırlayın – hasta bilgilerini karalayın";
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        Font = new Font(U.FontName, U.FontSize);
        // Automatic scaling is off; every size below is given explicitly through U.P.
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Bg;
        ClientSize = new Size(U.P(900), U.P(660));
        MinimumSize = new Size(U.P(560), U.P(420));

        var hint = new Label
        {
            Dock = DockStyle.Top,
            Height = U.P(64),
            Padding = new Padding(U.P(18), U.P(10), U.P(18), 0),
            ForeColor = Theme.Text,
            Text = "Fareyle sürükleyerek hasta adı, TC, telefon, reçete ve ilaç bilgisi olan her yeri siyah kutuyla kapatın. Bu görsel ObmeRex ekibine gidecek; kapatılmayan bilgiler görünür.",
        };

        view = new CanvasPanel
        {
            Dock = DockStyle.Fill,
            BackColor = Theme.Mix(Theme.Bg, Color.Black, Theme.Dark ? 0.25f : 0.06f),
            Cursor = Cursors.Cross,
        };
        view.Paint += PaintView;
        view.MouseDown += (s, e) =>
        {
            if (e.Button != MouseButtons.Left) return;
            // A drag can start only on the drawn image, not in the margin; its end may fall
            // outside, because AddBox clips it.
            if (Fit().Contains(e.Location)) { dragFrom = e.Location; dragNow = Rectangle.Empty; }
        };
        view.MouseMove += (s, e) =>
        {
            if (!dragFrom.HasValue) return;
            // Norm makes the rectangle valid whichever way the user drags.
            dragNow = Norm(dragFrom.Value, e.Location);
            view.Invalidate();
        };
        view.MouseUp += (s, e) =>
        {
            if (!dragFrom.HasValue) return;
            var norm = Norm(dragFrom.Value, e.Location);
            // The drag state is cleared before AddBox, so the repaint it triggers no longer shows
            // the preview rectangle.
            dragFrom = null; dragNow = Rectangle.Empty;
            // Önizleme koordinatlarını kaynak görselin koordinatlarına çevir.
            var f = Fit();
            // This is the inverse of the preview scale: a 2000-wide image shown 1000 wide gives k
            // = 2, so preview x 110 with f.X 10 becomes source x 200; Ceiling keeps truncation
            // from shrinking the box.
            double k = (double)img.Width / f.Width;
            AddBox(new Rectangle(
                (int)((norm.X - f.X) * k), (int)((norm.Y - f.Y) * k),
                (int)Math.Ceiling(norm.Width * k), (int)Math.Ceiling(norm.Height * k)));
        };

        var bar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = U.P(108),
            Width = ClientSize.Width,
            BackColor = Theme.Card,
        };
        bar.Paint += (s, e) =>
        {
            using (var p = new Pen(Theme.StrokeSoft))
                e.Graphics.DrawLine(p, 0, 0, bar.Width, 0);
        };

        chk = new CheckBox
        {
            Left = U.P(18), Top = U.P(12),
            Width = ClientSize.Width - U.P(36), Height = U.P(28),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
            Text = "Görselde hasta adı, TC, telefon, reçete ya da ilaç bilgisi kalmadı – hepsini karaladım.",
        };
        bAdd = U.Btn("Ekle", U.Accent);
        bAdd.Size = new Size(U.P(120), U.P(40));
        bAdd.Enabled = false;
        var bCancel = U.Btn("Vazgeç");
        bCancel.Size = new Size(U.P(100), U.P(40));
        bCancel.DialogResult = DialogResult.Cancel;
        bUndo = U.Btn("Son kutuyu geri al");
        bUndo.Size = new Size(U.P(170), U.P(40));
        bUndo.Enabled = false;
        // Add is placed against the right edge, with Cancel 10 to its left; both are anchored
        // right so they follow resizing.
        bAdd.Location = new Point(ClientSize.Width - U.P(18) - bAdd.Width, U.P(54));
        bAdd.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        bCancel.Location = new Point(bAdd.Left - U.P(10) - bCancel.Width, U.P(54));
        bCancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        bUndo.Location = new Point(U.P(18), U.P(54));
        bar.Controls.AddRange(new Control[] { chk, bUndo, bCancel, bAdd });
        // view is added first so that, in WinForms docking order, the Top hint and the Bottom bar
        // claim their edges and Fill takes the rest.
        Controls.Add(view);
        Controls.Add(bar);
        Controls.Add(hint);
        CancelButton = bCancel;

        // Add is enabled exactly while the confirmation is checked.
        chk.CheckedChanged += (s, e) => bAdd.Enabled = chk.Checked;
        bUndo.Click += (s, e) =>
        {
            if (boxes.Count > 0) boxes.RemoveAt(boxes.Count - 1);
            // Undo disables itself once no boxes are left.
            bUndo.Enabled = boxes.Count > 0; view.Invalidate();
        };
        bAdd.Click += (s, e) =>
        {
            if (!chk.Checked) return;
            // The redacted bitmap is disposed after encoding; img itself keeps no boxes, so the
            // user can keep editing if encoding fails.
            using (var red = Gorsel.Redact(img, boxes))
                Jpeg = Gorsel.ToJpeg(red, 665600);
            // A null from ToJpeg is reported as the image being too big, and the dialog stays
            // open.
            if (Jpeg == null)
            {
                MessageBox.Show(this, "Görsel çok büyük; daha küçük bir ekran görüntüsü seçin.",
                    Text, MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        };
        FormClosed += (s, e) => img.Dispose();
        Theme.Apply(this);
    }

    /// <summary>
    /// (50,80) and (20,30) give left 20, top 30, right 50, bottom 80.
    /// </summary>
    private static Rectangle Norm(Point a, Point b)
    {
        return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y),
                                  Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
    }

    /// <summary>Görselin önizlemede çizildiği alan: büyütülmeden sığdırılır ve ortalanır.</summary>
    private Rectangle Fit()
    {
        var area = view.ClientRectangle;
        area.Inflate(-U.P(12), -U.P(12));
        // k is capped at 1, so small images are never enlarged: an 876x500 area and a 2000x1000
        // image give k = 0.438, so the preview is 876x438, centred 31 down.
        double k = Math.Min(1.0, Math.Min((double)area.Width / img.Width, (double)area.Height / img.Height));
        int w = Math.Max(1, (int)(img.Width * k)), h = Math.Max(1, (int)(img.Height * k));
        return new Rectangle(area.X + (area.Width - w) / 2, area.Y + (area.Height - h) / 2, w, h);
    }

    /// <summary>Kaynak görsel koordinatında bir kutu ekler.</summary>
    public void AddBox(Rectangle r)
    {
        // Clips the box to the image and drops any box under 3 pixels wide or high, so a plain
        // click adds nothing.
        r.Intersect(new Rectangle(0, 0, img.Width, img.Height));
        if (r.Width < 3 || r.Height < 3) return;
        boxes.Add(r);
        bUndo.Enabled = true;
        view.Invalidate();
    }

    private void PaintView(object sender, PaintEventArgs e)
    {
        var g = e.Graphics;
        var f = Fit();
        // k maps source boxes back onto the preview, the reverse of the mouse-up conversion.
        double k = (double)f.Width / img.Width;
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        g.DrawImage(img, f);
        foreach (var r in boxes)
            g.FillRectangle(Brushes.Black,
                (float)(f.X + r.X * k), (float)(f.Y + r.Y * k),
                (float)(r.Width * k), (float)(r.Height * k));
        // A drag with zero width is not drawn.
        if (dragNow.Width > 0)
            using (var fill = new SolidBrush(Color.FromArgb(150, 0, 0, 0)))
            using (var pen = new Pen(U.Accent, 2))
            { g.FillRectangle(fill, dragNow); g.DrawRectangle(pen, dragNow); }
    }
}

/// <summary>
/// Bir görseli ekrana sığan, boyutlandırılabilir küçük bir pencerede gösterir;
/// pencere kapanınca görseli bırakır.
/// </summary>
class ImageViewer : Form
{
    public ImageViewer(Image im)
    {
        Text = "Görsel";
        FormBorderStyle = FormBorderStyle.Sizable;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        var area = Screen.FromPoint(Cursor.Position).WorkingArea;
        // Fits the image plus a 24 margin, capped at the working area of the screen under the
        // cursor minus 80.
        ClientSize = new Size(Math.Min(im.Width + 24, area.Width - 80), Math.Min(im.Height + 24, area.Height - 80));
        var pb = new PictureBox
        {
            Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom,
            Image = im, BackColor = Theme.Bg,
        };
        Controls.Add(pb);
        // The viewer takes ownership of im; detaching it first keeps the PictureBox from painting
        // a disposed image.
        FormClosed += (s, e) => { pb.Image = null; im.Dispose(); };
        Theme.Apply(this);
    }
}
