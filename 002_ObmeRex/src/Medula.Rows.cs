using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Drawing;


internal static partial class Medula
{
    public static List<Row> Latest(IEnumerable<Row> rows)
    {
        // A missing purchase date ranks as oldest, and a missing next date sorts last.
        return rows.GroupBy(r => U.Norm(r.Drug))
                   .Select(g => g.OrderByDescending(r => r.Bought ?? DateTime.MinValue).First())
                   .OrderBy(r => r.Next ?? DateTime.MaxValue)
                   .ToList();
    }

    // Yazılacak satırlar: rapor işlenmiş olanlar + raporlu ilaçlardan henüz verilmemiş olanlar.
    // Her ilacın en güncel durumu esas alınır.
    public static List<Row> Kaydedilecek(List<Row> rows)
    {
        var rap = new HashSet<string>(
            rows.Where(r => r.Report.Length > 0).Select(r => U.Norm(r.Drug)));
        return Latest(rows)
                   .Where(r => r.Report.Length > 0 || (rap.Contains(U.Norm(r.Drug))
                        && string.IsNullOrEmpty(r.Given)))
                   .ToList();
    }

    // Hastanın pencerede görünen tüm ilaçlarına göre imza
    public static string Signature(Page p)
    {
        var sb = new StringBuilder(p.Tc + "|" + p.Name);
        foreach (var r in p.Rows)
            sb.Append("|").Append(r.Drug)
              .Append(r.Bought.HasValue ? r.Bought.Value.ToString("yyyyMMdd") : "")
              .Append(r.Report);
        return sb.ToString();
    }

    // Alımlar arası aralık: satırdan (sonraki tarih − alım tarihi); okunamıyorsa 30
    public static int Interval(Row r)
    {
        if (r.Bought.HasValue && r.Next.HasValue)
        {
            // Days are truncated; a result below one, such as a next date on or before purchase,
            // falls back to 30.
            int d = (int)(r.Next.Value - r.Bought.Value).TotalDays;
            if (d >= 1) return d;
        }
        return 30;
    }

    // Son alım tarihi; yoksa sonraki tarihten 30 gün önce, o da yoksa bugün
    public static DateTime LastDate(Row r)
    {
        if (r.Bought.HasValue) return r.Bought.Value;
        if (r.Next.HasValue) return r.Next.Value.AddDays(-30);
        return DateTime.Today;
    }
    public static List<OrderDrug> OrderRowsIn(IntPtr top, uint timeout)
    {
        var all = new List<OrderDrug>();
        if (top == IntPtr.Zero) return all;
        var hosts = new List<IntPtr>();
        var docs = Docs(timeout, top, hosts);
        for (int i = 0; i < docs.Count; i++)
        {
            RECT ru;
            // Docs fills hosts in step, so hosts[i] is the window holding docs[i].
            if (!IsWindowVisible(hosts[i]) || !GetWindowRect(hosts[i], out ru)) continue;
            var host = Rectangle.FromLTRB(ru.L, ru.T, ru.R, ru.B);
            try
            {
                all.AddRange(OrderRowsDocumentIn(docs[i], host.Location, host,
                    0, HostScale(hosts[i], docs[i]), hosts[i]));
            }
            catch { }
        }
        // Hiçbir belgeden satır çıkmadıysa Krom yoluyla okunur.
        if (all.Count == 0)
        {
            try { if (Krom.Eligible(top)) all.AddRange(Krom.OrderRows(top)); }
            catch { }
        }
        // Aynı ilaç aynı konumda iki kez girse bile bir satır kalsın
        return all.GroupBy(x => x.Barcode + "|" + x.Bounds.Y).Select(g => g.First()).ToList();
    }

    // Host ölçeği: sistem DPI'sının pencere DPI'sına oranı, sayfanın
    // deviceXDPI/logicalXDPI oranıyla çarpılır; makul aralık dışındaysa 1.
    static double HostScale(IntPtr host, dynamic document)
    {
        double s = 1.0;
        try
        {
            uint dpi = GetDpiForWindow(host);
            if (dpi > 0)
                using (var g = Graphics.FromHwnd(IntPtr.Zero)) s = g.DpiX / dpi;
        }
        catch { }
        try
        {
            var scr = document.parentWindow.screen;
            // Example: system 96 DPI over window 144 DPI gives 0.667, page device 144 over logical
            // 96 gives 1.5, product 1.0.
            double j = (int)scr.deviceXDPI
                     / (double)(int)scr.logicalXDPI;
            if (j > 0.2 && j < 5) s *= j;
        }
        catch { }
        return (s > 0.2 && s < 5) ? s : 1.0;
    }
    public static List<OrderDrug> OrderRowsDocument(object document, Point origin, Rectangle clip)
    { return OrderRowsDocumentIn(document, origin, clip, 0, 1.0, IntPtr.Zero); }
    public static List<OrderDrug> OrderRowsDocument(object document, Point origin, Rectangle clip, double scale)
    { return OrderRowsDocumentIn(document, origin, clip, 0, scale, IntPtr.Zero); }
    private static int Px(object css, double k)
    { return (int)Math.Round(Convert.ToDouble(css) * k); }
}
