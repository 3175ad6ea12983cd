using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

// Ayarlar'ın yedek, USB, personel ve güncelleme düğmelerinin işleri ve hesap denetimi (MainForm.Yedek.cs).
// Store'un veri dosyası ve Yedekler klasörü program klasörüne sabit: testler oraya yazar, yazdıklarını siler;
// ikinci yedek yeri geçici bir klasördür.
public class YedekTests : IDisposable
{
    readonly Db db = Store.Parse("{}");
    readonly MainForm f;
    readonly string dir2 = Path.Combine(Path.GetTempPath(), "obmerex-yedek2-" + Guid.NewGuid().ToString("N"));
    readonly string eskiVeri = File.Exists(Store.DataFile) ? File.ReadAllText(Store.DataFile) : null;
    readonly bool yedekVardi = Directory.Exists(Store.BackupDir);
    readonly HashSet<string> eskiYedekler = new HashSet<string>(Directory.Exists(Store.HourlyDir) ? Directory.GetFiles(Store.HourlyDir) : new string[0]);

    public YedekTests()
    {
        AppInfo.Demo = true;
        db.customers.Add(new Customer { id = "c1", name = "Ayşe Yılmaz" });
        File.WriteAllText(Store.DataFile, Store.Serialize(db));
        f = new MainForm(db, true);
    }

    public void Dispose()
    {
        if (!f.IsDisposed) f.Dispose();
        AppInfo.Demo = false;
        if (eskiVeri != null) File.WriteAllText(Store.DataFile, eskiVeri); else File.Delete(Store.DataFile);
        if (!yedekVardi) { if (Directory.Exists(Store.BackupDir)) Directory.Delete(Store.BackupDir, true); }
        else if (Directory.Exists(Store.HourlyDir)) foreach (string x in Directory.GetFiles(Store.HourlyDir).Where(x => !eskiYedekler.Contains(x))) File.Delete(x);
        if (Directory.Exists(dir2)) Directory.Delete(dir2, true);
    }

    [Fact]
    public void BackUpNowThenTestRecordsGoodResult()
    {
        db.settings.backupDir2 = dir2;
        f.YedekAl();
        Assert.NotNull(db.settings.backup2LastOk);
        Assert.Single(Directory.GetFiles(Path.Combine(dir2, "EczaneVeresiyeYedek"), "veresiye-*.json"));
        f.YedekTest();
        Assert.True(db.settings.backupTestOk);
        Assert.Equal("Yedek sağlam (1 hasta, 0 işlem, 0 hatırlatma)", db.settings.backupTestResult);
        Assert.NotNull(db.settings.backupTestLast);
    }

    [Fact]
    public void DamagedBackupRecordsFailure()
    {
        f.YedekAl();
        string son = Directory.GetFiles(Store.HourlyDir, "saatlik-*.json").OrderByDescending(x => x).First();
        File.WriteAllText(son, "{ bozuk");
        f.YedekTest();
        Assert.False(db.settings.backupTestOk);
        Assert.StartsWith("⚠ Bozuk yedek – " + Path.GetFileName(son), db.settings.backupTestResult);
    }

    [Fact]
    public void UsbDriveBecomesSecondPlaceWithFirstCopy()
    {
        Directory.CreateDirectory(dir2);
        f.UsbKur(dir2);
        Assert.Equal(dir2, db.settings.backupDir2);
        Assert.NotNull(db.settings.usbLastOk);
        Assert.Single(Directory.GetFiles(Path.Combine(dir2, "EczaneVeresiyeYedek"), "veresiye-*.json"));
    }

    [Fact]
    public void AddedStaffLogsInAndDeactivatedCannot()
    {
        db.settings.pwSalt = "tuz"; db.settings.pwHash = U.Hash("tuz", "eczaci");
        Assert.Equal("Şifre en az 4 karakter olmalı.", f.PersonelEkle("Ayşe", "123"));
        Assert.Null(f.PersonelEkle("Ayşe", "abcd"));
        string typed;
        try
        {
            bool girdi = Drive(() => Program.AskPassword(db.settings, db.staff, out typed), g =>
            {
                var kim = All(g).OfType<ComboBox>().FirstOrDefault();
                if (kim == null) return false;
                kim.SelectedItem = "Ayşe";
                All(g).OfType<TextBox>().First(t => t.UseSystemPasswordChar).Text = "abcd";
                g.BeginInvoke((Action)All(g).OfType<Button>().First(b => b.Text == "Giriş").PerformClick);
                return true;
            });
            Assert.True(girdi);
            Assert.Equal("Ayşe", Program.CurrentUser);
            Assert.False(Program.IsAdmin);

            f.PersonelEtkin(db.staff[0], false);
            bool secenekVar = true;
            girdi = Drive(() => Program.AskPassword(db.settings, db.staff, out typed), g =>
            {
                secenekVar = All(g).OfType<ComboBox>().Any();
                g.BeginInvoke((Action)(() => g.DialogResult = DialogResult.Cancel));
                return true;
            });
            Assert.False(girdi);
            Assert.False(secenekVar);
        }
        finally { Program.CurrentUser = Program.AdminName; Program.IsAdmin = true; }
    }

    [Fact]
    public void UpdateCheckReportsTheServersFlag()
    {
        string hesaplar = Path.Combine(Path.GetTempPath(), "obmerex-hesap-" + Guid.NewGuid().ToString("N") + ".json");
        string stub = Stub();
        File.WriteAllText(hesaplar, File.ReadAllText(Path.Combine(Path.GetDirectoryName(stub), "hesaplar.json")).Replace("\"degistir\": false", "\"degistir\": false, \"guncelle\": true"));
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start(); int port = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop();
        string eski = Hesap.Server;
        var p = Process.Start(new ProcessStartInfo("python3", "\"" + stub + "\" " + port + " \"" + hesaplar + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
        try
        {
            p.StandardOutput.ReadLine();   // sunucu dinlemeye başladı
            Hesap.Server = "http://127.0.0.1:" + port;
            Assert.True(Hesap.Login("eczane@example.com", "1234").Ok);
            Assert.Equal("Yeni bir ObmeRex sürümü bekliyor (bu bilgisayardaki: " + AppInfo.Version + ").", f.GuncellemeDenetle());
            p.Kill(); p.WaitForExit();
            Assert.StartsWith("ObmeRex sunucusuna ulaşılamadı.", f.GuncellemeDenetle());
        }
        finally
        {
            if (!p.HasExited) p.Kill();
            Hesap.Server = eski; Hesap.SignOut();
            File.Delete(hesaplar);
        }
    }

    [Fact]
    public void RefusedAccountCheckAsksSignInAndClosesOnCancel()
    {
        Hesap.TestPost = (yol, govde) => yol == "/api/giris"
            ? new Dictionary<string, object> { { "ok", true }, { "eczane", "Test" }, { "jeton", "j1" } }
            : new Dictionary<string, object> { { "ok", false }, { "kod", "pasif" }, { "hata", "Bu eczane hesabı kapalı." } };
        try
        {
            Assert.True(Hesap.Login("eczane@example.com", "1234").Ok);
            var r = Hesap.Check();
            Assert.Null(Hesap.Session);
            var h = f.Handle;
            bool kapandi = false;
            f.FormClosed += delegate { kapandi = true; };
            string gorulen = null;
            Drive(() => { f.HesapReddedildi("eczane@example.com", r); return 0; }, g =>
            {
                if (!(g is AccountLoginDialog)) return false;
                gorulen = string.Join("\n", All(g).OfType<Label>().Select(x => x.Text));
                g.BeginInvoke((Action)(() => g.DialogResult = DialogResult.Cancel));
                return true;
            });
            Assert.Contains("Bu eczane hesabı kapalı.", gorulen);
            Assert.True(kapandi);
        }
        finally { Hesap.TestPost = null; Hesap.SignOut(); }
    }

    static string Stub()
    {
        for (var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); d != null; d = d.Parent)
        {
            string s = Path.Combine(d.FullName, "stubs", "hesap-sunucu", "hesap-sunucu.py");
            if (File.Exists(s)) return s;
        }
        throw new FileNotFoundException("hesap-sunucu.py");
    }

    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

    // Modal pencereyi insan yerine bir zamanlayıcı doldurur; 30 sn sonra her pencere kapatılır.
    static T Drive<T>(Func<T> run, Func<Form, bool> step)
    {
        bool bitti = false;
        var clock = Stopwatch.StartNew();
        using (var timer = new Timer { Interval = 150 })
        {
            timer.Tick += delegate
            {
                var top = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible);
                if (top == null) return;
                if (clock.Elapsed.TotalSeconds > 30) { top.BeginInvoke((Action)(() => top.DialogResult = DialogResult.Cancel)); return; }
                if (!bitti) bitti = step(top);
            };
            timer.Start();
            T r = run();
            timer.Stop();
            Assert.True(bitti);
            return r;
        }
    }
}
