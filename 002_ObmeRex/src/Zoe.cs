using System;
using System.Drawing;
using System.Drawing.Drawing2D;

// Asistan Zoe: beyaz kedi, ObmeRex tasmalı.
static class Zoe
{
    /// <summary>Zoe'nin yüzü, size × size piksel, saydam zeminde.</summary>
    public static Image Bmp(int size)
    {
        var bmp = new Bitmap(size, size, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            float n = size;
            Func<float, float, PointF> P = (x, y) => new PointF(x * n, y * n);
            var hat = Color.FromArgb(150, 160, 176);
            using (var kenar = new Pen(hat, Math.Max(1f, n / 36f)))
            using (var beyaz = new SolidBrush(Color.White))
            using (var pembe = new SolidBrush(Color.FromArgb(246, 170, 186)))
            {
                // kulaklar
                PointF[] sol = { P(.14f, .46f), P(.20f, .06f), P(.46f, .26f) }, sag = { P(.86f, .46f), P(.80f, .06f), P(.54f, .26f) };
                g.FillPolygon(beyaz, sol); g.DrawPolygon(kenar, sol);
                g.FillPolygon(beyaz, sag); g.DrawPolygon(kenar, sag);
                g.FillPolygon(pembe, new[] { P(.22f, .34f), P(.24f, .16f), P(.37f, .27f) });
                g.FillPolygon(pembe, new[] { P(.78f, .34f), P(.76f, .16f), P(.63f, .27f) });
                // baş
                var bas = new RectangleF(.12f * n, .20f * n, .76f * n, .66f * n);
                g.FillEllipse(beyaz, bas); g.DrawEllipse(kenar, bas);
                // tasma (vurgu renginde) ve altın künye
                using (var tasma = new Pen(U.Accent, n * .07f))
                    g.DrawArc(tasma, new RectangleF(.17f * n, .26f * n, .66f * n, .58f * n), 45, 90);
                using (var kunye = new SolidBrush(Color.FromArgb(242, 166, 40)))
                    g.FillEllipse(kunye, .44f * n, .82f * n, .12f * n, .12f * n);
            }
            // gözler, burun, bıyıklar
            using (var goz = new SolidBrush(Color.FromArgb(64, 150, 120)))
            using (var bebek = new SolidBrush(Color.FromArgb(24, 30, 40)))
            {
                g.FillEllipse(goz, .30f * n, .44f * n, .12f * n, .14f * n);
                g.FillEllipse(goz, .58f * n, .44f * n, .12f * n, .14f * n);
                g.FillEllipse(bebek, .345f * n, .455f * n, .03f * n, .12f * n);
                g.FillEllipse(bebek, .625f * n, .455f * n, .03f * n, .12f * n);
            }
            using (var burun = new SolidBrush(Color.FromArgb(236, 130, 150)))
                g.FillPolygon(burun, new[] { P(.46f, .62f), P(.54f, .62f), P(.50f, .67f) });
            using (var biyik = new Pen(Color.FromArgb(170, 178, 190), Math.Max(1f, n / 60f)))
            {
                g.DrawLine(biyik, P(.40f, .68f), P(.06f, .62f)); g.DrawLine(biyik, P(.40f, .70f), P(.07f, .73f));
                g.DrawLine(biyik, P(.60f, .68f), P(.94f, .62f)); g.DrawLine(biyik, P(.60f, .70f), P(.93f, .73f));
            }
        }
        return bmp;
    }
}
