using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Xunit;

// Reçete ekranı: ⏰ Hatırlat notu, sepet satırlarından eksik listesi, ekrandan "Borca yaz" için öğrenme.
public class ReceteTests : IDisposable
{
    static MainForm Ana(Db db) { AppInfo.Demo = true; return new MainForm(db, true); }
    public void Dispose() { AppInfo.Demo = false; }

    // CONCOR'un günü 5 gün sonra, PAROL bugün verilebilir.
    static Medula.Rx Recete()
    {
        Func<int, string> g = n => DateTime.Today.AddDays(n).ToString("dd.MM.yyyy");
        return Medula.ParseRxHtml(
            "<table><tr><td>Reçete Sahibi Adı/Soy.</td><td>AYŞE YILMAZ</td></tr>" +
            "<tr><td>Reçete Sahibi T.C.</td><td><input value=\"10000000078\"></td></tr>" +
            "<tr><td>E-Reçete No</td><td>2ABC123</td></tr></table>" +
            "<table><tr><th>Barkod</th><th>İlaç Adı</th><th>Adet</th><th>Stk/Raf</th><th>Verilebileceği Tarih</th></tr>" +
            "<tr><td>8699536090115</td><td>CONCOR 5 MG 30 TABLET</td><td>1</td><td>2</td><td>" + g(5) + "</td></tr>" +
            "<tr><td>8680000000024</td><td>PAROL 500 MG</td><td>1</td><td>9</td><td>" + g(0) + "</td></tr></table>");
    }

    [Fact]
    public void Hatirlat_NotDrugsNotYetDue_DateFromNextDay()
    {
        var db = new Db();
        db.customers.Add(new Customer { id = "a", name = "Ayşe Yılmaz", medulaTc = "10000000078" });
        using (var f = Ana(db))
        {
            var rx = Recete();
            var simdi = DateTime.Today.AddHours(10).AddMinutes(30);
            Assert.Equal(DateTime.Today.AddDays(5).AddHours(10).AddMinutes(30), MainForm.HatirlatGunu(rx, simdi));
            var n = f.HatirlatKaydet(rx, MainForm.HatirlatGunu(rx, simdi));
            Assert.Same(n, db.notes.Single());
            Assert.Equal(DateTime.Today.AddDays(5).ToString("yyyy-MM-dd") + "T10:30", n.remindAt);
            Assert.Equal("a", n.customerId);
            Assert.Equal("⏰ Reçeteyi yeniden girin: Ayşe Yılmaz · Reçete no 2ABC123\nGünü gelmeyen ilaçlar: CONCOR 5 MG 30 TABLET (" + DateTime.Today.AddDays(5).ToString("dd.MM.yyyy") + ")", n.text);
        }
    }

    [Fact]
    public void Sepet_RowsAtOrBelowShortageMax_NoDuplicates_OffAddsNothing()
    {
        var db = new Db();
        db.settings.shortageMax = 2;
        using (var f = Ana(db))
        {
            Func<string, string, int, OrderDrug> d = (ad, bc, stok) => new OrderDrug { Name = ad, Barcode = bc, Stock = stok, Bounds = new Rectangle(10, 10, 20, 20) };
            Assert.Equal(1, f.EksikEkle(new List<OrderDrug> { d("CONCOR 5 MG", "8699536090115", 1), d("PAROL 500 MG", "8680000000024", 3) }));
            Assert.Equal(0, f.EksikEkle(new List<OrderDrug> { d("CONCOR 5 MG", "8699536090115", 0) }));
            var s = db.shortage.Single();
            Assert.Equal(new object[] { "CONCOR 5 MG", "8699536090115", 0, "eksik" }, new object[] { s.drug, s.barcode, s.stock, s.status });
            // Gelen ilaç yeniden azalırsa yeni satır olur; kapalıyken hiçbir şey eklenmez.
            f.EksikIsaretle(s, true);
            Assert.Equal(1, f.EksikEkle(new List<OrderDrug> { d("CONCOR 5 MG", "8699536090115", 1) }));
            db.settings.shortageOff = true;
            Assert.Equal(0, f.EksikEkle(new List<OrderDrug> { d("LANTUS", "8680000000031", 0) }));
            Assert.Equal(2, db.shortage.Count);
        }
    }

    // Otomasyon ekranı: "Hasta" ve "Toplam" etiketlerinin sağında ad ve tutar.
    static List<ScreenLearner.Ctl> Ekran(string ad, string tutar)
    {
        return new List<ScreenLearner.Ctl>
        {
            new ScreenLearner.Ctl { Text = "Hasta", Rect = new Rectangle(10, 10, 60, 20) },
            new ScreenLearner.Ctl { Text = ad, Rect = new Rectangle(80, 10, 200, 20) },
            new ScreenLearner.Ctl { Text = "Toplam", Rect = new Rectangle(10, 40, 60, 20) },
            new ScreenLearner.Ctl { Text = tutar, Rect = new Rectangle(80, 40, 100, 20) },
        };
    }

    [Fact]
    public void Ogrenme_AmountPlaceAfterNeedPatients_BorcaYazOpensPatientWithAmount()
    {
        var db = new Db();
        db.customers.Add(new Customer { id = "d", name = "Deniz Kaya" });
        using (var f = Ana(db))
        {
            var hastalar = new[] { "Ali Veli", "Ayşe Yılmaz", "Can Demir" };
            for (int i = 0; i < ScreenLearner.NeedPatients; i++)
            {
                Assert.Null(f.ogrenen.ActiveAmount("otm"));
                decimal t = 10m + i;
                f.EkranOgren("otm", Ekran(hastalar[i], t + ",50"), new Medula.Rx { Owner = hastalar[i], PatientTotal = t + 0.5m });
            }
            Assert.Equal("Toplam|sağ", f.ogrenen.ActiveAmount("otm"));
            Assert.Equal("Hasta|sağ", f.ogrenen.Active("otm"));

            // Medula kapalı: ad ve tutar öğrenilen yerden; ilk tutar eczacıya sorulur.
            int soru = 0;
            decimal? v;
            var c = f.EkrandanBorc("otm", Ekran("Deniz Kaya", "55,18"), null, x => { soru++; return true; }, out v);
            Assert.Same(db.customers[0], c);
            Assert.Same(c, f.secili);
            Assert.Equal(55.18m, v);
            f.EkrandanBorc("otm", Ekran("Deniz Kaya", "12,00"), null, x => { soru++; return true; }, out v);
            Assert.Equal(1, soru);
        }
    }
}
