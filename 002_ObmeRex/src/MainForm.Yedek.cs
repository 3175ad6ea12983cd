using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

// Yedekler, sistem durumu, personel girişleri, güncelleme ve hesap denetimi: Ayarlar'ın bu düğmeleri
// ve program açıkken saatte bir çalışan yedek / yedek testi / hesap denetimi.
partial class MainForm
{
    Timer yedekTimer;
    bool hesapSoruluyor;

    static string Simdi() { return DateTime.Now.ToString("yyyy-MM-dd HH:mm"); }

    partial void YedekKur()
    {
        if (AppInfo.Demo) return;
        // Saatte bir: saatlik ve günlük yedek, ikinci yere kopya, vakti geldiyse yedek testi, hesap denetimi.
        yedekTimer = new Timer { Interval = 60 * 60 * 1000 };
        yedekTimer.Tick += delegate { YedekZamani(); HesapDenetle(); };
        yedekTimer.Start();
        HandleCreated += delegate { HesapDenetle(); };
        FormClosed += delegate { yedekTimer.Stop(); };
    }

    partial void YedekAyarlari(SettingsDialog dlg)
    {
        dlg.DoBackupNow = () =>
        {
            if (!YazmaIzni()) return;
            string yazi;
            try { yazi = YedekAl(); }
            catch (Exception ex) { Log.Error("Yedek", ex); yazi = "Yedek alınamadı: " + ex.Message; }
            MessageBox.Show(dlg, yazi, "Yedekleme", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        dlg.DoTestBackups = () =>
        {
            if (!YazmaIzni()) return;
            MessageBox.Show(dlg, YedekTest(), "Yedek testi", MessageBoxButtons.OK, db.settings.backupTestOk ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        };
        dlg.DoUsbSetup = () =>
        {
            if (!YazmaIzni()) return;
            string kok = null;
            foreach (DriveInfo d in DriveInfo.GetDrives())
            {
                try { if (d.DriveType == DriveType.Removable && d.IsReady) { kok = d.RootDirectory.FullName; break; } }
                catch { }
            }
            MessageBox.Show(dlg, kok == null ? "Takılı USB bellek bulunamadı. Belleği takıp yeniden deneyin." : UsbKur(kok), "USB bellek", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        dlg.DoHealth = () => SistemDurumuGoster(dlg);
        dlg.DoNotes = () => SurumNotlari(dlg);
        dlg.DoStaff = () => PersonelGoster(dlg);
        dlg.DoCheckUpdate = () =>
        {
            Cursor.Current = Cursors.WaitCursor;
            string yazi = GuncellemeDenetle();
            Cursor.Current = Cursors.Default;
            MessageBox.Show(dlg, yazi, "Güncellemeler", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
    }

    // ---------- yedekler ----------

    // Şimdi yedekle: son hali kaydedip saatlik yedek, ikinci yer seçiliyse oraya da kopya.
    internal string YedekAl()
    {
        Denetim("Yedek alındı", "");
        Kaydet();
        Store.Bekle();
        string dosya = Store.HourlyBackup();
        string yazi = dosya != null ? "✔ Yedek alındı:\n" + dosya : "Son yedek zaten güncel; yeni değişiklik yok.";
        if (!string.IsNullOrEmpty(db.settings.backupDir2))
        {
            string err = IkinciKopya();
            yazi += err == null ? "\n\n✔ İkinci yere de kopyalandı: " + db.settings.backupDir2 : "\n\n⚠ İkinci yere kopyalanamadı: " + err;
            Kaydet();
        }
        return yazi;
    }

    string IkinciKopya()
    {
        string err = Store.SecondaryCopy(db.settings.backupDir2);
        if (err == null) db.settings.backup2LastOk = Simdi();
        else Log.Info("İkinci yedek yerine kopyalanamadı: " + err);
        return err;
    }

    // Saatlik zamanlayıcı: Store'un saatlik ve günlük yedekleri, ardından ikinci yer; vakti geldiyse test.
    internal void YedekZamani()
    {
        try
        {
            Store.HourlyBackup();
            Store.DailyBackup();
            bool degisti = false;
            if (!string.IsNullOrEmpty(db.settings.backupDir2)) { IkinciKopya(); degisti = true; }
            DateTime son;
            if (!DateTime.TryParseExact(db.settings.backupTestLast ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out son)
                || (DateTime.Now - son).TotalDays >= (db.settings.backupTestDays ?? 7))
                YedekTest();
            else if (degisti) Kaydet();
        }
        catch (Exception ex) { Log.Error("Zamanlı yedek", ex); }
    }

    static string EnYeni(string klasor, string desen)
    {
        return Directory.Exists(klasor) ? Directory.GetFiles(klasor, desen).OrderByDescending(x => x).FirstOrDefault() : null;
    }

    // Son saatlik, son günlük ve ikinci yerdeki son yedek açılıp denenir; sonuç ayarlara yazılır.
    internal string YedekTest()
    {
        var dosyalar = new List<string> { EnYeni(Store.HourlyDir, "saatlik-*.json"), EnYeni(Store.BackupDir, "otomatik-*.json") };
        if (!string.IsNullOrEmpty(db.settings.backupDir2)) dosyalar.Add(EnYeni(Path.Combine(db.settings.backupDir2, "EczaneVeresiyeYedek"), "veresiye-*.json"));
        dosyalar = dosyalar.Where(x => x != null).ToList();
        var satirlar = new List<string>();
        string bozuk = null, ilk = null;
        foreach (string f in dosyalar)
        {
            string info;
            bool iyi = Store.VerifyFile(f, out info);
            satirlar.Add((iyi ? "✔ " : "⚠ ") + f + "\n     " + info);
            if (!iyi && bozuk == null) bozuk = Path.GetFileName(f) + ": " + info;
            if (ilk == null) ilk = info;
        }
        Settings s = db.settings;
        s.backupTestLast = Simdi();
        s.backupTestOk = dosyalar.Count > 0 && bozuk == null;
        s.backupTestResult = dosyalar.Count == 0 ? "Yedek bulunamadı" : bozuk != null ? "⚠ Bozuk yedek – " + bozuk : "Yedek sağlam (" + ilk + ")";
        Denetim("Yedekler denendi", s.backupTestResult);
        Kaydet();
        return dosyalar.Count == 0 ? "Denenecek yedek bulunamadı. Önce \"Şimdi yedekle\" ile yedek alın." : string.Join("\n", satirlar);
    }

    // Takılı bellek ikinci yedek yeri olur; ilk kopya hemen alınır.
    internal string UsbKur(string kok)
    {
        string err = Store.SecondaryCopy(kok);
        if (err != null) return "USB belleğe kopyalanamadı: " + err;
        db.settings.backupDir2 = kok;
        db.settings.backup2LastOk = db.settings.usbLastOk = Simdi();
        Denetim("USB bellek yedek yeri yapıldı", kok);
        Kaydet();
        return "✔ USB bellek (" + kok + ") otomatik yedek yeri yapıldı; ilk kopya alındı: " + Path.Combine(kok, "EczaneVeresiyeYedek");
    }

    // ---------- sistem durumu ----------

    static int? GunOnce(string tarih)
    {
        DateTime t;
        if (!DateTime.TryParseExact(tarih ?? "", "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture, DateTimeStyles.None, out t)) return null;
        return (int)(DateTime.Now - t).TotalDays;
    }

    // Ayarların kaydettiği durum: [konu, durum]; uyarılar "⚠" ile başlar. Aynı özet Hesap.Check ile gider.
    internal List<string[]> SistemDurumu()
    {
        Settings s = db.settings;
        var l = new List<string[]>();
        string yedek = new[] { EnYeni(Store.HourlyDir, "saatlik-*.json"), EnYeni(Store.BackupDir, "otomatik-*.json") }
            .Where(x => x != null).OrderByDescending(x => File.GetLastWriteTime(x)).FirstOrDefault();
        l.Add(new[] { "Son yedek", yedek == null ? "⚠ yok" : File.GetLastWriteTime(yedek).ToString("yyyy-MM-dd HH:mm") });
        int uyar = s.offsiteWarnDays ?? 7;
        int? dis = GunOnce(s.backup2LastOk);
        l.Add(new[] { "Bilgisayar dışı yedek", string.IsNullOrEmpty(s.backupDir2) ? (AppInfo.LocalOnly ? "kapalı (veriler yalnızca bu bilgisayarda)" : "⚠ yer seçilmedi")
            : dis == null ? "⚠ henüz yok" : (uyar > 0 && dis >= uyar ? "⚠ " + dis + " gündür yok – son: " : "son: ") + s.backup2LastOk });
        l.Add(new[] { "Yedek testi", string.IsNullOrEmpty(s.backupTestLast) ? "⚠ henüz yapılmadı" : (s.backupTestOk ? "" : "⚠ ") + s.backupTestLast + " – " + (s.backupTestResult ?? "") });
        int gun = s.healthDays ?? 3;
        l.Add(new[] { "Medula okuma", Okuma(s.hMedulaSeen, s.hMedulaOk, gun) });
        l.Add(new[] { "Otomasyon okuma", Okuma(s.hBotanikSeen, s.hBotanikOk, gun) });
        l.Add(new[] { "2. bilgisayar bağlantısı", BagYazi() ?? "yok (tek bilgisayar)" });
        var st = Lic.Current;
        l.Add(new[] { "Lisans", st.Mode == Lic.Mode.Licensed ? st.Key.PlanText + (st.Key.Plan == "omur" ? "" : " · bitiş " + st.End.ToString("dd.MM.yyyy"))
            : st.Mode == Lic.Mode.Trial ? "deneme – " + st.DaysLeft + " gün kaldı" : "⚠ süresi doldu – salt okunur" });
        l.Add(new[] { "Kayıt zinciri", Chain.Last == null ? "denetlenmedi" : Chain.Last.Ok ? "sağlam" : "⚠ " + Chain.Last.Detail });
        l.Add(new[] { "Kurtarma anahtarı", string.IsNullOrEmpty(s.recCreated) ? "⚠ yok" : s.recCreated });
        Hesap.HealthText = string.Join("; ", l.Select(x => x[0] + ": " + x[1]));
        return l;
    }

    // Ekran açıkken okunamıyorsa (son görülme son okumadan healthDays gün sonra) uyarı.
    static string Okuma(string gorulme, string okundu, int gun)
    {
        if (string.IsNullOrEmpty(gorulme)) return "açık görülmedi";
        int? g = GunOnce(gorulme), o = GunOnce(okundu);
        if (o == null || (g != null && o - g >= gun)) return "⚠ okunamıyor – son okuma: " + (okundu ?? "hiç");
        return "son okuma: " + okundu;
    }

    void SistemDurumuGoster(IWin32Window owner)
    {
        var durum = SistemDurumu();
        using (var f = new Form
        {
            Text = "Sistem durumu", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(720), U.P(400)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None };
            lv.Columns.Add("Konu", U.P(200)); lv.Columns.Add("Durum", U.P(480));
            foreach (string[] x in durum)
                lv.Items.Add(new ListViewItem(x) { ForeColor = x[1].StartsWith("⚠") ? U.Red : lv.ForeColor, UseItemStyleForSubItems = true });
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
            var kapat = U.Btn("Kapat"); kapat.DialogResult = DialogResult.Cancel;
            alt.Controls.Add(kapat);
            f.Controls.Add(lv); f.Controls.Add(alt);
            f.CancelButton = kapat;
            Theme.Apply(f);
            f.ShowDialog(owner);
        }
    }

    // ---------- sürüm notları ----------

    void SurumNotlari(IWin32Window owner)
    {
        using (var f = new Form
        {
            Text = "Sürüm notları", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(680), U.P(520)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            // AppInfo.Notes en yenisi üstte.
            var t = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Text = string.Join("\r\n\r\n", AppInfo.Notes.Select(n => n[0] + " – " + n[1] + "\r\n" + n[2].Replace("\n", "\r\n"))) };
            t.Select(0, 0);
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
            var kapat = U.Btn("Kapat"); kapat.DialogResult = DialogResult.Cancel;
            alt.Controls.Add(kapat);
            f.Controls.Add(t); f.Controls.Add(alt);
            f.CancelButton = kapat;
            Theme.Apply(f);
            f.ShowDialog(owner);
        }
    }

    // ---------- personel ----------

    // Personel eklenir (şifre Program.AskPassword'ün denediği gibi tuz + U.Hash); hata metni ya da null.
    internal string PersonelEkle(string ad, string sifre)
    {
        ad = (ad ?? "").Trim();
        if (ad.Length == 0) return "Personelin adını yazın.";
        if ((sifre ?? "").Length < 4) return "Şifre en az 4 karakter olmalı.";
        var p = new Staff { id = U.NewId(), name = ad, salt = U.NewId(), active = true };
        p.hash = U.Hash(p.salt, sifre);
        db.staff.Add(p);
        Denetim("Personel eklendi", ad);
        Kaydet();
        return null;
    }

    internal void PersonelEtkin(Staff p, bool etkin)
    {
        p.active = etkin;
        Denetim(etkin ? "Personel etkinleştirildi" : "Personel pasif yapıldı", p.name);
        Kaydet();
    }

    internal void PersonelSil(Staff p)
    {
        db.staff.Remove(p);
        Denetim("Personel silindi", p.name);
        Kaydet();
    }

    void PersonelGoster(IWin32Window owner)
    {
        using (var f = new Form
        {
            Text = "Personel girişleri", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(620), U.P(420)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            lv.Columns.Add("Ad", U.P(300)); lv.Columns.Add("Durum", U.P(150));
            var ekle = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(U.P(8)) };
            var tAd = new TextBox { Width = U.P(180) };
            var tSifre = new TextBox { Width = U.P(140), UseSystemPasswordChar = true };
            U.Cue(tAd, "Ad"); U.Cue(tSifre, "Şifre (en az 4)");
            var ekleBtn = U.Btn("➕ Ekle", U.Accent);
            ekle.Controls.Add(tAd); ekle.Controls.Add(tSifre); ekle.Controls.Add(ekleBtn);
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
            var kapat = U.Btn("Kapat"); kapat.DialogResult = DialogResult.Cancel;
            var sil = U.Btn("Sil");
            var etkin = U.Btn("Etkin / pasif");
            alt.Controls.Add(kapat); alt.Controls.Add(sil); alt.Controls.Add(etkin);
            f.Controls.Add(lv); f.Controls.Add(ekle); f.Controls.Add(alt);
            f.CancelButton = kapat;
            Action doldur = () =>
            {
                lv.Items.Clear();
                foreach (Staff p in db.staff)
                    lv.Items.Add(new ListViewItem(new[] { p.name ?? "", p.active ? "etkin" : "pasif (giremez)" }) { Tag = p });
            };
            ekleBtn.Click += delegate
            {
                if (!YazmaIzni()) return;
                string err = PersonelEkle(tAd.Text, tSifre.Text);
                if (err != null) { MessageBox.Show(f, err, f.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                tAd.Text = tSifre.Text = "";
                doldur();
            };
            etkin.Click += delegate
            {
                if (lv.SelectedItems.Count == 0 || !YazmaIzni()) return;
                var p = (Staff)lv.SelectedItems[0].Tag;
                PersonelEtkin(p, !p.active);
                doldur();
            };
            sil.Click += delegate
            {
                if (lv.SelectedItems.Count == 0 || !YazmaIzni()) return;
                var p = (Staff)lv.SelectedItems[0].Tag;
                if (MessageBox.Show(f, "\"" + p.name + "\" silinsin mi?", f.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                PersonelSil(p);
                doldur();
            };
            doldur();
            f.Controls.Add(new Label { Dock = DockStyle.Top, Height = U.P(44), Text = "Personel tanımlıysa açılışta kimin girdiği sorulur; herkes kendi adı ve şifresiyle girer. Pasif personel giremez.", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(U.P(8), 0, 0, 0) });
            Theme.Apply(f);
            f.ShowDialog(owner);
        }
    }

    // ---------- güncelleme, hesap ----------

    // İlk sürümdeki tek güncelleme bilgisi: Hesap.PollMessages'ın "guncelle" bayrağı.
    internal string GuncellemeDenetle()
    {
        int okunmamis, toplam; bool yeni;
        bool ok;
        try { ok = Hesap.PollMessages(out okunmamis, out toplam, out yeni); }
        catch (Exception ex) { Log.Error("Güncelleme denetimi", ex); ok = yeni = false; }
        if (!ok) return "ObmeRex sunucusuna ulaşılamadı. İnternet bağlantısını kontrol edip yeniden deneyin.";
        return yeni ? "Yeni bir ObmeRex sürümü bekliyor (bu bilgisayardaki: " + AppInfo.Version + ")." : "ObmeRex güncel (" + AppInfo.Version + ").";
    }

    // Hesap geçerli mi (HealthText ile); ağ sorgusu arka planda.
    void HesapDenetle()
    {
        SistemDurumu();
        string kullanici = Hesap.Session == null ? null : Hesap.Session.user;
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            Hesap.Result r;
            try { r = Hesap.Check(); }
            catch (Exception ex) { Log.Error("Hesap denetimi", ex); return; }
            if (r.Ok) return;
            try { BeginInvoke((Action)(() => HesapReddedildi(kullanici, r))); } catch { }
        });
    }

    // Açılıştaki gibi: hesap geçerli değilse hesapla yeniden girilir; vazgeçilirse program kapanır.
    internal void HesapReddedildi(string kullanici, Hesap.Result r)
    {
        if (hesapSoruluyor) return;
        hesapSoruluyor = true;
        try
        {
            Log.Info("Hesap denetimi geçmedi: " + (r.Code ?? "") + " " + (r.Error ?? ""));
            if (Program.AskAccount(kullanici, r.Error ?? "İnternete bağlanılamadı ve internetsiz çalışma süresi (" + Hesap.OfflineDays + " gün) doldu.") != null) return;
            cikis = true;
            Close();
        }
        finally { hesapSoruluyor = false; }
    }
}
