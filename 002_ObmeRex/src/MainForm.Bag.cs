using System;
using System.IO;
using System.Net;
using System.Windows.Forms;

// İki bilgisayar arası bağlantı: ana bilgisayarda BagSunucu (veri klasörünü yayınlar), kodla
// bağlanmış ikinci bilgisayarda BagIstemci (bag.dat'taki ana bilgisayara bağlanır, gelen dosyalar
// ayna klasörüne düşer ve Store'un ortak klasör eşitlemesiyle veriye katılır).
partial class MainForm
{
    Timer bagTimer;
    bool bagSaatUyarildi, bagYeniYer;

    // Açılışta: ana bilgisayarda bağlı bilgisayar kaydı varsa sunucu, bag.dat'ı olan ikinci bilgisayarda istemci.
    void BagKur()
    {
        if (AppInfo.Demo) return;
        try
        {
            if (Bag.RolSimdi == Bag.Ana && Bag.Kayitlar(Bag.KayitDosya).Count > 0) BagSunucuBaslat(Store.DataDir);
            else if (Bag.RolSimdi == Bag.Diger)
            {
                BagAna a = Bag.AnaOku(Bag.AnaDosya);
                if (a != null)
                {
                    string uyari = Bag.UzunKopuk(Bag.SonOku(a), DateTime.Now);
                    if (uyari != null) Bildir("⚠ Ana bilgisayarla eşitlenmedi", uyari, ToolTipIcon.Warning, null);
                    BagIstemciBaslat(a);
                }
            }
        }
        catch (Exception ex) { Log.Error("Bağlantı başlatma", ex); }
        if (bagSunucu == null && bagIstemci == null) return;
        BagTimerKur();
    }

    void BagSunucuBaslat(string klasor)
    {
        var s = new BagSunucu(klasor, m => Bag.AnahtarBul(Bag.KayitDosya, m), IPAddress.Any, BagSunucu.VarsayilanPort, AppInfo.Version);
        s.Baslat();
        bagSunucu = s;
        Log.Info("Bağlantı sunucusu açıldı: " + klasor);
    }

    void BagIstemciBaslat(BagAna a)
    {
        // Adres her denemede bag.dat'tan okunur: elle yazılan adres (BagElleAdres) yeniden açmadan geçerli olur.
        var i = new BagIstemci(Store.DataDir, a.makine, Convert.FromBase64String(a.anahtar), () =>
        {
            BagAna x = Bag.AnaOku(Bag.AnaDosya) ?? a;
            string ip = x.elle ?? x.adres;
            return ip == null ? null : new IPEndPoint(IPAddress.Parse(ip), x.port);
        }, AppInfo.Version);
        // Olaylar bağlantı iş parçacığından gelir; iş pencerenin iş parçacığında yapılır.
        i.Alindi += ad => { try { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)BagAlindi); } catch { } };
        i.Baglandi += ep => { try { if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)BagBaglandi); } catch { } };
        i.Baslat();
        bagIstemci = i;
        Log.Info("Ana bilgisayara bağlantı başlatıldı: " + a.ana);
    }

    // Gelen dosya ayna klasöründe: açılıştaki gibi Store.SyncFromDisk ile veriye katılır.
    void BagAlindi()
    {
        try
        {
            SyncSonrasi(Store.SyncFromDisk(db));
        }
        catch (Exception ex) { Log.Error("Bağlantıyla gelen veri", ex); }
        BagSonYaz();
    }

    void BagBaglandi()
    {
        BagSonYaz();
        if (bagSaatUyarildi || bagIstemci == null) return;
        string s = Bag.SaatUyarisi(bagIstemci.SaatFarki);
        if (s == null) return;
        bagSaatUyarildi = true;
        Bildir("⚠ Bilgisayar saati", s, ToolTipIcon.Warning, null);
    }

    // Son görülme: ana bilgisayarda bağlı bilgisayarlar bagli.dat'a (Bağlı bilgisayarlar listesi),
    // ikinci bilgisayarda son eşitlenme bag.dat'a (Bag.UzunKopuk) yazılır.
    void BagTimerKur()
    {
        if (bagTimer != null) return;
        bagTimer = new Timer { Interval = 60 * 1000 };
        bagTimer.Tick += delegate { BagSonYaz(); };
        bagTimer.Start();
        FormClosed += delegate { bagTimer.Stop(); };
    }

    void BagSonYaz()
    {
        try
        {
            if (bagSunucu != null)
                foreach (BagDurum d in bagSunucu.Bagli()) Bag.SonYaz(Bag.KayitDosya, d.Makine, DateTime.Now, d.Surum);
            if (bagIstemci != null && bagIstemci.Bagli)
            {
                BagAna a = Bag.AnaOku(Bag.AnaDosya);
                if (a != null) { a.son = Bag.SonBicimle(DateTime.Now); Bag.AnaYaz(Bag.AnaDosya, a); }
            }
        }
        catch (Exception ex) { Log.Error("Bağlantı son görülme", ex); }
    }

    // EslesmeAnaForm'un bagBaslat'ı: bağlantı sunucusunu açar; hata metni ya da null.
    string BagBaslat()
    {
        if (bagSunucu != null) return null;
        try
        {
            string klasor = Store.DataDir;
            if (Bag.RolSimdi == Bag.Tek)
            {
                // Veri ana bilgisayarda kendiliğinden C:\ObmeRexOrtak klasörüne alınır (sürüm notu 9.42);
                // program eşleşme penceresi kapanınca yeni yerle yeniden açılır.
                klasor = @"C:\ObmeRexOrtak";
                Directory.CreateDirectory(klasor);
                string err = SetSharedFolder(klasor, null);
                if (err != null) return err;
                bagYeniYer = true;
            }
            else if (Bag.RolSimdi != Bag.Ana)
                return "Bu bilgisayarın verisi başka bir bilgisayarda. İkinci bilgisayarı ana bilgisayardan bağlayın.";
            BagSunucuBaslat(klasor);
            BagTimerKur();
            return null;
        }
        catch (Exception ex) { Log.Error("Bağlantı sunucusu", ex); return ex.Message; }
    }

    // Ayarlar → Eczanedeki 2. bilgisayar düğmeleri.
    void BagAyarlari(SettingsDialog dlg)
    {
        dlg.DoPairHost = () =>
        {
            using (var f = new EslesmeAnaForm(Bag.YeniAcik(Hesap.YeniBaglanti, Bag.DenemeDosya) ? BagBaslat : (Func<string>)null))
                f.ShowDialog(dlg);
            if (bagYeniYer) BagYenidenAc(dlg);
        };
        dlg.DoPairJoin = () =>
        {
            string err, kim;
            using (var f = new EslesmeIkinciForm())
            {
                if (f.ShowDialog(dlg) != DialogResult.OK) return;
                // Kurulum sihirbazındaki katılmanın aynısı (Program.Main).
                if (f.Result != null && Bag.AdresDuzelt(f.Result[2]) != null) File.WriteAllText(IkinciPc.AdresDosyasi, Bag.AdresDuzelt(f.Result[2]));
                err = f.BagSonuc != null ? BagBekleForm.Calistir(dlg, f.BagSonuc) : Program.ApplyJoin(f.Result[0]);
                kim = f.Result == null ? f.BagSonuc.ana : f.Result[1];
            }
            if (err != null)
            {
                MessageBox.Show(dlg, "Ortak klasör ayarlanamadı:\n" + err, "ObmeRex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Log.Info("İkinci bilgisayar olarak bağlandı: " + kim);
            Store.Bekle();
            Bag.SonKopya();
            BagYenidenAc(dlg);
        };
        dlg.DoBagGeri = () =>
        {
            Store.Bekle();
            string err = Bag.EskiyeDon(Store.PointerFile, Store.DataFile, Bag.AnaDosya);
            if (err != null)
            {
                MessageBox.Show(dlg, err, "Eski bağlantıya dön", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Log.Info("Eski bağlantıya dönüldü");
            BagYenidenAc(dlg);
        };
    }

    // Veri yeri değişti: Ayarlar kapanır, program yeni yerle yeniden açılır.
    void BagYenidenAc(SettingsDialog dlg)
    {
        dlg.DialogResult = DialogResult.Cancel;
        BeginInvoke((Action)YenidenBaslat);
    }
}
