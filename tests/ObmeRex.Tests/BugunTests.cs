using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

// Bugün panosu: panonun listeleri, açılış uyarıları, notlar ve miad, bir Db üzerine kurulan ana pencerede.
// Hatırlatma hesapları (Rem) bugünü kendisi aldığı için tarihler bugüne göre yazılır.
public class BugunTests : IDisposable
{
    static readonly DateTime Bugun = DateTime.Today;
    static string G(int gun) { return Bugun.AddDays(gun).ToString("yyyy-MM-dd"); }
    static MainForm Ana(Db db) { AppInfo.Demo = true; return new MainForm(db, true); }
    public void Dispose() { AppInfo.Demo = false; Local.Medula = true; }

    static Db Veri()
    {
        var db = new Db();
        db.settings.expiryWarn = 30;
        db.customers.Add(new Customer { id = "a", name = "Ayşe Kaya" });
        db.tx.Add(new Tx { id = "t1", customerId = "a", type = "borc", amount = 100, date = G(-40), created = G(-40) + " 10:00:00" });
        db.reminders.Add(new Reminder { id = "yakin", customerId = "a", drug = "ATOR 20 MG", intervalDays = 30, lastDate = G(-29) });
        db.reminders.Add(new Reminder { id = "uzak", customerId = "a", drug = "CONCOR 5 MG", intervalDays = 60, lastDate = G(0) });
        db.sozler.Add(new Soz { id = "s1", customerId = "a", created = G(-10), due = G(0), amount = 60 });
        db.expiry.Add(new Expiry { id = "e1", drug = "BEPANTHEN", expiry = G(20), qty = 1 });
        db.expiry.Add(new Expiry { id = "e2", drug = "OTRIVINE", expiry = G(45), qty = 1 });
        db.notes.Add(new Note { id = "n1", text = "Kasa sayımı", remindAt = Bugun.AddHours(-1).ToString("yyyy-MM-ddTHH:mm") });
        db.notes.Add(new Note { id = "n2", text = "Toplantı", remindAt = G(2) + "T14:00" });
        return db;
    }

    [Fact]
    public void BoardListsWhatIsDue()
    {
        var db = Veri();
        using (var f = Ana(db))
        {
            Assert.Equal(new[] { "yakin" }, f.PanoHatirlatmalar().Select(r => r.id));
            Assert.Equal("Bugün ödeyeceğini söyledi – " + U.Money(60), f.PanoOdemeler(Bugun).Single().Value);
            Assert.Equal(new[] { "e1" }, f.PanoMiad(Bugun).Select(x => x.id));
            Assert.Equal(new[] { "n1" }, f.PanoNotlar(DateTime.Now).Select(n => n.id));
        }
    }

    [Fact]
    public void LateInstalmentAndPendingAlarmOnBoard()
    {
        var db = Veri();
        db.plans.Add(new Plan { id = "p1", customerId = "a", items = new List<PlanItem> { new PlanItem { due = G(-3), amount = 50 }, new PlanItem { due = G(27), amount = 50 } } });
        db.pending.Add(new Pending { id = "b1", customerId = "a", drug = "LANTUS", notifyAt = Bugun.AddMinutes(-5).ToString("yyyy-MM-ddTHH:mm") });
        db.pending.Add(new Pending { id = "b2", customerId = "a", drug = "JANUMET", due = G(1) });
        using (var f = Ana(db))
        {
            Assert.Contains(f.PanoOdemeler(Bugun), kv => kv.Value == "Taksit 3 gün gecikti – " + U.Money(50));
            Assert.Equal(new[] { "b1" }, f.PanoBekleyenler(DateTime.Now).Select(x => x.id));
        }
    }

    [Fact]
    public void StartupTitlesFoldIntoOneSummary()
    {
        var db = Veri();
        db.settings.backupDir2 = @"E:\Yedek";
        db.settings.backup2LastOk = G(-10) + " 09:00";
        db.settings.hMedulaOk = G(-5) + " 09:00";
        Local.Medula = true;
        using (var f = Ana(db))
        {
            var l = f.Uyarilar(DateTime.Now);
            Assert.Equal("4 bildirim", Acilis.Ozet(l, false).Baslik);
            // pano ekrandaysa hepsi orada görünür
            Assert.Null(Acilis.Ozet(l, true));
            Local.Medula = false;
            db.settings.backup2LastOk = G(0) + " 09:00";
            Assert.Equal(new[] { "💊 İlaç hatırlatması", "⏳ Miad uyarısı" }, f.Uyarilar(DateTime.Now).Select(b => b.Baslik));
        }
    }

    [Fact]
    public void NoteNotifiesOnceWhenItsTimeComes()
    {
        var db = new Db();
        using (var f = Ana(db))
        {
            var simdi = DateTime.Now;
            var n = f.NotKaydet(null, "Depoyu ara", null, simdi.AddMinutes(1));
            Assert.Empty(f.NotBildir(simdi));
            Assert.Same(n, f.NotBildir(simdi.AddMinutes(2)).Single());
            Assert.Empty(f.NotBildir(simdi.AddMinutes(3)));
            // saati değişen not yeniden bildirilir
            f.NotKaydet(n, "Depoyu ara", null, simdi.AddMinutes(5));
            Assert.Single(f.NotBildir(simdi.AddMinutes(6)));
            f.NotSil(n);
            Assert.Empty(db.notes);
            Assert.Equal("Not silindi", db.audit.Last().action);
        }
    }

    [Fact]
    public void ExpiryFromBoxCodeAddedAndDone()
    {
        var db = new Db();
        db.barcodes["8699514090019"] = "PAROL 500 MG";
        using (var f = Ana(db))
        {
            var k = f.MiadKutu("0108699514090019" + "17" + Bugun.AddDays(10).ToString("yyMMdd") + "10ABC12\u001d21XYZ9");
            Assert.Equal(new[] { "PAROL 500 MG", "8699514090019", G(10) }, new[] { k.drug, k.barcode, k.expiry });
            Assert.Null(f.MiadKutu("rastgele"));
            var x = f.MiadEkle(k.drug, k.barcode, U.ToDate(k.expiry), 2, "");
            Assert.Same(x, f.PanoMiad(Bugun).Single());
            f.MiadYapildi(x);
            Assert.True(x.done);
            Assert.Empty(f.PanoMiad(Bugun));
        }
    }

    [Fact]
    public void StopAndResumeFollowUpThroughCalls()
    {
        var db = new Db();
        db.customers.Add(new Customer { id = "a", name = "Ayşe Kaya" });
        db.reminders.Add(new Reminder { id = "r", customerId = "a", drug = "ATOR 20 MG", intervalDays = 30, lastDate = G(-60), history = new List<string> { G(-90) } });
        using (var f = Ana(db))
        {
            Assert.Single(Uzak.Liste(db, Bugun, 7, false));
            f.AramaEkle(db.customers[0], "takip", Uzak.Birak, "");
            Assert.Empty(Uzak.Liste(db, Bugun, 7, false));
            Assert.Single(Uzak.Liste(db, Bugun, 7, true));
            // Demo kaydı diske yazmadığından iki arama aynı milisaniyeye düşebilir; kullanıcı ikisini ayrı anlarda kaydeder.
            System.Threading.Thread.Sleep(2);
            f.AramaEkle(db.customers[0], "takip", Uzak.Donus, "");
            Assert.Single(Uzak.Liste(db, Bugun, 7, false));
        }
    }

    [Fact]
    public void OpenedNoticeIsRead()
    {
        var db = new Db();
        var n = new Notice { id = "x", title = "Aynı hastanın iki kartı var", text = "..." };
        db.notices.Add(n);
        using (var f = Ana(db))
        {
            f.BildirimOkundu(n);
            Assert.True(n.read);
            Assert.Equal("Bildirim okundu", db.audit.Last().action);
        }
    }
}
