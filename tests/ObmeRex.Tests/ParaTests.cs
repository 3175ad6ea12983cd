using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Hasta kartındaki para işleri (MainForm.Para.cs): borç / tahsilat, taksit, söz, hareket düzeltme.
public class ParaTests
{
    static void Kart(Db db, Action<MainForm> is_)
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

    [Fact]
    public void DebtsThenPartialPaymentCoverTheOldestInstalmentFirst()
    {
        Customer c; var db = Veri(out c);
        Kart(db, f =>
        {
            Assert.Null(f.HareketYaz(c, true, "Parol 500 mg", 2, "3K1A", null, "60", () => true));
            Assert.Null(f.HareketYaz(c, true, "Majezik", 1, "", null, "40", () => true));
            var p = f.Taksitlendir(c, 3, DateTime.Today.AddMonths(1));
            Assert.Equal(new[] { 33.33m, 33.33m, 33.34m }, p.items.Select(i => i.amount));
            Assert.Null(f.Taksitlendir(c, 2, DateTime.Today));   // tek plan
            Assert.Null(f.HareketYaz(c, false, "", 0, "", "Kredi Kartı", "40", () => { throw new Exception("ödemede sorulmaz"); }));

            Assert.Equal(60m, f.Bakiye(c.id));
            Assert.Equal(new[] { 0m, 26.66m, 33.34m }, f.TaksitKalanlari(p).Select(kv => kv.Value));
            var odeme = db.tx.Single(t => t.type == "odeme");
            Assert.Equal("Kredi Kartı", odeme.payMethod);
        });
    }

    [Fact]
    public void EmptyAmountOrDeclinedConfirmWritesNothing()
    {
        Customer c; var db = Veri(out c);
        db.settings.confirmDebt = true;
        Kart(db, f =>
        {
            Assert.Equal("Geçerli bir tutar girin.", f.HareketYaz(c, true, "Parol", 1, "", null, "", () => true));
            Assert.Equal("", f.HareketYaz(c, true, "Parol", 1, "", null, "25,50", () => false));
            Assert.Empty(db.tx);
            Assert.Empty(db.audit);
        });
    }

    [Fact]
    public void PromiseIsCheckedByDenetleAndCanBeRemoved()
    {
        Customer c; var db = Veri(out c);
        Kart(db, f =>
        {
            f.HareketYaz(c, true, "Parol", 1, "", null, "100", () => true);
            Assert.NotNull(f.SozVer(c, DateTime.Today.AddDays(-1), 50, ""));
            Assert.NotNull(f.SozVer(c, DateTime.Today.AddDays(7), 150, ""));
            Assert.Empty(db.sozler);
            Assert.Null(f.SozVer(c, DateTime.Today.AddDays(7), 80, "maaş günü"));
            var s = Sozler.Aktif(db, c.id, DateTime.Today);
            Assert.Equal(80m, s.amount);
            f.SozKaldir(s);
            Assert.Null(Sozler.Aktif(db, c.id, DateTime.Today));
        });
    }

    [Fact]
    public void EditingAMovementWithTxDialogChangesTheBalance()
    {
        Customer c; var db = Veri(out c);
        Kart(db, f =>
        {
            f.HareketYaz(c, true, "Parol", 1, "", null, "100", () => true);
            Tx t = db.tx[0];
            using (var dlg = new TxDialog(t))
            {
                dlg.Show();
                Hepsi(dlg).OfType<TextBox>().Single(x => x.Text == "100").Text = "80";
                Hepsi(dlg).OfType<Button>().Single(b => b.DialogResult == DialogResult.OK).PerformClick();
                f.HareketDuzelt(t, dlg);
            }
            Assert.Equal(80m, f.Bakiye(c.id));
            f.HareketSil(t);
            Assert.Equal(0m, f.Bakiye(c.id));
        });
    }

    static IEnumerable<Control> Hepsi(Control k) { foreach (Control x in k.Controls) { yield return x; foreach (Control y in Hepsi(x)) yield return y; } }
}
