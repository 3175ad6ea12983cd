using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

// Ana pencere: solda simge menüsü (ray), sağda seçili bölüm; saat yanında simge.
// Bölümler ayrı dosyalarda (MainForm.<Bölüm>.cs) kendi panellerini doldurur.
partial class MainForm : Form
{
    readonly Db db;
    /// <summary>
    /// True while a /tray start has not been shown yet. The window is shown once fully transparent
    /// and hidden at Shown: under Mono a window that was never shown gets no timer ticks.
    /// </summary>
    bool gizli;
    /// <summary>
    /// Set when the window must really close (tray menu "Çıkış", restart), so closing does not
    /// only hide it to the tray.
    /// </summary>
    bool cikis;
    bool tepsiBalonuGosterildi, hataAcik, kurulumBakildi;

    readonly NotifyIcon tray;
    readonly Panel rail, icerik;
    readonly FlowLayoutPanel railUst, railAlt;
    readonly Label lisansSerit, kesintiSerit;
    readonly Dictionary<string, Panel> alanlar = new Dictionary<string, Panel>();
    readonly Dictionary<string, RailButton> railDugmeleri = new Dictionary<string, RailButton>();
    readonly RailButton gorusBtn;
    string alan;

    // Açılıştaki ilk Acilis.SureMs boyunca gelen bildirimler toplanıp tek özet olarak gösterilir.
    readonly List<Acilis.Bildirim> acilisBildirimleri = new List<Acilis.Bildirim>();
    bool acilisBitti;
    readonly Timer acilisTimer, kesintiTimer, mesajTimer;

    // İki bilgisayar arası bağlantı (ana bilgisayarda sunucu, diğerinde istemci); başlatan bölüm doldurur.
    internal BagSunucu bagSunucu;
    internal BagIstemci bagIstemci;

    // Bölüm dosyalarının dolduracağı yerler.
    partial void BugunKur(Panel p);
    partial void HastalarKur(Panel p);
    partial void BekleyenKur(Panel p);
    partial void GorevlerKur(Panel p);
    partial void GorusKur(Panel p);
    // Hasta kartına düğme ekleyen ya da açılışta zamanlayıcısını kuran bölümler.
    partial void ParaKur();
    partial void MesajKur();
    partial void MedulaKur();
    partial void VeriKur();
    partial void YedekKur();
    partial void SyncKur();
    // Veri değişince bölümler kendini yeniler (Yenile).
    partial void BugunYenile();
    partial void BekleyenYenile();
    partial void GorevlerYenile();
    // Ayarlar penceresinin bölümlere bırakılan düğmeleri.
    partial void YedekAyarlari(SettingsDialog dlg);
    partial void MesajAyarlari(SettingsDialog dlg);

    public MainForm(Db db, bool startHidden)
    {
        this.db = db;
        gizli = startHidden;
        if (gizli) { Opacity = 0; ShowInTaskbar = false; }

        Font = new Font(U.FontName, U.FontSize);
        StartPosition = FormStartPosition.CenterScreen;
        var wa = Screen.PrimaryScreen.WorkingArea;
        Size = new Size(Math.Min(U.P(1280), wa.Width), Math.Min(U.P(800), wa.Height));
        MinimumSize = new Size(Math.Min(U.P(900), wa.Width), Math.Min(U.P(560), wa.Height));
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

        // Lisans / deneme durumu; demoda lisans hiç sorulmaz (deneme süresi de başlatılmaz).
        if (!AppInfo.Demo)
        {
            bool degisti;
            Lic.Evaluate(db.settings, out degisti);
            if (degisti) Kaydet();
        }
        AyarlariUygula();

        // sol: simge menüsü. Görüş ve Ayarlar sol altta.
        rail = new Panel { Dock = DockStyle.Left, Width = U.P(76), Padding = new Padding(U.P(6), U.P(10), U.P(6), U.P(8)) };
        railUst = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        railAlt = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true };
        rail.Controls.Add(railUst);
        rail.Controls.Add(railAlt);

        // sağ: bölümler + üstte durum şeritleri
        icerik = new Panel { Dock = DockStyle.Fill };
        lisansSerit = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = U.P(34), Visible = false,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(U.P(14), 0, U.P(14), 0),
            Font = new Font(U.FontName, U.FontSize, FontStyle.Bold),
        };
        kesintiSerit = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = U.P(34), Visible = false,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(U.P(14), 0, U.P(14), 0),
            Text = "⚠ Ortak klasöre ulaşılamıyor: değişiklikler bu bilgisayarda saklanıyor, ulaşılınca kendiliğinden aktarılacak.",
        };

        Alan("Bugün", Glyph.Calendar, "Bugün panosu", railUst);
        Alan("Hastalar", Glyph.People, "Hastalar", railUst);
        Alan("Bekleyen", Glyph.Package, "Bekleyen ilaçlar", railUst);
        Alan("Görevler", Glyph.Check, "Eczane görevleri", railUst);
        gorusBtn = Alan("Görüş", Glyph.Chat, "ObmeRex ekibiyle yazışmalar", railAlt);
        var ayarBtn = new RailButton(Glyph.Sliders, "Ayarlar") { Caption = "Ayarlar", Named = true };
        ayarBtn.Click += delegate { AyarlariAc(); };
        railAlt.Controls.Add(ayarBtn);
        railDugmeleri["Ayarlar"] = ayarBtn;

        // Docking runs from the last added control back: the strips take the top, the rail the
        // left, and the section host fills what is left.
        Controls.Add(icerik);
        Controls.Add(kesintiSerit);
        Controls.Add(lisansSerit);
        Controls.Add(rail);
        Theme.Apply(this);
        rail.BackColor = railUst.BackColor = railAlt.BackColor = Theme.Rail;
        lisansSerit.BackColor = U.Red; lisansSerit.ForeColor = Color.White;
        kesintiSerit.BackColor = Color.FromArgb(242, 166, 40); kesintiSerit.ForeColor = Color.FromArgb(40, 25, 0);
        // Ekran kısaysa menü yalnızca simgelere döner.
        rail.Resize += delegate { RailBoyu(); };
        RailBoyu();

        BugunKur(alanlar["Bugün"]);
        HastalarKur(alanlar["Hastalar"]);
        BekleyenKur(alanlar["Bekleyen"]);
        GorevlerKur(alanlar["Görevler"]);
        GorusKur(alanlar["Görüş"]);
        ParaKur();
        MesajKur();
        MedulaKur();
        VeriKur();
        YedekKur();
        SyncKur();
        Sec(db.settings.noStartDash ? "Hastalar" : "Bugün");
        LisansGoster();

        // saat yanı simgesi
        var menu = new ContextMenuStrip();
        menu.Items.Add("ObmeRex'u aç", null, delegate { ShowFromTray(); });
        menu.Items.Add("Çıkış", null, delegate { cikis = true; Close(); });
        tray = new NotifyIcon { Icon = Icon ?? SystemIcons.Application, Text = "ObmeRex", ContextMenuStrip = menu, Visible = true };
        tray.DoubleClick += delegate { ShowFromTray(); };
        tray.BalloonTipClicked += delegate
        {
            // Özet bildirimin ayrıntısı Bugün panosunda; bir bölümün adını taşıyan bildirim o bölümü açar.
            string ad = tray.Tag as string == "ozet" ? "Bugün" : tray.Tag as string;
            if (ad != null && alanlar.ContainsKey(ad)) { ShowFromTray(); if (!gizli) Sec(ad); }
        };

        acilisTimer = new Timer { Interval = Acilis.SureMs };
        acilisTimer.Tick += delegate
        {
            acilisTimer.Stop();
            acilisBitti = true;
            Balon(Acilis.Ozet(acilisBildirimleri, Visible && alan == "Bugün"));
            acilisBildirimleri.Clear();
        };
        acilisTimer.Start();

        kesintiTimer = new Timer { Interval = 10000 };
        kesintiTimer.Tick += delegate
        {
            try
            {
                // Store.FlushPending yalnız ortak klasöre yeniden ulaşılınca yazar.
                if (!Store.Pending || Store.FlushPending(db)) { kesintiSerit.Visible = false; kesintiTimer.Stop(); }
            }
            catch (Exception ex) { Log.Error("Bekleyen değişiklikleri aktarma", ex); }
        };

        // Görüş düğmesindeki okunmamış cevap sayısı; ağ sorgusu arka planda.
        mesajTimer = new Timer { Interval = 10 * 60 * 1000 };
        mesajTimer.Tick += delegate { MesajSay(); };
        if (!AppInfo.Demo)
        {
            HandleCreated += delegate { MesajSay(); };
            mesajTimer.Start();
        }
        BagKur();

        FormClosing += (s, e) =>
        {
            // Kapatınca saat yanında çalışmaya devam eder (Ayarlar'dan değişir).
            if (!cikis && !db.settings.exitOnClose && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                if (!tepsiBalonuGosterildi && !db.settings.noBalloons)
                {
                    tepsiBalonuGosterildi = true;
                    tray.ShowBalloonTip(4000, "ObmeRex çalışmaya devam ediyor", "Saat yanındaki simgeden yeniden açabilirsiniz.", ToolTipIcon.Info);
                }
            }
        };
        FormClosed += delegate
        {
            tray.Visible = false;
            tray.Dispose();
            acilisTimer.Stop(); kesintiTimer.Stop(); mesajTimer.Stop();
            if (bagSunucu != null) bagSunucu.Dispose();
            if (bagIstemci != null) bagIstemci.Dispose();
        };
        Shown += delegate
        {
            if (gizli) { Hide(); Opacity = 1; return; }
            BeginInvoke((Action)KurulumSonrasi);
        };
    }

    // ---------- pencere, ray ----------

    public void ShowFromTray()
    {
        // Gizli (tepsi) açılışta şifre sorulmadı; pencere ilk kez açılırken sorulur.
        if (!Program.Unlocked && !AppInfo.Demo)
        {
            string typed;
            if (!Program.SkipPassword(db.settings, db.staff, out typed)
                && !Program.AskPassword(db.settings, db.staff, out typed)) return;
            Program.Unlocked = true;
            Program.EnsureEncryption(db, typed, this);
        }
        if (gizli) { gizli = false; Opacity = 1; ShowInTaskbar = true; }
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        BringToFront();
        Activate();
        BeginInvoke((Action)KurulumSonrasi);
    }

    RailButton Alan(string ad, string glyph, string ipucu, FlowLayoutPanel yer)
    {
        var p = new Panel { Dock = DockStyle.Fill, Visible = false };
        alanlar[ad] = p;
        icerik.Controls.Add(p);
        var b = new RailButton(glyph, ipucu) { Caption = ad, Named = true };
        b.Click += delegate { Sec(ad); };
        railDugmeleri[ad] = b;
        yer.Controls.Add(b);
        return b;
    }

    internal void Sec(string ad)
    {
        alan = ad;
        foreach (var kv in alanlar) kv.Value.Visible = kv.Key == ad;
        foreach (var kv in railDugmeleri) { kv.Value.Selected = kv.Key == ad; kv.Value.Invalidate(); }
    }

    // Simgelerin altında adları; ray kısaysa yalnız simgeler.
    void RailBoyu()
    {
        int n = railDugmeleri.Count;
        bool adli = rail.ClientSize.Height - rail.Padding.Vertical >= n * (U.P(62) + U.P(6));
        foreach (var b in railDugmeleri.Values)
        {
            b.Named = adli;
            b.Size = adli ? new Size(U.P(64), U.P(62)) : new Size(U.P(48), U.P(48));
            b.Margin = new Padding(adli ? 0 : U.P(8), 0, 0, U.P(6));
            b.Invalidate();
        }
    }

    // Başlıkta eczane adı ve lisans / deneme durumu.
    void Baslik()
    {
        string ad = string.IsNullOrWhiteSpace(db.settings.pharmacyName) ? "ObmeRex" : "ObmeRex – " + db.settings.pharmacyName;
        if (AppInfo.Demo) { Text = ad + " – DEMO (hiçbir şey kaydedilmez)"; return; }
        var st = Lic.Current;
        string durum;
        if (st.Mode == Lic.Mode.Licensed)
            durum = "Lisans: " + st.Key.PlanText + (st.Key.Plan == "omur" ? "" : " · bitiş " + st.End.ToString("dd.MM.yyyy"));
        else if (st.Mode == Lic.Mode.Trial)
            durum = st.DaysLeft > 0 ? "Deneme: " + st.DaysLeft + " gün kaldı" : "Deneme: son gün";
        else
            durum = "Lisans süresi doldu – salt okunur";
        Text = ad + " – " + durum;
    }

    void LisansGoster()
    {
        Baslik();
        if (AppInfo.Demo) return;
        var st = Lic.Current;
        if (Lic.ReadOnly)
        {
            lisansSerit.Text = "Lisans süresi doldu (" + st.End.ToString("dd.MM.yyyy") + "): program salt okunur, kayıtlar görülebilir ve yazdırılabilir. Lisans için: " + Lic.SellerMail;
            lisansSerit.Visible = true;
            Bildir("⚠ Lisans süresi doldu", "Program salt okunur: kayıtlar görülebilir, değiştirilemez.", ToolTipIcon.Warning, null);
        }
        if (st.Note != null) Bildir("⚠ Lisans", st.Note, ToolTipIcon.Warning, null);
    }

    // ---------- veri ----------

    // Diğer sınıfların ana pencereden beklediği ayar ve veri kopyaları.
    internal void AyarlariUygula()
    {
        Settings s = db.settings;
        Rem.Cfg = s;
        InfoCard.Seconds = s.cardSeconds ?? 25;
        Store.DailyKeep = s.dailyKeep ?? 90;
        Store.HourlyKeep = s.hourlyKeep ?? 24;
        Store.SecondKeep = s.secondKeep ?? 60;
        CustomerDialog.FamilyList = db.customers.Select(c => (c.group ?? "").Trim()).Where(g => g.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(g => g, StringComparer.CurrentCulture).ToArray();
        Medula.EczaneBarkodlari = new Dictionary<string, string>(db.barcodes);
    }

    // Veri değişince (eşitleme, içe aktarma) bütün bölümler yeniden doldurulur.
    internal void Yenile()
    {
        HastalarYenile();
        BugunYenile();
        BekleyenYenile();
        GorevlerYenile();
    }

    // Süre dolduysa (salt okunur) hiçbir değişiklik yapılmaz.
    internal bool YazmaIzni()
    {
        if (!Lic.ReadOnly) return true;
        MessageBox.Show(this, "Lisans süresi doldu; program salt okunur. Kayıtlar görülebilir ve yazdırılabilir, değiştirilemez.\n\nLisans için: " + Lic.SellerMail,
            "ObmeRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return false;
    }

    internal void Denetim(string action, string detail)
    {
        db.audit.Add(new AuditEntry { time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), action = action, detail = detail, user = Program.CurrentUser });
    }

    internal void Kaydet()
    {
        try { Store.Save(db); }
        catch (Exception ex)
        {
            Log.Error("Kayıt", ex);
            MessageBox.Show(IsHandleCreated ? this : null, "Kaydedilemedi:\n" + ex.Message, "ObmeRex", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    public void ArkaKayitHatasi(Exception ex)
    {
        // Aynı anda birden çok hata kutusu açılmasın.
        if (hataAcik) return;
        hataAcik = true;
        try
        {
            MessageBox.Show(this, "Son değişiklik diske yazılamadı:\n" + ex.Message + "\n\nProgramı kapatmadan önce sorunu giderin (disk dolu mu, dosya başka programda açık mı?). Sorun sürerse Ayarlar → Sistem → Hata günlüğü.",
                "Kayıt hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally { hataAcik = false; }
    }

    public void ArkaKesintiGoster()
    {
        kesintiSerit.Visible = true;
        kesintiTimer.Start();
    }

    // ---------- bildirim ----------

    // Açılışta toplanır ve Acilis.SureMs sonra tek özet olur; sonrasında hemen gösterilir.
    internal void Bildir(string baslik, string yazi, ToolTipIcon simge, string etiket)
    {
        var b = new Acilis.Bildirim { Ms = 10000, Baslik = baslik, Yazi = yazi, Simge = simge, Etiket = etiket };
        if (!acilisBitti) acilisBildirimleri.Add(b);
        else Balon(b);
    }

    void Balon(Acilis.Bildirim b)
    {
        if (b == null || db.settings.noBalloons) return;
        tray.Tag = b.Etiket;
        tray.ShowBalloonTip(b.Ms, b.Baslik ?? "ObmeRex", b.Yazi ?? "", b.Simge);
    }

    void MesajSay()
    {
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            int okunmamis, toplam; bool guncelle;
            try { if (!Hesap.PollMessages(out okunmamis, out toplam, out guncelle)) return; }
            catch (Exception ex) { Log.Error("Mesaj denetimi", ex); return; }
            try { BeginInvoke((Action)(() => { gorusBtn.Badge = okunmamis; gorusBtn.Invalidate(); })); } catch { }
        });
    }

    // ---------- kurulumdan sonra ----------

    // Kurulum sihirbazının seçilen adımları (Program.ApplySetup yazar) ilk açılışta bir kez yapılır.
    void KurulumSonrasi()
    {
        if (kurulumBakildi || AppInfo.Demo) return;
        kurulumBakildi = true;
        string dosya = Path.Combine(Store.Dir, Program.PostSetupFile);
        string[] adimlar;
        try
        {
            if (!File.Exists(dosya)) return;
            adimlar = File.ReadAllLines(dosya).Select(x => x.Trim()).ToArray();
            File.Delete(dosya);
        }
        catch (Exception ex) { Log.Error("Kurulum sonrası dosyası", ex); return; }
        KurulumAdimlari(adimlar);
    }

    internal void KurulumAdimlari(string[] adimlar)
    {
        foreach (string adim in adimlar)
        {
            switch (adim)
            {
                case "kurtarma":
                    KurtarmaAnahtari(this);
                    break;
                case "tur":
                    Tur();
                    break;
                case "excel":
                    ExcelAc();
                    break;
                case "kilavuz":
                    try { Process.Start("https://kilavuz.example/yardim"); db.settings.guideOpened = true; Kaydet(); }
                    catch (Exception ex) { Log.Error("Kullanım kılavuzu", ex); }
                    break;
                case "hosgeldin":
                    if (Acilis.HosgeldinKutusu(adimlar))
                        MessageBox.Show(this, "Hoş geldiniz! ObmeRex kullanıma hazır.\n\nSoldaki menüden Hastalar'a geçip ilk hastanızı ekleyebilirsiniz. Bugün panosu günün işlerini gösterir; Ayarlar sol altta.",
                            "ObmeRex", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    break;
            }
        }
    }

    // Kurtarma anahtarı: oluşturulur, kaydedilir ve yazdırmak için gösterilir.
    internal void KurtarmaAnahtari(IWin32Window owner)
    {
        if (!YazmaIzni()) return;
        string key = Store.CreateRecovery();
        if (key == null)
        {
            MessageBox.Show(owner, "Kurtarma anahtarı için önce açılış şifresi gerekli (Ayarlar → Güvenlik).", "Kurtarma anahtarı", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        db.settings.recSalt = U.NewId();
        db.settings.recHash = U.Hash(db.settings.recSalt, key);
        db.settings.recCreated = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        Denetim("Kurtarma anahtarı oluşturuldu", "");
        Kaydet();

        string eczane = db.settings.pharmacyName ?? "";
        string aciklama = "Şifrenizi unutursanız giriş ekranında şifre yerine bu anahtarı yazın; verileriniz ve yedekleriniz onunla açılır.\nYazdırıp kasada saklayın, kimseyle paylaşmayın. Bu anahtar bir daha gösterilmez.";
        using (var f = new Form
        {
            Text = "Kurtarma anahtarı", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font(U.FontName, U.FontSize),
        })
        {
            var lay = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(U.P(18)) };
            var tKey = new TextBox { Text = key, ReadOnly = true, Width = U.P(460), Font = new Font(FontFamily.GenericMonospace, 16f, FontStyle.Bold), TextAlign = HorizontalAlignment.Center };
            lay.Controls.Add(new Label { Text = "🔑 " + (eczane.Length > 0 ? eczane + " – " : "") + "kurtarma anahtarı", AutoSize = true, Font = new Font(U.FontName, 12f, FontStyle.Bold), Margin = new Padding(0, 0, 0, U.P(10)) });
            lay.Controls.Add(tKey);
            lay.Controls.Add(new Label { Text = aciklama, AutoSize = true, MaximumSize = new Size(U.P(460), 0), Margin = new Padding(0, U.P(10), 0, U.P(10)) });
            var alt = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = U.P(460) };
            var ok = U.Btn("Tamam", U.Accent); ok.DialogResult = DialogResult.OK;
            var yaz = U.Btn("🖨 Yazdır");
            alt.Controls.Add(ok); alt.Controls.Add(yaz);
            lay.Controls.Add(alt);
            f.Controls.Add(lay);
            f.AcceptButton = ok;
            yaz.Click += delegate
            {
                try
                {
                    using (var pd = new PrintDocument { DocumentName = "ObmeRex kurtarma anahtarı" })
                    {
                        pd.PrintPage += (s, e) =>
                        {
                            var r = e.MarginBounds;
                            using (var fb = new Font(U.FontName, 16f, FontStyle.Bold))
                            using (var fk = new Font(FontFamily.GenericMonospace, 22f, FontStyle.Bold))
                            using (var fn = new Font(U.FontName, 11f))
                            {
                                float y = r.Top;
                                e.Graphics.DrawString("ObmeRex – KURTARMA ANAHTARI", fb, Brushes.Black, r.Left, y); y += fb.GetHeight(e.Graphics) * 1.6f;
                                e.Graphics.DrawString(eczane + "   " + db.settings.recCreated, fn, Brushes.Black, r.Left, y); y += fn.GetHeight(e.Graphics) * 2f;
                                e.Graphics.DrawString(key, fk, Brushes.Black, r.Left, y); y += fk.GetHeight(e.Graphics) * 2f;
                                e.Graphics.DrawString(aciklama, fn, Brushes.Black, new RectangleF(r.Left, y, r.Width, r.Bottom - y));
                            }
                        };
                        using (var pdlg = new PrintDialog { Document = pd, UseEXDialog = true })
                            if (pdlg.ShowDialog(f) == DialogResult.OK) pd.Print();
                    }
                }
                catch (Exception ex) { Log.Error("Kurtarma anahtarı yazdırma", ex); MessageBox.Show(f, "Yazdırılamadı: " + ex.Message + "\n\nAnahtarı kâğıda elle yazın.", "Kurtarma anahtarı"); }
            };
            Theme.Apply(f);
            f.ShowDialog(owner);
        }
    }

    // ---------- ayarlar ----------

    void AyarlariAc()
    {
        // Ayarlar yalnızca eczacı şifresiyle.
        if (!Program.IsAdmin)
        {
            string pw = Program.AskRawPassword("Ayarlar için eczacı şifresi");
            if (pw == null) return;
            if (U.Hash(db.settings.pwSalt ?? "", pw) != db.settings.pwHash)
            {
                MessageBox.Show(this, "Şifre yanlış.", "Ayarlar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
        }
        using (var dlg = new SettingsDialog(db.settings))
        {
            dlg.DoRecovery = () => KurtarmaAnahtari(dlg);
            dlg.DoOpenLog = () => { try { Process.Start(Log.File_); } catch (Exception ex) { MessageBox.Show(dlg, "Hata günlüğü açılamadı: " + ex.Message, "Hata günlüğü"); } };
            BagAyarlari(dlg);
            YedekAyarlari(dlg);
            MesajAyarlari(dlg);
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            if (!YazmaIzni()) return;
            dlg.ApplyTo(db.settings);
            string ortak = dlg.SharedFolderChange;
            if (!string.IsNullOrEmpty(ortak)) Program.JoinSettings(db.settings);
            Denetim("Ayarlar değiştirildi", "");
            Kaydet();
            AyarlariUygula();
            Baslik();
            if (ortak != null)
            {
                Denetim("Veri yeri değiştirildi", ortak.Length == 0 ? "Yalnızca bu bilgisayar" : ortak);
                Kaydet();
                string err = SetSharedFolder(ortak, this);
                if (err != null) MessageBox.Show(this, "Ortak klasör ayarlanamadı:\n" + err, "Ayarlar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (dlg.RestartNeeded && MessageBox.Show(this, "Görünüm değişikliği program yeniden açılınca uygulanır. Şimdi yeniden açılsın mı?", "Ayarlar",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                YenidenBaslat();
        }
    }

    // Program kapanır ve yeniden açılır (Program.Main /restart ile önceki kopyanın çıkmasını bekler).
    internal void YenidenBaslat()
    {
        Store.Bekle();
        try { Process.Start(Application.ExecutablePath, "/restart"); } catch (Exception ex) { Log.Error("Yeniden açma", ex); }
        cikis = true;
        Close();
    }

    /// <summary>
    /// Records where the data lives (Store reads the pointer file at start) and copies this
    /// computer's data file there. An empty path means this computer only. With a window given,
    /// the program restarts into the new place; Program's own callers restart by themselves.
    /// Returns an error text, or null.
    /// </summary>
    public static string SetSharedFolder(string path, MainForm ana)
    {
        try
        {
            string hedef;
            if (string.IsNullOrEmpty(path)) hedef = Store.LocalDataFile;
            else
            {
                string why;
                if (!LanPath.Allowed(path, out why)) return why;
                if (!Directory.Exists(path)) return "Klasöre ulaşılamıyor: " + path;
                hedef = Store.SharedFileFor(path);
            }
            Store.Bekle();
            // Bu bilgisayarın verisi yeni yere taşınır; oradaki kopya daha yeniyse o kalır.
            if (!string.Equals(hedef, Store.DataFile, StringComparison.OrdinalIgnoreCase) && File.Exists(Store.DataFile)
                && (!File.Exists(hedef) || File.GetLastWriteTimeUtc(Store.DataFile) > File.GetLastWriteTimeUtc(hedef)))
                File.Copy(Store.DataFile, hedef, true);
            if (string.IsNullOrEmpty(path)) { if (File.Exists(Store.PointerFile)) File.Delete(Store.PointerFile); }
            else File.WriteAllText(Store.PointerFile, path, new UTF8Encoding(false));
            Log.Info("Veri yeri: " + (string.IsNullOrEmpty(path) ? "yalnızca bu bilgisayar" : path));
        }
        catch (Exception ex) { Log.Error("Veri yeri değiştirme", ex); return ex.Message; }
        if (ana != null) ana.YenidenBaslat();
        return null;
    }

    // ---------- iki bilgisayar (Ayarlar → Eczanedeki 2. bilgisayar) ----------

    public string BagYazi()
    {
        if (bagSunucu != null)
        {
            int n = bagSunucu.Bagli().Count;
            return "Şu an: ana bilgisayar – " + (n > 0 ? n + " bilgisayar bağlı" : "bağlı bilgisayar yok");
        }
        if (bagIstemci != null)
            return "Şu an: ana bilgisayara bağlantı – " + (bagIstemci.Bagli ? "bağlı"
                : bagIstemci.Durum == "red" ? "ana bilgisayar bu bilgisayarı tanımıyor"
                : bagIstemci.Durum == "surum" ? "iki bilgisayarda farklı ObmeRex sürümü var"
                : "bağlanılamıyor");
        return null;
    }

    public bool BagListeVar { get { return bagSunucu != null; } }

    public void ShowBagListe(IWin32Window owner)
    {
        using (var f = new Form
        {
            Text = "Bağlı bilgisayarlar", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(620), U.P(380)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            lv.Columns.Add("Bilgisayar", U.P(200));
            lv.Columns.Add("Durum", U.P(250));
            lv.Columns.Add("Sürüm", U.P(100));
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
            var kapat = U.Btn("Kapat"); kapat.DialogResult = DialogResult.Cancel;
            var kaldir = U.Btn("Kaldır");
            alt.Controls.Add(kapat); alt.Controls.Add(kaldir);
            f.Controls.Add(lv);
            f.Controls.Add(alt);
            f.CancelButton = kapat;
            Action doldur = () =>
            {
                lv.Items.Clear();
                foreach (var r in Bag.Satirlar(Bag.Kayitlar(Bag.KayitDosya), bagSunucu.Bagli(), DateTime.Now))
                    lv.Items.Add(new ListViewItem(r));
            };
            kaldir.Click += delegate
            {
                if (lv.SelectedItems.Count == 0) return;
                string m = lv.SelectedItems[0].Text;
                if (MessageBox.Show(f, m + " kaldırılsın mı?\n\nBu bilgisayar yeniden bağlanmak için yeni kod almalı.", "Bağlı bilgisayarlar",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                bagSunucu.Kes(m);
                Bag.Kaldir(Bag.KayitDosya, m);
                Log.Info("Bağlı bilgisayar kaldırıldı: " + m);
                doldur();
            };
            doldur();
            Theme.Apply(f);
            f.ShowDialog(owner);
        }
    }

    public void BagElleAdres(IWin32Window owner)
    {
        var a = Bag.AnaOku(Bag.AnaDosya);
        if (a == null)
        {
            MessageBox.Show(owner, "Bu bilgisayar ana bilgisayara kodla bağlanmamış.", "Ana bilgisayarın adresi", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        using (var f = new Form
        {
            Text = "Ana bilgisayarın adresi", FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font(U.FontName, U.FontSize),
        })
        {
            var lay = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(U.P(16)) };
            lay.Controls.Add(new Label { Text = "Ana bilgisayarın eczane ağındaki adresi (ör. 192.168.1.20). Boş bırakılırsa ana bilgisayar ağda aranır.", AutoSize = true, MaximumSize = new Size(U.P(380), 0) });
            var t = new TextBox { Text = a.elle ?? a.adres ?? "", Width = U.P(380) };
            lay.Controls.Add(t);
            var alt = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = U.P(380) };
            var ok = U.Btn("Kaydet", U.Accent);
            var no = U.Btn("Vazgeç"); no.DialogResult = DialogResult.Cancel;
            alt.Controls.Add(ok); alt.Controls.Add(no);
            lay.Controls.Add(alt);
            f.Controls.Add(lay);
            f.AcceptButton = ok; f.CancelButton = no;
            ok.Click += delegate
            {
                string yazi = t.Text.Trim();
                string adres = Bag.AdresDuzelt(yazi);
                if (yazi.Length > 0 && adres == null)
                {
                    MessageBox.Show(f, "Bu bir eczane ağı adresi değil. Ana bilgisayarın adresini 192.168.1.20 biçiminde yazın.", f.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                a.elle = adres;
                try { Bag.AnaYaz(Bag.AnaDosya, a); }
                catch (Exception ex) { Log.Error("Ana bilgisayar adresi", ex); MessageBox.Show(f, "Kaydedilemedi: " + ex.Message, f.Text); return; }
                f.DialogResult = DialogResult.OK;
            };
            Theme.Apply(f);
            f.ShowDialog(owner);
        }
    }

    // ---------- başka dosyaların kullandığı yardımcılar ----------

    // İki ilaç adının gevşek eşleşmesi.
    public static bool LooseDrug(string a, string b) { return U.DrugMatch(a, b); }

    // Tutar yazısı (Türkçe biçim, "1.234,50"); okunamazsa 0.
    public static decimal Dec(string s) { decimal v; U.TryParseAmount(s, out v); return v; }

    // Telefon "0532 123 45 67" biçiminde; 10 haneden azsa "".
    public static string PhoneFmt(string s)
    {
        string d = Kisi.Tel(s);
        return d.Length == 0 ? "" : "0" + d.Substring(0, 3) + " " + d.Substring(3, 3) + " " + d.Substring(6, 2) + " " + d.Substring(8, 2);
    }
}
