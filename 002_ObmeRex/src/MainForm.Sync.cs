using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// Ortak klasör eşitlemesi: diğer bilgisayarların dosyaları çalışırken, syncSeconds'ta bir veriye katılır
// (ikinci bilgisayarda bağlantıyla gelen dosya da BagAlindi'den aynı yoldan geçer).
partial class MainForm
{
    Timer syncTimer;
    bool syncOkuyor;
    // Farklı şifreli dosyalar için şifre bu açılışta bir kez sorulur.
    readonly HashSet<string> sifreSorulan = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    partial void SyncKur()
    {
        if (AppInfo.Demo) return;
        syncTimer = new Timer { Interval = 3000 };
        syncTimer.Tick += delegate { SyncTik(); };
        syncTimer.Start();
        FormClosed += delegate { syncTimer.Stop(); };
    }

    // Durum pencerenin iş parçacığında alınır, dosyalar arka planda okunur, sonuç yine burada uygulanır.
    void SyncTik()
    {
        // Ayarlar'da değişen süre ve kapatma sonraki turda geçerli olur.
        syncTimer.Interval = Math.Max(3, db.settings.syncSeconds ?? 3) * 1000;
        if (db.settings.syncOff || syncOkuyor) return;
        // Ortak klasöre ulaşılamıyorken okunmaz; kesinti şeridi ve FlushPending sürer.
        if (Store.Pending || ShareGate.Down) return;
        try
        {
            // Bu bilgisayarın dosyasını başkası yazdıysa (arka plandaki kendi yazışımız bitince bakılır) yeniden okunur.
            Store.Bekle();
            if (Store.ChangedOnDisk()) SyncSonrasi(Lww.Merge(db, Store.Load(null)));
        }
        catch (Exception ex) { Log.Error("Veri dosyasını yeniden okuma", ex); }
        if (!Store.Shared) return;
        var durum = Store.SyncDurumu();
        syncOkuyor = true;
        new System.Threading.Thread(() =>
        {
            List<Store.Okunan> okunan = null;
            try { okunan = Store.SyncOku(durum); }
            catch (Exception ex) { Log.Error("Ortak klasörü okuma", ex); }
            try { BeginInvoke((Action)(() => { syncOkuyor = false; if (okunan != null) Esitle(okunan); })); }
            catch { syncOkuyor = false; }
        }) { IsBackground = true, Name = "esitleme" }.Start();
    }

    // Zamanlayıcının okuduklarını veriye katar.
    internal void Esitle(List<Store.Okunan> okunan)
    {
        try { SyncSonrasi(Store.SyncUygula(db, okunan)); }
        catch (Exception ex) { Log.Error("Ortak klasör eşitlemesi", ex); }
    }

    // Her eşitlemeden sonra: farklı şifreli bilgisayar varsa şifresi sorulur; veri değiştiyse iki bilgisayarda
    // ayrı ayrı eklenmiş Medula hatırlatmaları birleşir, aynı TC'li kartlar bildirilir, bölümler yenilenir.
    void SyncSonrasi(bool degisti)
    {
        if (SifreSor()) degisti = true;
        if (!degisti) return;
        bool kaydet = false;
        if (!Lic.ReadOnly)
        {
            kaydet = Bag.CiftHatirlatma(db).Count > 0;
            var cift = Bag.CiftKartBildirimi(db);
            if (cift != null)
            {
                db.notices.Add(new Notice { id = U.NewId(), time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), title = cift[0], text = cift[1] });
                kaydet = true;
            }
        }
        if (kaydet) Kaydet();
        Yenile();
        AyarlariUygula();
        Baslik();
    }

    bool SifreSor()
    {
        bool katildi = false;
        foreach (string file in Store.ForeignPeers.ToList())
        {
            if (!sifreSorulan.Add(file)) continue;
            string pw = Program.AskRawPassword("Diğer bilgisayarın şifresi (" + Path.GetFileNameWithoutExtension(file) + ")");
            if (pw == null) continue;
            if (SifreyleKatil(file, pw)) katildi = true;
            else MessageBox.Show(this, "Şifre yanlış: " + Path.GetFileName(file) + " bu bilgisayarın verisine katılmadı.\n\nProgram yeniden açılınca şifre yeniden sorulur.",
                "ObmeRex", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }
        return katildi;
    }

    // Farklı anahtarla şifreli dosyayı o bilgisayarın şifresiyle birleştirir; şifre yanlışsa false.
    bool SifreyleKatil(string file, string pw)
    {
        try { Store.JoinPeer(db, file, pw); return true; }
        catch (System.Security.Cryptography.CryptographicException) { return false; }
    }
}
