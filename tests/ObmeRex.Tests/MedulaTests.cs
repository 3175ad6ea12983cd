using System;
using System.Collections.Generic;
using System.Drawing;
using Xunit;

public class MedulaTests
{
    // Medula "Hasta İlaç Bilgileri": kişi bilgileri ve ilaç listesi tablosu
    const string IlacListesi =
        "<html><body><table><tr><td>T.C. Kimlik Numarası</td><td>:</td><td>10000000078</td></tr>" +
        "<tr><td>Adı / Soyadı</td><td>:</td><td>AYŞE YILMAZ</td></tr></table>" +
        "<table id=\"form1:tableExKisiIlacList\">" +
        "<tr><th>Reçete No</th><th>İlaç Adı</th><th>İlaç Alım Tarihi</th><th>Verilebileceği Tarih</th><th>Rapor</th><th>Adet</th></tr>" +
        "<tr><td>2ABC123</td><td>CONCOR 5 MG 30 TABLET (8699536090115)</td><td>01.03.2026</td><td>31.03.2026</td><td>12345</td><td>2 Kutu</td></tr>" +
        "<tr><td>2ABC124</td><td>LANTUS 100 IU</td><td>05.03.2026</td><td>04.04.2026</td><td>-</td><td>1</td></tr>" +
        "</table></body></html>";

    static void IkiSatir(Medula.Page p)
    {
        Assert.Equal(2, p.Rows.Count);
        var a = p.Rows[0];
        Assert.Equal(new object[] { "2ABC123", "CONCOR 5 MG 30 TABLET", "8699536090115", new DateTime(2026, 3, 1), new DateTime(2026, 3, 31), "12345", 2 },
            new object[] { a.RxNo, a.Drug, a.Barcode, a.Bought, a.Next, a.Report, a.Qty });
        var b = p.Rows[1];
        Assert.Equal(new object[] { "LANTUS 100 IU", new DateTime(2026, 3, 5), new DateTime(2026, 4, 4), "", 1 },
            new object[] { b.Drug, b.Bought, b.Next, b.Report, b.Qty });
    }

    [Fact]
    public void IlacListesiSayfasi_SatirlariVerir()
    {
        var p = Medula.ParseHtml(IlacListesi);
        Assert.Equal("10000000078", p.Tc);
        Assert.Equal("AYŞE YILMAZ", p.Name);
        IkiSatir(p);
    }

    [Fact]
    public void EkrandanOkunanSozcukler_AyniSatirlariVerir()
    {
        // Sütunlar: Reçete No 10, İlaç Adı 130, Alım 480, Verilebileceği 640, Rapor 860, Adet 960
        var words = new List<EkranOcr.Word>();
        Action<int, string[]> satir = (y, hucre) =>
        {
            int[] xs = { 10, 130, 480, 640, 860, 960 };
            for (int i = 0; i < hucre.Length; i++)
            {
                int x = xs[i];
                foreach (var t in hucre[i].Split(' '))
                {
                    words.Add(new EkranOcr.Word { Text = t, Rect = new Rectangle(x, y, t.Length * 8, 20) });
                    x += t.Length * 8 + 6;
                }
            }
        };
        satir(100, new[] { "Reçete No", "İlaç Adı", "İlaç Alım Tarihi", "Verilebileceği Tarih", "Rapor", "Adet" });
        satir(130, new[] { "2ABC123", "CONCOR 5 MG 30 TABLET (8699536090115)", "01.03.2026", "31.03.2026", "12345", "2" });
        satir(160, new[] { "2ABC124", "LANTUS 100 IU", "05.03.2026", "04.04.2026", "-", "1" });

        IkiSatir(Medula.ParseHtml(OcrSayfa.Html(words)));
    }

    [Fact]
    public void ReceteSayfasi_IlacVeBarkodlariVerir_AdiEczaneListesinden()
    {
        // Ad sütunu yok: ad barkoddan bulunur; listede olmayan barkod yalnız sayılır
        const string recete =
            "<table><tr><th>Barkod</th><th>Adet</th><th>Stk/Raf</th><th>Verilebileceği Tarih</th></tr>" +
            "<tr><td>8680000000017</td><td>1</td><td>2</td><td>10.04.2026</td></tr>" +
            "<tr><td>8680000000024</td><td>1</td><td>5</td><td>12.04.2026</td></tr></table>";
        Medula.EczaneBarkodlari = new Dictionary<string, string> { { "8680000000017", "ECZANE ILACI 10 MG" } };
        try
        {
            var rx = Medula.ParseRxHtml(recete);
            Assert.Equal(new[] { "ECZANE ILACI 10 MG" }, rx.Drugs);
            Assert.Equal(new[] { "8680000000017" }, rx.Barcodes);
            Assert.Equal(new int?[] { 2 }, rx.Stocks);
            Assert.Equal(new DateTime?[] { new DateTime(2026, 4, 10) }, rx.Nexts);
            Assert.Equal(new[] { 13 }, rx.Bilinmeyen);
        }
        finally { Medula.EczaneBarkodlari = null; }
    }

    [Fact]
    public void IlacTablosuOlmayanSayfa_SatirVermez()
    {
        var p = Medula.ParseHtml("<table><tr><th>Reçete No</th><th>Reçete Tarihi</th></tr>" +
            "<tr><td>2ABC123</td><td>01.03.2026</td></tr></table>");
        Assert.Empty(p.Rows);
    }
}
