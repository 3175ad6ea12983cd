using System;
using System.Collections.Generic;
using System.Linq;
using Xunit;

public class MesajTests : IDisposable
{
    readonly bool demo = AppInfo.Demo;
    readonly Settings cfg = Rem.Cfg;
    readonly Db db = new Db();
    readonly MainForm f;
    static string Gun(int fark) { return DateTime.Today.AddDays(fark).ToString("yyyy-MM-dd"); }

    public MesajTests()
    {
        AppInfo.Demo = true;
        f = new MainForm(db, true);
    }

    public void Dispose()
    {
        f.Dispose();
        AppInfo.Demo = demo;
        Rem.Cfg = cfg;
    }

    Customer Hasta(string id, bool izin)
    {
        var c = new Customer { id = id, name = "Hasta " + id, phone = "0532 111 22 33", waConsent = izin };
        db.customers.Add(c);
        return c;
    }

    void Borc(string cid, decimal tutar, int gunOnce)
    {
        db.tx.Add(new Tx { id = U.NewId(), customerId = cid, type = "borc", amount = tutar, date = Gun(-gunOnce), created = Gun(-gunOnce) + " 10:00:00" });
    }

    // Şablon yoksa varsayılan metin ve IBAN sona eklenir; eczanenin yazdığı şablon kaydedilince
    // bir sonraki mesaj onu kullanır ve {iban} yerine yazılır.
    [Fact]
    public void BorcMesajiVarsayilanVeYazilanSablonlaIbanli()
    {
        db.settings.pharmacyName = "Şifa Eczanesi";
        db.settings.iban = "TR330006100519786457841326";
        db.settings.ibanAd = "Ali Veli";
        var c = Hasta("a", true);
        Assert.Equal("Merhaba Hasta a, eczanemizdeki hesabınızda 150,00 ₺ ödenmemiş borç görünüyor. Uygun olduğunuzda ödemenizi rica ederiz. Şifa Eczanesi"
            + " Havale/EFT için IBAN: TR33 0006 1005 1978 6457 8413 26 (Ali Veli)", f.MesajMetni(c, "borç", "150,00 ₺"));

        f.SablonlariKaydet(new Dictionary<string, string> { { "borç", "Sayın {ad}, {tutar} borcunuz için IBAN: {iban} – {eczane}" }, { "ilaç", MainForm.VarsayilanSablon("ilaç") } });
        Assert.Equal(new[] { "borç" }, db.settings.templates.Keys.ToArray());
        Assert.Equal("Sayın Hasta a, 150,00 ₺ borcunuz için IBAN: TR33 0006 1005 1978 6457 8413 26 (Ali Veli) – Şifa Eczanesi", f.MesajMetni(c, "borç", "150,00 ₺"));
    }

    // İlacın adı (sağlık verisi) yalnızca msgDrugNames açıkken yazılır.
    [Fact]
    public void IlacAdiYalnizcaAyarAcikkenYazilir()
    {
        var c = Hasta("a", true);
        Assert.StartsWith("Merhaba Hasta a, ilacınız bitmek üzere.", f.MesajMetni(c, "ilaç", "Coraspin 100 mg"));
        db.settings.msgDrugNames = true;
        Assert.StartsWith("Merhaba Hasta a, Coraspin 100 mg bitmek üzere.", f.MesajMetni(c, "ilaç", "Coraspin 100 mg"));
    }

    // Günün otomatik seçimi: izinli hastanın günü gelen ilacı seçilir, izinsiz hasta atlanır; söz varken
    // borç mesajı yok; borçta haftada bir, taksitte iki mesaj sınırı; autoSent'teki atlanır; autoWaMax.
    [Fact]
    public void GunlukSecimKurallari()
    {
        db.settings.autoWaDebt = db.settings.autoWaTaksit = true;
        foreach (string id in new[] { "izinli", "izinsiz", "gonderilmis" })
        {
            Hasta(id, id != "izinsiz");
            db.reminders.Add(new Reminder { id = "r-" + id, customerId = id, drug = "Coraspin", intervalDays = 30, lastDate = Gun(-30) });
        }
        db.autoSent.Add("ilaç|r-gonderilmis|" + Gun(-30));
        Hasta("sozlu", true); Borc("sozlu", 100, 60);
        db.sozler.Add(new Soz { id = "s", customerId = "sozlu", created = Gun(-1), due = Gun(5), amount = 100 });
        Hasta("haftada", true); Borc("haftada", 100, 60);
        db.autoSent.Add("borç|haftada|" + Gun(-3));
        Hasta("borclu", true); Borc("borclu", 100, 60);
        foreach (string id in new[] { "taksit1", "taksit2" })
        {
            Hasta(id, true); Borc(id, 100, 10);
            db.plans.Add(new Plan { id = "p-" + id, customerId = id, items = new List<PlanItem> { new PlanItem { due = Gun(-3), amount = 100 } } });
            db.autoSent.Add("taksit|p-" + id + "|" + Gun(-3) + "|0");
        }
        db.autoSent.Add("taksit|p-taksit2|" + Gun(-3) + "|3");

        var secilen = f.OtomatikSecim(DateTime.Today).Select(m => m.Anahtar).ToArray();
        Assert.Equal(new[] { "ilaç|r-izinli|" + Gun(-30), "taksit|p-taksit1|" + Gun(-3) + "|3", "borç|borclu|" + Gun(0) }, secilen);

        db.settings.autoWaMax = 2;
        Assert.Equal(2, f.OtomatikSecim(DateTime.Today).Count);
    }
}
