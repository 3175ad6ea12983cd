using System;
using System.Linq;
using Xunit;

// Bekleyen ilaçlar (MainForm.Bekleyen.cs) ve eczane görevleri (MainForm.Gorevler.cs).
public class BekleyenTests
{
    const char GS = '\u001d';

    static void Ana(Db db, Action<MainForm> is_)
    {
        bool demo = AppInfo.Demo;
        AppInfo.Demo = true;
        try
        {
            using (var f = new MainForm(db, true)) is_(f);
        }
        finally { AppInfo.Demo = demo; }
    }

    static Db Veri(out Customer c)
    {
        var db = new Db();
        c = new Customer { id = "h1", name = "Ayşe Yılmaz" };
        db.customers.Add(c);
        return db;
    }

    static string Kutu(string seri) { return "0108699000000017" + "21" + seri + GS + "17301231" + "10" + "P1"; }

    [Fact]
    public void PendingGoesWaitingArrivedGiven()
    {
        Customer c; var db = Veri(out c);
        Ana(db, f =>
        {
            var x = f.BekleyenEkle(c, null, "siparis", "Lantus Solostar", 2, "", null, null);
            Assert.Equal("bekliyor", x.status);
            f.BekleyenGeldi(x);
            Assert.Equal("geldi", x.status);
            Assert.NotNull(x.arrived);
            Assert.Null(x.done);
            f.BekleyenVerildi(x, null);
            Assert.NotNull(x.done);

            // Listede olmayan hasta yazılan addan açılır; reçete gelince kapanır.
            var r = f.BekleyenEkle(null, "Mehmet Kaya", "recete", "Xalatan", 1, "", null, null);
            Assert.Equal("Mehmet Kaya", db.customers.Single(m => m.id == r.customerId).name);
            f.BekleyenGeldi(r);
            Assert.NotNull(r.done);
        });
    }

    [Fact]
    public void EmanetGivenWithTwoCodesKeepsThemAndRefusesTheSameBoxAgain()
    {
        Customer c; var db = Veri(out c);
        Ana(db, f =>
        {
            var x = f.BekleyenEkle(c, null, "emanet", "Parol 500 mg", 2, "", null, null);
            using (var dlg = new EmanetVerDialog(db, x))
            {
                dlg.Okut(Kutu("A1"));
                dlg.Okut(Kutu("A2"));
                f.BekleyenVerildi(x, dlg.Kodlar);
            }
            Assert.Equal(new[] { "A1", "A2" }, db.emanetKodlar.Select(k => k.seri));
            Assert.All(db.emanetKodlar, k => Assert.Equal(x.id, k.pendingId));

            var y = f.BekleyenEkle(c, null, "emanet", "Parol 500 mg", 1, "", null, null);
            using (var dlg = new EmanetVerDialog(db, y))
            {
                dlg.Okut(Kutu("A1"));
                Assert.Empty(dlg.Kodlar);
            }
        });
    }

    [Fact]
    public void PendingAlarmNotifiesOnce()
    {
        Customer c; var db = Veri(out c);
        Ana(db, f =>
        {
            var saat = DateTime.Today.AddHours(10);
            var x = f.BekleyenEkle(c, null, "siparis", "Janumet", 1, "", null, saat);
            Assert.Equal(0, f.BekleyenAlarm(saat.AddMinutes(-1)));
            Assert.Equal(1, f.BekleyenAlarm(saat));
            Assert.True(x.notified);
            Assert.Equal(0, f.BekleyenAlarm(saat.AddMinutes(5)));
        });
    }

    [Fact]
    public void ChoreDoneTodayShowsDoneAndUndoRestoresIt()
    {
        var db = new Db();
        Ana(db, f =>
        {
            // Örnek görevler açılışta kuruldu.
            var g = db.gorevler.First(x => x.siklik == "gun");
            Assert.Equal("bugün", Gorevler.DurumYazi(g, DateTime.Today));
            f.GorevYapildi(g, DateTime.Today);
            Assert.StartsWith("✓ yapıldı", Gorevler.DurumYazi(g, DateTime.Today));
            f.GorevGeriAl(g);
            Assert.Equal("bugün", Gorevler.DurumYazi(g, DateTime.Today));
        });
    }

    [Fact]
    public void ChoreWithEmptyNameIsRefused()
    {
        var db = new Db();
        Ana(db, f =>
        {
            int n = db.gorevler.Count;
            Assert.NotNull(f.GorevKaydet(null, "  ", "gun", 0, null));
            Assert.Equal(n, db.gorevler.Count);
        });
    }

    [Fact]
    public void TimedChoreIsNotifiedOnceAtItsHour()
    {
        var db = new Db();
        Ana(db, f =>
        {
            Assert.Null(f.GorevKaydet(null, "Buzdolabı sıcaklığı", "gun", 0, "18:00"));
            var saat = DateTime.Today.AddHours(18);
            Assert.Empty(f.GorevBildir(saat.AddMinutes(-1)));
            Assert.Equal("Buzdolabı sıcaklığı", f.GorevBildir(saat).Single().ad);
            Assert.Empty(f.GorevBildir(saat.AddMinutes(30)));
        });
    }
}
