using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

// Two PCs in one test process: each is an AppDomain whose base folder is its own temp folder
// (Store.Dir is the AppDomain's base folder, AppFiles lives under it), and each runs in its own
// network namespace joined by a veth pair, because the code refuses loopback (Bag.AdresDuzelt,
// Eslestirme.IsLan). Nothing is sent anywhere but between the two namespaces.
public class PairingTests : IClassFixture<PairingTests.Ag>
{
    public class Ag : IDisposable
    {
        public readonly string A = "orx-ana-" + Process.GetCurrentProcess().Id, B = "orx-iki-" + Process.GetCurrentProcess().Id;
        public const string AnaIp = "10.47.81.1", IkinciIp = "10.47.81.2";
        public readonly string Kok = Path.Combine(Path.GetTempPath(), "orx-pair-" + Guid.NewGuid().ToString("N"));

        public Ag()
        {
            string va = "orxa" + Process.GetCurrentProcess().Id % 100000, vb = "orxb" + Process.GetCurrentProcess().Id % 100000;
            Ip("netns add " + A); Ip("netns add " + B);
            Ip("link add " + va + " netns " + A + " type veth peer name " + vb + " netns " + B);
            Ip("-n " + A + " addr add " + AnaIp + "/24 dev " + va); Ip("-n " + B + " addr add " + IkinciIp + "/24 dev " + vb);
            Ip("-n " + A + " link set " + va + " up"); Ip("-n " + B + " link set " + vb + " up");
            // The discovery broadcast (255.255.255.255) needs a route; it leaves only through the veth.
            Ip("-n " + B + " route add default dev " + vb);
        }

        public void Dispose()
        {
            try { Ip("netns del " + A); } catch { }
            try { Ip("netns del " + B); } catch { }
            try { Directory.Delete(Kok, true); } catch { }
        }

        static void Ip(string args)
        {
            var p = Process.Start(new ProcessStartInfo("ip", args) { UseShellExecute = false, RedirectStandardError = true });
            string e = p.StandardError.ReadToEnd(); p.WaitForExit();
            if (p.ExitCode != 0) throw new InvalidOperationException("ip " + args + ": " + e);
        }

        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int setns(int fd, int nstype);
        [DllImport("libc")] static extern int close(int fd);

        // Runs f on a new thread inside the namespace; the sockets and threads it makes stay there.
        public void Icinde(string ns, Action f)
        {
            Exception hata = null;
            var t = new Thread(() =>
            {
                try
                {
                    int fd = open("/var/run/netns/" + ns, 0);
                    if (fd < 0 || setns(fd, 0x40000000 /* CLONE_NEWNET */) != 0) throw new InvalidOperationException("setns " + ns + ": " + Marshal.GetLastWin32Error());
                    close(fd);
                    f();
                }
                catch (Exception e) { hata = e; }
            });
            t.Start(); t.Join();
            if (hata != null) throw new Exception(ns + ": " + hata.Message, hata);
        }

        public Pc Pc(string ad)
        {
            string k = Path.Combine(Kok, ad);
            Directory.CreateDirectory(k);
            foreach (var f in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                // Never over a copy already loaded by another domain of the same PC.
                if ((f.EndsWith(".dll") || f.EndsWith(".exe") || f.EndsWith(".config") || f.EndsWith(".so")) && !File.Exists(Path.Combine(k, Path.GetFileName(f))))
                    File.Copy(f, Path.Combine(k, Path.GetFileName(f)));
            var d = AppDomain.CreateDomain(ad + Guid.NewGuid().ToString("N"), null, new AppDomainSetup { ApplicationBase = k });
            return (Pc)d.CreateInstanceFromAndUnwrap(Path.Combine(k, "ObmeRex.Tests.dll"), typeof(Pc).FullName);
        }
    }

    // One PC, living in its own AppDomain.
    public class Pc : MarshalByRefObject
    {
        Db db;
        EslesmeSunucu srv;
        BagSunucu sunucu;
        BagIstemci istemci;
        BagAna ana;
        public string Eslesen;

        public override object InitializeLifetimeService() { return null; }

        // Main PC, data-link edition: its data in a shared folder of its own disk, the link server
        // on it, and the pairing server as EslesmeAnaForm.PrepareBag starts it.
        // Name and data folder are set before anything touches Store (Mono may run Store's
        // static initialisers as soon as a method that uses Store is compiled).
        public void AnaYeri(string ortak)
        {
            File.WriteAllText(Bag.AdDosya, "ANA");
            File.WriteAllText(AppFiles.Get("veri-yeri.txt"), ortak);
            Directory.CreateDirectory(ortak);
        }
        public void AnaHazirla(string code)
        {
            db = Store.Parse("{}");
            db.customers.Add(new Customer { id = U.NewId(), name = "Ayse Yilmaz" });
            // The link carries only encrypted data files (BagDosya.Dogrula).
            Store.SetPassword("Eczane-Sifre-1");
            Store.Save(db);
            sunucu = new BagSunucu(Store.DataDir, m => Bag.AnahtarBul(Bag.KayitDosya, m), IPAddress.Any, BagSunucu.VarsayilanPort, "9.46") { TaramaMs = 200 };
            sunucu.Baslat();
            EslesmeBaslat(code);
        }

        public void EslesmeBaslat(string code)
        {
            srv = new EslesmeSunucu(code, new string[0], Environment.MachineName, 47811, 47812);
            srv.BagYukle = x => Bag.YeniBilgisayar(Bag.KayitDosya, Store.MachineId, x[0], x[1], 47813);
            srv.Paired += m => Eslesen = m;
            srv.Start();
        }
        public bool Yandi { get { return srv.CodeBurned; } }
        public void YeniKod(string code) { srv.NewCode(code); }

        public string Ekle(string ad)
        {
            db.customers.Add(new Customer { id = U.NewId(), name = ad });
            Store.Save(db);
            return File.ReadAllText(Store.DataFile);
        }
        public string Metin { get { return File.ReadAllText(Store.DataFile); } }

        // Second PC, as EslesmeIkinciForm.Search and Go run it.
        public string[] Bul()
        {
            var f = Eslestirme.Find(IPAddress.Broadcast, 47811, 2500);
            return f.Count == 0 ? null : f[0];
        }
        public string Eslesin(string ip, int port, string code)
        {
            string err;
            ana = Eslestirme.PairBag(ip, port, code, Environment.MachineName, Bag.Kimlik(Bag.KimlikDosya), out err);
            return err;
        }
        public string Adres { get { return ana.adres; } }
        public string Makine { get { return ana.makine; } }
        public string Uygula() { return Bag.Uygula(ana); }
        public string Gosterge { get { return File.ReadAllText(Store.PointerFile); } }
        public string Ayna { get { return Bag.AynaKlasoru; } }
        public void Dinle()
        {
            istemci = new BagIstemci(Bag.AynaKlasoru, ana.makine, Convert.FromBase64String(ana.anahtar), () => new IPEndPoint(IPAddress.Parse(ana.adres), ana.port), "9.46") { TaramaMs = 200, DenemeMs = 500 };
            istemci.Baslat();
        }

        // Store alone.
        public string Kaydet(string pw, string ad)
        {
            db = Store.Parse("{}");
            db.customers.Add(new Customer { id = U.NewId(), name = ad });
            Store.SetPassword(pw);
            Store.Save(db);
            return File.ReadAllText(Store.DataFile);
        }
        public string Ac()
        {
            // A prompt would mean the file could not be opened without typing: refuse it.
            db = Store.Load(() => null);
            return db.customers.Count == 1 ? db.customers[0].name : null;
        }
        public string Katil(string pw)
        {
            var d = Store.Parse("{}");
            try { Store.JoinPeer(d, Store.DataFile, pw); }
            catch (System.Security.Cryptography.CryptographicException) { return "red"; }
            return d.customers.Count == 1 ? d.customers[0].name : null;
        }

        public void Kapat()
        {
            if (srv != null) srv.Dispose();
            if (istemci != null) istemci.Dispose();
            if (sunucu != null) sunucu.Dispose();
        }
    }

    readonly Ag ag;
    public PairingTests(Ag ag) { this.ag = ag; }

    // The domains are left loaded: unloading one under Mono can break P/Invoke in the next.
    static void Bitir(Pc pc)
    {
        try { if (pc != null) pc.Kapat(); } catch { }
    }

    [Fact]
    public void IkinciBilgisayarKodlaBaglanirVeDegisiklikGelir()
    {
        Pc ana = null, iki = null;
        try
        {
            ana = ag.Pc("ana");
            iki = ag.Pc("ikinci");
            ana.AnaYeri(Path.Combine(ag.Kok, "ObmeRexOrtak"));
            ag.Icinde(ag.A, () => ana.AnaHazirla("482913"));

            string[] bulunan = null;
            ag.Icinde(ag.B, () => bulunan = iki.Bul());
            Assert.Equal(new[] { Environment.MachineName, Ag.AnaIp, "47812", "BAG1" }, bulunan);

            string err = null;
            ag.Icinde(ag.B, () => err = iki.Eslesin(bulunan[1], int.Parse(bulunan[2]), "482913"));
            Assert.Null(err);
            Assert.Equal(Ag.AnaIp, iki.Adres);
            Assert.Equal(iki.Makine, ana.Eslesen);

            ag.Icinde(ag.B, () => err = iki.Uygula());
            Assert.Null(err);
            Assert.Equal(iki.Ayna, iki.Gosterge);
            string dosya = Path.Combine(iki.Ayna, BagDosya.Ad("ANA"));
            Assert.Equal(ana.Metin, File.ReadAllText(dosya));

            // A change on the main PC reaches the second PC over the link.
            ag.Icinde(ag.B, () => iki.Dinle());
            string yeni = ana.Ekle("Mehmet Demir");
            var son = DateTime.UtcNow.AddSeconds(30);
            while (DateTime.UtcNow < son && File.ReadAllText(dosya) != yeni) Thread.Sleep(200);
            Assert.Equal(yeni, File.ReadAllText(dosya));
        }
        finally { Bitir(iki); Bitir(ana); }
    }

    [Fact]
    public void UcYanlisKodKoduYakar()
    {
        Pc ana = null, iki = null;
        try
        {
            ana = ag.Pc("ana2");
            iki = ag.Pc("ikinci2");
            ag.Icinde(ag.A, () => ana.EslesmeBaslat("111111"));
            string err = null;
            for (int i = 0; i < 3; i++)
            {
                ag.Icinde(ag.B, () => err = iki.Eslesin(Ag.AnaIp, 47812, "222222"));
                Assert.NotNull(err);
            }
            Assert.True(ana.Yandi);
            ag.Icinde(ag.B, () => err = iki.Eslesin(Ag.AnaIp, 47812, "111111"));
            Assert.NotNull(err);
            Assert.Null(ana.Eslesen);

            ana.YeniKod("333333");
            Assert.False(ana.Yandi);
            ag.Icinde(ag.B, () => err = iki.Eslesin(Ag.AnaIp, 47812, "333333"));
            Assert.Null(err);
        }
        finally { Bitir(iki); Bitir(ana); }
    }

    [Fact]
    public void SifreliVeriKaydedilirAcilirYanlisSifreReddedilir()
    {
        string metin = ag.Pc("kasa").Kaydet("Dogru-Sifre-1", "Ayse Yilmaz");
        Assert.Contains("\"EVD2\"", metin);
        Assert.DoesNotContain("Ayse", metin);

        // A fresh start of the same PC (a new domain over the same folder).
        var yeni = ag.Pc("kasa");
        Assert.Equal("Ayse Yilmaz", yeni.Ac());
        Assert.Equal("red", yeni.Katil("yanlis-sifre"));
        Assert.Equal("Ayse Yilmaz", yeni.Katil("Dogru-Sifre-1"));
    }
}
