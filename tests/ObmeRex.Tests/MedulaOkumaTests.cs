using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Xunit;

// Medula okuma: okuma döngüsünün sayfa işleyicisi, kayıtlı bir Medula sayfasıyla (data/).
public class MedulaOkumaTests : IDisposable
{
    static MainForm Ana(Db db) { AppInfo.Demo = true; return new MainForm(db, true); }
    public void Dispose() { AppInfo.Demo = false; }

    // AYŞE YILMAZ, TC 10000000078: CONCOR raporlu (01.03.2026 → 31.03.2026), LANTUS raporsuz.
    static Medula.Page Sayfa()
    {
        return Medula.ParseHtml(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "medula-ilac-listesi.html")));
    }

    static void Kapat(MainForm f)
    {
        foreach (System.Windows.Forms.Form p in new System.Windows.Forms.Form[] { f.medulaKart, f.medulaUyari, f.medulaSoru }) if (p != null) p.Close();
    }

    [Fact]
    public void NewReportedDrugBecomesReminder_UndoRemovesIt()
    {
        var db = new Db();
        using (var f = Ana(db))
        {
            f.MedulaSayfa(Sayfa());
            var c = db.customers.Single();
            Assert.Equal(new object[] { "Ayşe Yılmaz", "10000000078", "1960-05-12" }, new object[] { c.name, c.medulaTc, c.birthDate });
            var r = db.reminders.Single();
            Assert.Equal(new object[] { c.id, "CONCOR 5 MG 30 TABLET", 30, "2026-03-01", "Rapor: 12345", true },
                new object[] { r.customerId, r.drug, r.intervalDays, r.lastDate, r.note, r.raporlu });
            Assert.NotNull(f.medulaKart);
            // İmleç kartın yazısına (çerçevesine değil) gelince süresi durur, kart açık kalır.
            var satir = f.medulaKart.Controls[0].Controls[0].Controls[0];
            typeof(System.Windows.Forms.Control).GetMethod("OnMouseEnter", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(satir, new object[] { EventArgs.Empty });
            Assert.False(((System.Windows.Forms.Timer)typeof(InfoCard).GetField("life", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(f.medulaKart)).Enabled);
            var log = db.autoLog.Single();
            Assert.True(log.customerCreated);
            Kapat(f);

            f.MedulaGeriAl(log);
            Assert.Empty(db.reminders);
            Assert.Empty(db.customers);
            Assert.True(log.undone);
        }
    }

    [Fact]
    public void SamePageTwiceAddsNothing_UndoRestoresUpdatedReminder()
    {
        var db = new Db();
        db.customers.Add(new Customer { id = "a", name = "Ayşe Yılmaz", medulaTc = "10000000078" });
        db.reminders.Add(new Reminder { id = "r1", customerId = "a", drug = "CONCOR 5 MG", intervalDays = 28, lastDate = "2026-01-30", history = new List<string>() });
        using (var f = Ana(db))
        {
            f.MedulaSayfa(Sayfa());
            f.MedulaSayfa(Sayfa());
            var r = db.reminders.Single();
            Assert.Equal(new object[] { "2026-03-01", 30, "2026-01-30" }, new object[] { r.lastDate, r.intervalDays, r.history.Single() });
            Assert.Single(db.autoLog);
            Kapat(f);
        }
        // Yeni oturumda aynı sayfa: değişen bir şey yok, kayıt da yok.
        using (var f = Ana(db))
        {
            f.MedulaSayfa(Sayfa());
            Assert.Single(db.autoLog);
            Kapat(f);
            f.MedulaGeriAl(db.autoLog.Single());
            var r = db.reminders.Single();
            Assert.Equal(new object[] { "r1", "2026-01-30", 28 }, new object[] { r.id, r.lastDate, r.intervalDays });
            Assert.Single(db.customers);
        }
    }

    [Fact]
    public void UnsureNameAsksOnce_ChoiceGetsTheReminders()
    {
        var db = new Db();
        db.customers.Add(new Customer { id = "a", name = "Ayşe Yılmaz", phone = "05321234567" });
        using (var f = Ana(db))
        {
            f.MedulaSayfa(Sayfa());
            var soru = f.medulaSoru;
            Assert.NotNull(soru);
            Assert.Empty(db.reminders);
            Assert.Single(db.customers);
            soru.Secim = 0;
            soru.Close();
            Assert.Equal("a", db.reminders.Single().customerId);
            Assert.Equal("10000000078", db.customers.Single().medulaTc);
            Kapat(f);
        }
    }

    [Fact]
    public void AlertNoteRaisesAlertPopup_UnlessOff()
    {
        var db = new Db();
        db.customers.Add(new Customer { id = "a", name = "Ayşe Yılmaz", medulaTc = "10000000078", alert = "Penisilin alerjisi var" });
        using (var f = Ana(db))
        {
            f.MedulaSayfa(Sayfa());
            Assert.NotNull(f.medulaUyari);
            Kapat(f);
        }
        db.settings.alertPopupOff = true;
        db.settings.cardOff = true;
        using (var f = Ana(db))
        {
            f.MedulaSayfa(Sayfa());
            Assert.Null(f.medulaUyari);
            Assert.Null(f.medulaKart);
        }
    }

    [Fact]
    public void ImportDialogsCheckedRowsBecomeReminders()
    {
        var db = new Db();
        var pg = Sayfa();
        using (var f = Ana(db))
        using (var dlg = new MedulaImportDialog(pg, Medula.Latest(pg.Rows), db.customers, Kisi.Esle(db.customers, pg.Name, pg.Tc, Kisi.Dogum(pg), ""), db.settings))
        {
            var c = f.MedulaAktar(pg, dlg.CustomerId, dlg.NewName, dlg.CheckedRows);
            Assert.Equal("Ayşe Yılmaz", c.name);
            Assert.Equal(new[] { "CONCOR 5 MG 30 TABLET" }, db.reminders.Where(r => r.customerId == c.id).Select(r => r.drug));
            Assert.True(db.autoLog.Single().customerCreated);
        }
    }
}
