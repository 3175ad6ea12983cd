using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Two computers on one shared folder, no network: each is an AppDomain whose base folder is its own
// temp folder (Store's paths are static fields computed from it at start), named by its
// Sistem\bu-bilgisayar.txt (OBMEREX_MAKINE would name both, being one per process). "ana" runs the
// main window on its data; "kasa" only saves, as the other running program would.
public class SyncTests : IDisposable
{
    readonly string kok = Path.Combine(Path.GetTempPath(), "orx-sync-" + Guid.NewGuid().ToString("N"));
    public void Dispose() { try { Directory.Delete(kok, true); } catch { } }

    public class Pc : MarshalByRefObject
    {
        Db db;
        MainForm f;
        public override object InitializeLifetimeService() { return null; }

        // Set before anything touches Store.
        public void Yer(string ad, string ortak)
        {
            File.WriteAllText(Bag.AdDosya, ad);
            File.WriteAllText(AppFiles.Get("veri-yeri.txt"), ortak);
            Directory.CreateDirectory(ortak);
        }

        // A patient card both computers already share, a Medula reminder for it and one more card.
        public void Kaydet(string pw, string hatirlatma, string son, string kart, string tc)
        {
            db = Store.Parse("{}");
            db.customers.Add(new Customer { id = "c1", name = "Ayse Yilmaz" });
            db.customers.Add(new Customer { id = U.NewId(), name = kart, medulaTc = tc });
            db.reminders.Add(new Reminder { id = hatirlatma, customerId = "c1", drug = "ATOR 20 MG", note = "Medula", intervalDays = 30, lastDate = son });
            if (pw != null) Store.SetPassword(pw);
            Store.Save(db);
        }

        // The main window on this computer's saved data (demo: no licence, Save does nothing more).
        public void Ac() { AppInfo.Demo = true; f = new MainForm(db, true); }

        // One turn of the sync timer's work; answers typed into the dialogs it opens, in order
        // (null: cancel). Returns what the data holds and how many dialogs opened.
        public string Esitle(params string[] cevaplar)
        {
            int acilan = 0;
            using (var t = new Timer { Interval = 150 })
            {
                t.Tick += delegate
                {
                    var top = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x != f);
                    if (top == null || top.Tag as string == "cevaplandi") return;
                    top.Tag = "cevaplandi";
                    string c = acilan < cevaplar.Length ? cevaplar[acilan] : null;
                    acilan++;
                    var kutu = Hepsi(top).OfType<TextBox>().FirstOrDefault(b => b.UseSystemPasswordChar);
                    if (kutu != null && c != null) kutu.Text = c;
                    top.BeginInvoke((Action)(() => top.DialogResult = c != null ? DialogResult.OK : DialogResult.Cancel));
                };
                t.Start();
                f.Esitle(Store.SyncOku(Store.SyncDurumu()));
            }
            return Durum() + " / " + acilan;
        }

        public string Durum()
        {
            return string.Join(",", db.customers.Select(c => c.name).OrderBy(n => n)) + " / " + string.Join(",", db.reminders.Select(r => r.id + ":" + string.Join(";", r.history ?? new List<string>())))
                + " / " + db.notices.Count + " / " + Store.ForeignPeers.Count;
        }

        static IEnumerable<Control> Hepsi(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(Hepsi(x))); }
    }

    Pc Bilgisayar(string ad)
    {
        string k = Path.Combine(kok, ad);
        Directory.CreateDirectory(k);
        foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
            if (f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config") || f.EndsWith(".so"))
                File.Copy(f, Path.Combine(k, Path.GetFileName(f)));
        var d = AppDomain.CreateDomain(ad + Guid.NewGuid().ToString("N"), null, new AppDomainSetup { ApplicationBase = k });
        var pc = (Pc)d.CreateInstanceFromAndUnwrap(Path.Combine(k, "ObmeRex.Tests.dll"), typeof(Pc).FullName);
        pc.Yer(ad.ToUpperInvariant(), Path.Combine(kok, "ObmeRexOrtak"));
        return pc;
    }

    [Fact]
    public void DigerBilgisayarinDegisikligiKatilirCiftHatirlatmaBirlesir()
    {
        var ana = Bilgisayar("ana");
        var kasa = Bilgisayar("kasa");
        ana.Kaydet(null, "r1", "2026-01-05", "Mehmet Demir", "11111111111");
        ana.Ac();
        Assert.Equal("Ayse Yilmaz,Mehmet Demir / r1: / 0 / 0", ana.Durum());

        // The same patient's Medula reminder made again on the other computer, and the same TC on a card of its own.
        kasa.Kaydet(null, "r2", "2026-02-04", "Mehmet Demir", "11111111111");
        Assert.Equal("Ayse Yilmaz,Mehmet Demir,Mehmet Demir / r2:2026-01-05 / 1 / 0 / 0", ana.Esitle());
    }

    [Fact]
    public void BaskaSifreliBilgisayarSifresiGirilinceKatilir()
    {
        var ana = Bilgisayar("ana");
        var kasa = Bilgisayar("kasa");
        ana.Kaydet("Ana-Sifre-1", "r1", "2026-01-05", "Fatma Kaya", null);
        ana.Ac();
        kasa.Kaydet("Kasa-Sifre-2", "r2", "2026-02-04", "Mehmet Demir", null);

        // Skipped and asked once: a wrong password is told (the second dialog) and not asked again on the next turn.
        Assert.Equal("Ayse Yilmaz,Fatma Kaya / r1: / 0 / 1 / 2", ana.Esitle("yanlis-sifre", ""));
        Assert.Equal("Ayse Yilmaz,Fatma Kaya / r1: / 0 / 1 / 0", ana.Esitle());
        // The next start asks again; the right password merges it.
        ana.Ac();
        Assert.Equal("Ayse Yilmaz,Fatma Kaya,Mehmet Demir / r2:2026-01-05 / 0 / 0 / 1", ana.Esitle("Kasa-Sifre-2"));
    }
}
