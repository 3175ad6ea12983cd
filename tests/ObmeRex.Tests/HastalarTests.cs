using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

// Hastalar bölümü: düğmelerin çağırdığı yöntemler, bir Db üzerine kurulan ana pencerede.
public class HastalarTests : IDisposable
{
    static MainForm Ana(Db db) { AppInfo.Demo = true; return new MainForm(db, true); }
    public void Dispose() { AppInfo.Demo = false; }

    static Db Iki()
    {
        var db = new Db();
        db.customers.Add(new Customer { id = "a", name = "Ayşe Kaya", phone = "05321234567" });
        db.customers.Add(new Customer { id = "b", name = "Ayse Kaya", phone = "05321234567" });
        db.tx.Add(new Tx { id = "t1", customerId = "a", type = "borc", amount = 100, date = "2026-11-01", created = "2026-11-01 10:00:00" });
        db.tx.Add(new Tx { id = "t2", customerId = "a", type = "odeme", amount = 30, date = "2026-11-05", created = "2026-11-05 10:00:00" });
        db.tx.Add(new Tx { id = "t3", customerId = "b", type = "borc", amount = 50, date = "2026-11-02", created = "2026-11-02 10:00:00" });
        db.reminders.Add(new Reminder { id = "r1", customerId = "a", drug = "ATOR 20 MG", intervalDays = 30, lastDate = "2026-11-01" });
        db.sozler.Add(new Soz { id = "s1", customerId = "a", created = "2026-11-06", due = "2026-12-30", amount = 70 });
        db.plans.Add(new Plan { id = "p1", customerId = "a", items = new List<PlanItem> { new PlanItem { due = "2026-12-30", amount = 70 } } });
        return db;
    }

    [Fact]
    public void NewPatientWithOpeningBalance()
    {
        var db = new Db();
        using (var f = Ana(db))
        {
            var c = new Customer { id = "n", name = "Mehmet Demir" };
            f.HastaEkle(c, 250.5m);
            Assert.Same(c, db.customers.Single());
            Assert.Equal(250.5m, f.Bakiye("n"));
            Assert.Equal("Hasta eklendi", db.audit.Last().action);
        }
    }

    [Fact]
    public void DeleteToTrashAndRestoreWhole()
    {
        var db = Iki();
        using (var f = Ana(db))
        {
            var a = db.customers[0];
            f.HastaSil(a);
            Assert.DoesNotContain(a, db.customers);
            Assert.DoesNotContain(db.tx, t => t.customerId == "a");
            Assert.Empty(db.reminders); Assert.Empty(db.sozler); Assert.Empty(db.plans);
            f.GeriAl(db.trash.Single());
            Assert.Contains(a, db.customers);
            Assert.Empty(db.trash);
            Assert.Equal(70m, f.Bakiye("a"));
            Assert.Single(db.reminders); Assert.Single(db.sozler); Assert.Single(db.plans);
        }
    }

    [Fact]
    public void MergeMovesMovementsAndPromises()
    {
        var db = Iki();
        db.reminders.Add(new Reminder { id = "r2", customerId = "b", drug = "ATOR 20 MG", intervalDays = 30, lastDate = "2026-11-20" });
        using (var f = Ana(db))
        {
            f.Birlestir(db.customers[0], "b");
            Assert.Equal(new[] { "b" }, db.customers.Select(c => c.id));
            Assert.Equal(120m, f.Bakiye("b"));
            Assert.Equal("b", db.sozler.Single().customerId);
            Assert.Equal("b", db.plans.Single().customerId);
            // aynı ilacın iki hatırlatmasından daha yeni alınanı kalır
            Assert.Equal("r2", db.reminders.Single().id);
            Assert.Equal("Ayşe Kaya", db.trash.Single().title);
        }
    }

    [Fact]
    public void ReminderAddedAndTaken()
    {
        var db = Iki();
        using (var f = Ana(db))
        {
            var r = new Reminder { id = "r9", customerId = "b", drug = "CONCOR 5 MG", intervalDays = 30, lastDate = "2026-10-01" };
            f.HatirlatmaKaydet(r);
            f.Aldi(r, "2026-11-01");
            Assert.Contains(r, db.reminders);
            Assert.Equal("2026-11-01", r.lastDate);
            Assert.Equal(new[] { "2026-10-01" }, r.history);
        }
    }

    [Fact]
    public void OpenDebtsAndInstalmentsPayOldestFirst()
    {
        var db = Iki();
        db.tx.Add(new Tx { id = "t4", customerId = "a", type = "borc", amount = 40, date = "2026-11-10", created = "2026-11-10 10:00:00" });
        db.plans[0].items.Insert(0, new PlanItem { due = "2026-11-30", amount = 50 });
        using (var f = Ana(db))
        {
            // 100 + 40 borç, 30 ödeme: ilk borçtan 70, ikinciden 40 kalır
            Assert.Equal(new[] { 70m, 40m }, f.AcikBorclar("a").Select(x => x.Value));
            // 110 borç, 120'lik plan: en eski taksitten 10 ödenmiş sayılır
            Assert.Equal(new[] { 40m, 70m }, f.TaksitKalanlari(db.plans[0]).Select(x => x.Value));
        }
    }
}
