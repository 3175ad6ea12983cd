using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Reçete ekranı: öndeki otomasyon / Medula penceresinde e-reçete açıkken küçük "⏰ Hatırlat" ve "➕ Borca yaz"
// düğmeleri, stoku azalan ilacın yanında sepet düğmesi; stoku azalan ilaçlar eksik listesine (db.shortage) düşer.
// Ekranı öğrenen okuyucu (ScreenLearner) otomasyon ekranında hasta adının ve tutarın yerini öğrenir.
partial class MainForm
{
    Timer receteTimer;
    bool receteOkunuyor;
    internal Medula.Rx receteSon;
    string ekranOtomasyon, ogrenmeSon;
    List<ScreenLearner.Ctl> ekranDenetimleri;
    internal ScreenLearner ogrenen = new ScreenLearner();
    UstDugme hatirlatDugme, borcDugme;
    readonly List<UstDugme> sepetler = new List<UstDugme>();
    ListView eksikListe;

    static string OgrenmeDosyasi { get { return AppFiles.Get("ekran-ogrenme.json"); } }

    // MedulaKur'dan çağrılır.
    void ReceteKur()
    {
        try { if (!AppInfo.Demo && File.Exists(OgrenmeDosyasi)) ogrenen.Load(ogrenmeSon = File.ReadAllText(OgrenmeDosyasi)); }
        catch (Exception ex) { Log.Error("Ekran öğrenme okunamadı", ex); }
        // Sunucudaki öğrenme ayarları: uzaktan kapatılan otomasyonlar, başka eczanelerde doğrulanan yerler.
        if (!AppInfo.Demo && !db.settings.learnOff)
            System.Threading.ThreadPool.QueueUserWorkItem(delegate
            {
                object[] o = null;
                try { o = Hesap.FetchFeatures(); } catch (Exception ex) { Log.Error("Öğrenme ayarları", ex); }
                if (o == null) return;
                try { BeginInvoke((Action)(() => { ogrenen.SetRemoteOff((bool)o[0], (List<string>)o[1]); ogrenen.SetShared((List<string[]>)o[2]); })); } catch { }
            });
        receteTimer = new Timer { Interval = 1500 };
        receteTimer.Tick += delegate { ReceteTur(); };
        receteTimer.Start();
        FormClosed += delegate { receteTimer.Stop(); };
    }

    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();

    // Öndeki pencere (ObmeRex'in kendisi değilse) arka planda okunur: reçete, sepet satırları, denetimleri.
    void ReceteTur()
    {
        if (!Local.Medula || receteOkunuyor) return;
        IntPtr fg = GetForegroundWindow();
        int pid;
        if (fg == IntPtr.Zero || GetWindowThreadProcessId(fg, out pid) == 0 || pid == Process.GetCurrentProcess().Id) return;
        receteOkunuyor = true;
        bool ogren = !db.settings.learnOff;
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            Medula.Rx rx = null; List<OrderDrug> sepet = null; List<ScreenLearner.Ctl> ctls = null; string ad = null;
            try
            {
                Yavas.Run("Reçete okuma", () => { rx = Medula.ReadRxIn(fg, 1500); sepet = Medula.OrderRowsIn(fg, 1500); });
                if (ogren)
                {
                    ctls = ScreenLearner.ControlsOfProcess(pid);
                    try { ad = Process.GetProcessById(pid).ProcessName; } catch { }
                }
            }
            catch (Exception ex) { Log.Error("Reçete okuma", ex); }
            try { BeginInvoke((Action)(() => ReceteOkundu(rx, sepet, ad, ctls))); }
            catch { receteOkunuyor = false; }
        });
    }

    void ReceteOkundu(Medula.Rx rx, List<OrderDrug> sepet, string otomasyon, List<ScreenLearner.Ctl> ctls)
    {
        receteOkunuyor = false;
        if (rx != null && (receteSon == null || receteSon.RxNo != rx.RxNo)) Log.Info("Reçete okundu: " + Medula.RxNote(rx));
        receteSon = rx;
        if (otomasyon != null && ctls != null && ctls.Count > 0)
        {
            ekranOtomasyon = otomasyon; ekranDenetimleri = ctls;
            EkranOgren(otomasyon, ctls, rx);
        }
        // Düğmeler reçetenin sağ üstünde; yeri bilinmiyorsa ekranın sağ üstünde.
        Rectangle yer = rx != null && !rx.Area.IsEmpty ? rx.Area : Screen.PrimaryScreen.WorkingArea;
        int x = yer.Right - U.P(12);
        if (Dugme(ref hatirlatDugme, "⏰ Hatırlat", rx != null && !db.settings.rxBtnOff, ref x, yer.Top + U.P(36))) hatirlatDugme.Dugme.Click += delegate { HatirlatBas(); };
        bool borc = !db.settings.learnOff && (rx != null || ekranOtomasyon != null && ogrenen.Active(ekranOtomasyon) != null);
        if (Dugme(ref borcDugme, "➕ Borca yaz", borc, ref x, yer.Top + U.P(36))) borcDugme.Dugme.Click += delegate { BorcaYazBas(); };

        // Stoku azalan her satırın yanında bir sepet.
        sepet = sepet ?? new List<OrderDrug>();
        for (int i = 0; i < Math.Max(sepet.Count, sepetler.Count); i++)
        {
            if (i >= sepet.Count || sepet[i].Bounds.IsEmpty) { if (i < sepetler.Count) sepetler[i].Hide(); continue; }
            if (i >= sepetler.Count)
            {
                var s = new UstDugme("🛒");
                s.Dugme.Click += delegate { SepetBas(s.Tag as OrderDrug); };
                sepetler.Add(s);
            }
            sepetler[i].Tag = sepet[i];
            sepetler[i].Bounds = sepet[i].Bounds;
            if (!sepetler[i].Visible) sepetler[i].Show();
        }
        EksikEkle(sepet);
    }

    // Küçük üstte duran düğme gösterilir ya da gizlenir; x sağdan sola ilerler. Yeni açıldıysa true.
    bool Dugme(ref UstDugme d, string yazi, bool goster, ref int x, int y)
    {
        bool yeni = false;
        if (!goster) { if (d != null) d.Hide(); return false; }
        if (d == null) { d = new UstDugme(yazi); yeni = true; }
        d.Location = new Point(x - d.Width, y);
        x -= d.Width + U.P(6);
        if (!d.Visible) d.Show();
        return yeni;
    }

    // Odağı almayan, her zaman üstte duran tek düğmelik pencere (otomasyonda yazılan yerden çıkarmaz).
    class UstDugme : Form
    {
        internal readonly Button Dugme;
        public UstDugme(string yazi)
        {
            FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; TopMost = true; StartPosition = FormStartPosition.Manual;
            Font = new Font(U.FontName, U.FontSize);
            Dugme = U.Btn(yazi);
            Dugme.Dock = DockStyle.Fill;
            Controls.Add(Dugme);
            Size = new Size(Math.Max(U.P(32), Dugme.PreferredSize.Width), Math.Max(U.P(28), Dugme.PreferredSize.Height));
        }
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ExStyle |= 0x08000000 /*WS_EX_NOACTIVATE*/ | 0x00000080 /*WS_EX_TOOLWINDOW*/;
                return cp;
            }
        }
    }

    // ---------- ⏰ Hatırlat ----------

    // Basınca reçete yeniden okunur (arka planda); okunamazsa son okunan kullanılır.
    void HatirlatBas()
    {
        System.Threading.ThreadPool.QueueUserWorkItem(delegate
        {
            Medula.Rx rx = null;
            try { rx = Medula.ReadRx(1500); } catch (Exception ex) { Log.Error("⏰ Hatırlat", ex); }
            try { BeginInvoke((Action)(() => HatirlatSor(rx != null && rx.Drugs.Count > 0 ? rx : receteSon))); } catch { }
        });
    }

    void HatirlatSor(Medula.Rx rx)
    {
        if (rx == null || !YazmaIzni()) return;
        if (GunuGelmeyenler(rx, DateTime.Today).Count == 0)
        {
            Log.Info("⏰ Hatırlat: günü gelmeyen ilaç yok · " + Medula.RxNote(rx));
            MessageBox.Show(this, "Bu reçetedeki ilaçların hepsi bugün verilebilir.", "⏰ Hatırlat", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }
        DateTime oneri = HatirlatGunu(rx, DateTime.Now);
        using (var f = new Form
        {
            Text = "⏰ Hatırlat – " + U.TitleName(rx.Owner), FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterScreen, TopMost = true,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font(U.FontName, U.FontSize),
        })
        {
            var lay = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(U.P(16)) };
            lay.Controls.Add(new Label { Text = HatirlatNotu(rx, DateTime.Today), AutoSize = true, MaximumSize = new Size(U.P(420), 0), Margin = new Padding(0, 0, 0, U.P(10)) });
            var satir = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            var gun = new DateTimePicker { Format = DateTimePickerFormat.Long, Value = oneri.Date, Width = U.P(280) };
            var saat = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "HH:mm", ShowUpDown = true, Value = oneri, Width = U.P(80) };
            var bir = U.Btn("+1 gün"); bir.Click += delegate { gun.Value = DateTime.Today.AddDays(1); };
            var iki = U.Btn("+2 gün"); iki.Click += delegate { gun.Value = DateTime.Today.AddDays(2); };
            satir.Controls.Add(gun); satir.Controls.Add(saat); satir.Controls.Add(bir); satir.Controls.Add(iki);
            lay.Controls.Add(satir);
            var alt = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = U.P(420), Margin = new Padding(0, U.P(10), 0, 0) };
            var ok = U.Btn("Kaydet", U.Accent); ok.DialogResult = DialogResult.OK;
            var no = U.Btn("Vazgeç"); no.DialogResult = DialogResult.Cancel;
            alt.Controls.Add(ok); alt.Controls.Add(no);
            lay.Controls.Add(alt);
            f.Controls.Add(lay);
            f.AcceptButton = ok; f.CancelButton = no;
            Theme.Apply(f);
            if (f.ShowDialog(this) == DialogResult.OK) HatirlatKaydet(rx, gun.Value.Date + saat.Value.TimeOfDay);
        }
    }

    // Günü gelmemiş ilaçlar (verilebileceği gün bugünden sonra).
    internal static List<string> GunuGelmeyenler(Medula.Rx rx, DateTime bugun)
    {
        var l = new List<string>();
        for (int i = 0; i < rx.Drugs.Count; i++)
            if (i < rx.Nexts.Count && rx.Nexts[i].HasValue && rx.Nexts[i].Value.Date > bugun.Date)
                l.Add(rx.Drugs[i] + " (" + rx.Nexts[i].Value.ToString("dd.MM.yyyy") + ")");
        return l;
    }

    // Önerilen gün: günü gelmeyen ilaçların en erken verilebileceği gün, şimdiki saatle; yoksa yarın.
    internal static DateTime HatirlatGunu(Medula.Rx rx, DateTime simdi)
    {
        var g = rx.Nexts.Where(n => n.HasValue && n.Value.Date > simdi.Date).Select(n => n.Value.Date).ToList();
        return (g.Count > 0 ? g.Min() : simdi.Date.AddDays(1)) + new TimeSpan(simdi.Hour, simdi.Minute, 0);
    }

    internal static string HatirlatNotu(Medula.Rx rx, DateTime bugun)
    {
        return "⏰ Reçeteyi yeniden girin: " + U.TitleName(rx.Owner) + (rx.RxNo.Length > 0 ? " · Reçete no " + rx.RxNo : "")
            + "\nGünü gelmeyen ilaçlar: " + string.Join(", ", GunuGelmeyenler(rx, bugun));
    }

    // Hatırlatma bir not olur (remindAt, NotKaydet): Bugün panosu ve bildirimi gösterir. Hasta kesin bulunursa nota bağlanır.
    internal Note HatirlatKaydet(Medula.Rx rx, DateTime zaman)
    {
        var c = Kisi.Esle(db.customers, rx.Owner, rx.Tc, "", "").Kesin;
        return NotKaydet(null, HatirlatNotu(rx, DateTime.Today), c != null ? c.id : null, zaman);
    }

    // ---------- sepet, eksik listesi ----------

    // İlk basışta depo sorulur (orderDepot); ilaç eksik listesine girer. Depo sitesinde sipariş ObmeRex dışında.
    void SepetBas(OrderDrug d)
    {
        if (d == null || !YazmaIzni()) return;
        if (string.IsNullOrEmpty(db.settings.orderDepot))
            using (var dlg = new OrderSelectionDialog())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK || dlg.Secilen == null) return;
                db.settings.orderDepot = dlg.Secilen;
                Denetim("Sipariş deposu", dlg.Secilen);
                Kaydet();
            }
        EksikEkle(new List<OrderDrug> { d });
        Log.Info("Sipariş: " + d.Name + " · " + db.settings.orderDepot);
        MessageBox.Show(this, d.Name + " eksik listesinde (Bekleyen). Siparişi " + db.settings.orderDepot + " deposunun sitesinden verin.", "Sipariş", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    // Stoku eşiğin (shortageMax, yoksa 3) altına inen ilaçlar eksik listesine; listede açık duran ilaç yeniden eklenmez.
    internal int EksikEkle(List<OrderDrug> satirlar)
    {
        if (db.settings.shortageOff || satirlar == null || Lic.ReadOnly) return 0;
        int esik = db.settings.shortageMax ?? 3, n = 0;
        string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        foreach (OrderDrug d in satirlar.Where(x => x.Stock <= esik))
        {
            var s = db.shortage.FirstOrDefault(x => string.IsNullOrEmpty(x.done) && ((d.Barcode ?? "").Length > 0 ? x.barcode == d.Barcode : LooseDrug(x.drug, d.Name)));
            if (s != null) { s.seen = simdi; s.stock = d.Stock; continue; }
            db.shortage.Add(new Shortage { id = U.NewId(), drug = d.Name, barcode = d.Barcode ?? "", stock = d.Stock, added = simdi, seen = simdi, status = "eksik" });
            n++;
        }
        if (n == 0) return 0;
        Denetim("Eksik listesine eklendi", n + " ilaç");
        Kaydet();
        EksikYenile();
        return n;
    }

    // Bekleyen bölümüne asılacak eksik listesi: işaret kutusu "geldi" demektir.
    internal Control EksikListesi()
    {
        var p = new Panel { Dock = DockStyle.Fill };
        eksikListe = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, CheckBoxes = true };
        eksikListe.Columns.Add("İlaç", U.P(260));
        eksikListe.Columns.Add("Barkod", U.P(130));
        eksikListe.Columns.Add("Stok", U.P(60));
        eksikListe.Columns.Add("Eklendi", U.P(130));
        eksikListe.Columns.Add("Durum", U.P(120));
        eksikListe.ItemChecked += (s, e) =>
        {
            var x = e.Item.Tag as Shortage;
            bool geldi = e.Item.Checked;
            // Liste işaret olayının içinde yeniden doldurulmaz.
            if (x != null && string.IsNullOrEmpty(x.done) == geldi) BeginInvoke((Action)(() => EksikIsaretle(x, geldi)));
        };
        p.Controls.Add(eksikListe);
        p.Controls.Add(new Label { Text = "📉 İlaç eksik listesi", Dock = DockStyle.Top, AutoSize = false, Height = U.P(30), Font = new Font(U.FontName, 11f, FontStyle.Bold) });
        EksikYenile();
        return p;
    }

    internal void EksikYenile()
    {
        if (eksikListe == null) return;
        eksikListe.BeginUpdate();
        eksikListe.Items.Clear();
        foreach (Shortage s in db.shortage.OrderBy(x => !string.IsNullOrEmpty(x.done)).ThenByDescending(x => x.added))
            eksikListe.Items.Add(new ListViewItem(new[] { s.drug, s.barcode, s.stock.ToString(), s.added, string.IsNullOrEmpty(s.done) ? s.status : "geldi" }) { Tag = s, Checked = !string.IsNullOrEmpty(s.done) });
        eksikListe.EndUpdate();
    }

    internal void EksikIsaretle(Shortage s, bool geldi)
    {
        if (!YazmaIzni()) { EksikYenile(); return; }
        s.done = geldi ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : null;
        s.status = geldi ? "geldi" : "eksik";
        Denetim(geldi ? "Eksik ilaç geldi" : "Eksik ilaç geri alındı", s.drug);
        Kaydet();
        EksikYenile();
    }

    // ---------- ekrandan "Borca yaz" ----------

    // Medula'da okunan reçetenin sahibi ve tutarı, otomasyon ekranında yerini öğretir; öğrenilen yer
    // Medula'yla iki kez çelişirse bırakılır. Yeni öğrenilen / bırakılan yer sunucuya bildirilir.
    internal void EkranOgren(string otomasyon, List<ScreenLearner.Ctl> ctls, Medula.Rx rx)
    {
        if (rx == null || db.settings.learnOff) return;
        string adOnce = ogrenen.Own(otomasyon), tutarOnce = ogrenen.Own(otomasyon + "#tutar");
        if (rx.Owner.Length > 0)
        {
            ogrenen.Observe(otomasyon, ctls, rx.Owner);
            string h = ogrenen.Verify(otomasyon, ctls, rx.Owner);
            if (h != null) { Log.Info(h); OgrenilenBildir(otomasyon, "ad", ogrenen.LastDisabled, "kapandi"); }
        }
        if (rx.PatientTotal.HasValue) ogrenen.ObserveAmount(otomasyon, ctls, rx.PatientTotal.Value);
        string ad = ogrenen.Own(otomasyon), tutar = ogrenen.Own(otomasyon + "#tutar");
        if (ad != null && ad != adOnce) OgrenilenBildir(otomasyon, "ad", ad, "ogrenildi");
        if (tutar != null && tutar != tutarOnce) OgrenilenBildir(otomasyon, "tutar", tutar, "ogrenildi");
        OgrenmeKaydet();
    }

    void OgrenilenBildir(string otomasyon, string tur, string yer, string durum)
    {
        Log.Info("Ekran öğrenme: " + otomasyon + " · " + tur + " · " + yer + " · " + durum);
        System.Threading.ThreadPool.QueueUserWorkItem(delegate { try { Hesap.SendLearned(otomasyon, tur, yer, durum); } catch (Exception ex) { Log.Error("Öğrenilen yer bildirimi", ex); } });
    }

    void OgrenmeKaydet()
    {
        string j = ogrenen.Save();
        if (AppInfo.Demo || j == ogrenmeSon) return;
        try { File.WriteAllText(OgrenmeDosyasi, j); ogrenmeSon = j; }
        catch (Exception ex) { Log.Error("Ekran öğrenme kaydı", ex); }
    }

    void BorcaYazBas()
    {
        if (!YazmaIzni()) return;
        decimal? v;
        Customer c = EkrandanBorc(ekranOtomasyon, ekranDenetimleri, receteSon, t => MessageBox.Show(this, "Otomasyon ekranından okunan tutar: " + U.Money(t) + "\n\nBu tutar doğru mu?",
            "Borca yaz", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes, out v);
        if (c == null)
            MessageBox.Show(this, "Hasta ekrandan okunamadı ya da kayıtlı hasta tam tutmadı: hastayı listeden seçin." + (v.HasValue ? " Tutar (" + U.Money(v.Value) + ") borç satırına yazıldı." : ""),
                "Borca yaz", MessageBoxButtons.OK, MessageBoxIcon.Information);
        else if (!v.HasValue) paraTutar.Focus();
    }

    // Ekrandan (öğrenilen yerden, yoksa Medula reçetesinden) hasta ve tutar okunur; hasta kartı açılır,
    // borç girişi o tutarla dolar. Öğrenilen tutar yeri ilk kullanımda eczacıya sorulur. Okunamayan elle yazılır.
    // Bulunan hastayı döndürür (kayıtlı hasta tam tutmadıysa null: eczacı listeden seçer).
    internal Customer EkrandanBorc(string otomasyon, List<ScreenLearner.Ctl> ctls, Medula.Rx rx, Func<decimal, bool> dogruMu, out decimal? tutar)
    {
        string ad = otomasyon != null && ctls != null ? ogrenen.Read(otomasyon, ctls) : null;
        if (ad == null && rx != null && rx.Owner.Length > 0) ad = rx.Owner;
        tutar = otomasyon != null && ctls != null ? ogrenen.ReadAmount(otomasyon, ctls) : null;
        if (tutar.HasValue && !ogrenen.AmountConfirmed(otomasyon))
        {
            string yer = ogrenen.ActiveAmount(otomasyon);
            bool dogru = dogruMu(tutar.Value);
            string h = ogrenen.ConfirmAmount(otomasyon, dogru);
            if (h != null) { Log.Info(h); OgrenilenBildir(otomasyon, "tutar", yer, "kapandi"); }
            if (!dogru) tutar = null;
            OgrenmeKaydet();
        }
        if (!tutar.HasValue && rx != null) tutar = rx.PatientTotal;
        // Yalnız adla tek aday da açılır: kayıt değil, eczacı kartı görüp kaydeder ya da başka hasta seçer.
        Customer c = ad == null ? null : Kisi.Esle(db.customers, ad, rx != null ? rx.Tc : "", "", "").Tek;
        if (c != null) HastaAc(c.id); else Sec("Hastalar");
        paraBorc.Checked = true;
        paraTutar.Text = tutar.HasValue ? U.AmountText(tutar.Value) : "";
        paraRecete.Text = rx != null ? rx.RxNo : "";
        return c;
    }
}
