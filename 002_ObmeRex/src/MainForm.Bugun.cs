using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

// Bugün panosu: günün işleri kartlarda (hatırlatma, söz/taksit, bekleyen ilaç, görev, miad, not, bildirim);
// ilaç hatırlatmaları, "arayalım mı", not defteri ve miad takibi pencereleri; açılışta ve saatte bir uyarılar.
// Panodaki satırların sağ tık menüsü (panoMenu) başka bölümlerce genişletilebilir: tıklanan satır panoSatir,
// satırın hastası panoSatir.Name.
partial class MainForm
{
    FlowLayoutPanel pano;
    Label panoBaslik;
    ListView pHatirlatma, pOdeme, pBekleyen, pGorev, pMiad, pNot, pBildirim;
    internal ContextMenuStrip panoMenu;
    internal ListViewItem panoSatir;
    Timer bugunTimer;
    DateTime sonUyari;
    HashSet<string> dikkatOnce;

    partial void BugunKur(Panel p)
    {
        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(U.P(12), U.P(10), U.P(12), 0) };
        panoBaslik = new Label { AutoSize = true, Font = new Font(U.FontName, 15f, FontStyle.Bold), Margin = new Padding(U.P(3), U.P(6), U.P(18), U.P(3)) };
        var hat = U.Btn("💊 İlaç hatırlatmaları", U.Accent); hat.Click += delegate { HatirlatmalariAc(); };
        var uzak = U.Btn("📞 Arayalım mı"); uzak.Click += delegate { UzaklariAc(); };
        var not = U.Btn("📝 Not defteri"); not.Click += delegate { NotlariAc(); };
        var miad = U.Btn("⏳ Miad takibi"); miad.Click += delegate { MiadAc(); };
        var medula = U.Btn("⬇ Medula'dan al"); medula.Click += delegate { MedulaAl(); };
        ust.Controls.AddRange(new Control[] { panoBaslik, hat, uzak, not, miad, medula });
        pano = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoScroll = true, WrapContents = true, Padding = new Padding(U.P(8)) };
        p.Controls.Add(pano); p.Controls.Add(ust);

        panoMenu = new ContextMenuStrip();
        panoMenu.Items.Add("Aç", null, delegate { if (panoSatir != null) PanoAc(panoSatir); });
        var aldi = panoMenu.Items.Add("✔ Aldı (bugün)", null, delegate
        {
            var r = panoSatir != null ? panoSatir.Tag as Reminder : null;
            if (r != null) { Aldi(r, U.Today()); BugunYenile(); }
        });
        panoMenu.Opening += (s, e) =>
        {
            var lv = panoMenu.SourceControl as ListView;
            panoSatir = lv != null && lv.SelectedItems.Count == 1 ? lv.SelectedItems[0] : null;
            if (panoSatir == null) { e.Cancel = true; return; }
            aldi.Visible = panoSatir.Tag is Reminder;
        };
        pHatirlatma = PanoKart("💊 İlaç hatırlatmaları");
        pOdeme = PanoKart("💰 Ödeme sözleri ve taksitler");
        pBekleyen = PanoKart("📦 Bekleyen ilaçlar");
        pGorev = PanoKart("✅ Eczane görevleri");
        pMiad = PanoKart("⏳ Miadı yaklaşanlar");
        pNot = PanoKart("📝 Notlar");
        pBildirim = PanoKart("🔔 Bildirimler");
        p.VisibleChanged += delegate { if (p.Visible) BugunYenile(); };
        BugunYenile();

        // Her dakika: saati gelen notlar, yeni düşen hatırlatmanın sesi; saatte bir açılış uyarıları.
        dikkatOnce = new HashSet<string>(PanoHatirlatmalar().Select(r => r.id));
        sonUyari = DateTime.Now;
        foreach (var b in Uyarilar(DateTime.Now)) Bildir(b.Baslik, b.Yazi, b.Simge, b.Etiket);
        NotBildir(DateTime.Now);
        bugunTimer = new Timer { Interval = 60 * 1000 };
        bugunTimer.Tick += delegate
        {
            try
            {
                var simdi = DateTime.Now;
                if (NotBildir(simdi).Count > 0) BugunYenile();
                var dikkat = new HashSet<string>(PanoHatirlatmalar().Select(r => r.id));
                if (db.settings.soundOnRemind && dikkat.Any(id => !dikkatOnce.Contains(id))) System.Media.SystemSounds.Exclamation.Play();
                dikkatOnce = dikkat;
                if ((simdi - sonUyari).TotalHours >= 1)
                {
                    sonUyari = simdi;
                    foreach (var b in Uyarilar(simdi)) Bildir(b.Baslik, b.Yazi, b.Simge, b.Etiket);
                    BugunYenile();
                }
            }
            catch (Exception ex) { Log.Error("Bugün zamanlayıcısı", ex); }
        };
        bugunTimer.Start();
        FormClosed += delegate { bugunTimer.Stop(); };
        // İstenirse açılışta, acil hatırlatma varsa hatırlatma penceresi açılır.
        Shown += delegate
        {
            if (Acilis.HatirlatmaAc(db.settings, Visible && !gizli, PanoHatirlatmalar().Any(Rem.Urgent)))
                BeginInvoke((Action)HatirlatmalariAc);
        };
    }

    // Başlık, liste ve "yok" yazısıyla bir pano kartı.
    ListView PanoKart(string baslik)
    {
        var k = new CardPanel { Size = new Size(U.P(420), U.P(250)), Margin = new Padding(U.P(6)), Padding = new Padding(U.P(12)) };
        var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None, MultiSelect = false, HideSelection = false, Tag = baslik };
        lv.Columns.Add("", U.P(215)); lv.Columns.Add("", U.P(175));
        lv.DoubleClick += delegate { if (lv.SelectedItems.Count == 1) PanoAc(lv.SelectedItems[0]); };
        lv.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter && lv.SelectedItems.Count == 1) PanoAc(lv.SelectedItems[0]); };
        lv.ContextMenuStrip = panoMenu;
        var bos = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray, BackColor = Color.Transparent };
        var t = new Label { Dock = DockStyle.Top, Height = U.P(30), Font = new Font(U.FontName, 11f, FontStyle.Bold), BackColor = Color.Transparent };
        k.Controls.Add(lv); k.Controls.Add(bos); k.Controls.Add(t);
        pano.Controls.Add(k);
        return lv;
    }

    // Kartın satırları; sayı başlıkta, boşsa kart söyler.
    static void KartDoldur(ListView lv, List<ListViewItem> satirlar, string bosYazi)
    {
        var k = lv.Parent;
        k.Controls[2].Text = lv.Tag + (satirlar.Count > 0 ? "  (" + satirlar.Count + ")" : "");
        k.Controls[1].Text = bosYazi;
        k.Controls[1].Visible = satirlar.Count == 0;
        lv.Visible = satirlar.Count > 0;
        lv.BeginUpdate(); lv.Items.Clear(); lv.Items.AddRange(satirlar.ToArray()); lv.EndUpdate();
    }

    static ListViewItem Satir(string yazi, string durum, string cid, object tag)
    {
        return new ListViewItem(new[] { yazi, durum }) { Name = cid ?? "", Tag = tag };
    }

    string HastaAdi(string cid)
    {
        var c = db.customers.FirstOrDefault(x => x.id == cid);
        return c != null ? c.name : "";
    }

    partial void BugunYenile()
    {
        if (pano == null) return;
        DateTime simdi = DateTime.Now, bugun = simdi.Date;
        panoBaslik.Text = "Bugün · " + bugun.ToString("d MMMM yyyy, dddd", U.TR);
        var l = new List<ListViewItem>();
        foreach (Reminder r in PanoHatirlatmalar())
        {
            var it = Satir(HastaAdi(r.customerId) + " · " + r.drug, Rem.StatusText(r, db.settings), r.customerId, r);
            U.Paint(it, Rem.RowColor(r, db.settings));
            l.Add(it);
        }
        KartDoldur(pHatirlatma, l, "Bugün ilacı gelen hasta yok.");
        KartDoldur(pOdeme, PanoOdemeler(bugun).Select(kv => Satir(HastaAdi(kv.Key), kv.Value, kv.Key, null)).ToList(), "Bugün ödeme sözü ya da taksit yok.");
        KartDoldur(pBekleyen, PanoBekleyenler(simdi).Select(x => Satir((x.customerId != null ? HastaAdi(x.customerId) + " · " : "") + x.drug,
            !string.IsNullOrEmpty(x.due) ? "teslim " + U.FmtDate(x.due) : "⏰ " + x.notifyAt.Replace('T', ' '), x.customerId, x)).ToList(), "Günü gelen bekleyen ilaç yok.");
        KartDoldur(pGorev, Gorevler.Bekleyenler(db, bugun).Select(g => Satir(g.ad, Gorevler.DurumYazi(g, bugun), null, g)).ToList(), "Bugünün görevleri yapıldı.");
        l = new List<ListViewItem>();
        foreach (Expiry x in PanoMiad(bugun))
        {
            var it = Satir(x.drug + (x.qty > 1 ? " × " + x.qty : ""), U.FmtDate(x.expiry), null, x);
            if (U.ToDate(x.expiry) < bugun) U.Paint(it, U.RedBg);
            l.Add(it);
        }
        KartDoldur(pMiad, l, "Miadı yaklaşan ürün yok.");
        KartDoldur(pNot, PanoNotlar(simdi).Select(n => Satir(NotBasligi(n), n.remindAt.Replace('T', ' '), n.customerId, n)).ToList(), "Saati gelen not yok.");
        KartDoldur(pBildirim, db.notices.Where(n => !n.read).OrderByDescending(n => n.time).Select(n => Satir(n.title, n.time, null, n)).ToList(), "Okunmamış bildirim yok.");
    }

    // Satır açılınca: hastası varsa hasta kartı, yoksa satırın kendi yeri.
    void PanoAc(ListViewItem it)
    {
        var bildirim = it.Tag as Notice;
        if (bildirim != null)
        {
            BildirimOkundu(bildirim);
            MessageBox.Show(this, bildirim.text ?? "", bildirim.title ?? "Bildirim", MessageBoxButtons.OK, MessageBoxIcon.Information);
            BugunYenile();
        }
        else if (!string.IsNullOrEmpty(it.Name)) HastaAc(it.Name);
        else if (it.Tag is Gorev) Sec("Görevler");
        else if (it.Tag is Pending) Sec("Bekleyen");
        else if (it.Tag is Expiry) MiadAc();
        else if (it.Tag is Note) NotlariAc();
    }

    // ---------- panonun listeleri ----------

    // İlgilenilmesi gereken hatırlatmalar; takipten düşenler (Rem.AutoStale) hariç.
    internal List<Reminder> PanoHatirlatmalar()
    {
        return db.reminders.Where(r => Rem.Attention(r, db.settings) && !Rem.AutoStale(r, db.settings)).OrderBy(Rem.Next).ToList();
    }

    // Günü gelen / geçen ödeme sözleri ve taksitler: hasta → cümle.
    internal List<KeyValuePair<string, string>> PanoOdemeler(DateTime bugun)
    {
        var l = new List<KeyValuePair<string, string>>();
        string gun = bugun.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        using (TxDizin.Kapsam(db))
        {
            foreach (Customer c in db.customers)
            {
                string s = Sozler.Bugunku(db, c.id, bugun);
                if (s != null) l.Add(new KeyValuePair<string, string>(c.id, s));
            }
            foreach (Plan p in db.plans)
            {
                var gelen = TaksitKalanlari(p).Where(kv => kv.Value > 0 && string.CompareOrdinal(kv.Key.due, gun) <= 0).ToList();
                if (gelen.Count == 0) continue;
                string ilk = gelen[0].Key.due;
                l.Add(new KeyValuePair<string, string>(p.customerId, (ilk == gun ? "Bugün taksit günü" : "Taksit " + (bugun - U.ToDate(ilk)).Days + " gün gecikti")
                    + " – " + U.Money(gelen.Sum(kv => kv.Value))));
            }
        }
        return l;
    }

    // Verilmemiş bekleyen ilaçlardan bildirim saati ya da teslim günü gelenler.
    internal List<Pending> PanoBekleyenler(DateTime simdi)
    {
        string gun = simdi.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return db.pending.Where(x => string.IsNullOrEmpty(x.done)
            && (!string.IsNullOrEmpty(x.due) && string.CompareOrdinal(x.due, gun) <= 0 || Zaman(x.notifyAt) <= simdi)).ToList();
    }

    // Yapılmamış, son kullanma tarihine settings.expiryWarn gün ya da daha az kalanlar (geçmişler de).
    internal List<Expiry> PanoMiad(DateTime bugun)
    {
        string sinir = bugun.AddDays(db.settings.expiryWarn ?? 90).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return db.expiry.Where(x => !x.done && !string.IsNullOrEmpty(x.expiry) && string.CompareOrdinal(x.expiry, sinir) <= 0)
            .OrderBy(x => x.expiry, StringComparer.Ordinal).ToList();
    }

    // Hatırlatma saati gelmiş notlar.
    internal List<Note> PanoNotlar(DateTime simdi)
    {
        return db.notes.Where(n => Zaman(n.remindAt) <= simdi).OrderBy(n => n.remindAt, StringComparer.Ordinal).ToList();
    }

    // "yyyy-MM-ddTHH:mm" ya da "yyyy-MM-dd HH:mm"; boşsa null.
    static DateTime? Zaman(string s)
    {
        DateTime d;
        return !string.IsNullOrEmpty(s) && DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : (DateTime?)null;
    }

    static string NotBasligi(Note n)
    {
        string t = (n.text ?? "").Trim();
        int i = t.IndexOfAny(new[] { '\r', '\n' });
        return i >= 0 ? t.Substring(0, i) : t;
    }

    internal void BildirimOkundu(Notice n)
    {
        if (n.read || Lic.ReadOnly) return;
        n.read = true;
        Denetim("Bildirim okundu", n.title);
        Kaydet();
    }

    // ---------- açılış ve saatlik uyarılar ----------

    // Acilis'in bildiği başlıklarla: hatırlatma, miad, bilgisayar dışı yedek, Medula okuma.
    internal List<Acilis.Bildirim> Uyarilar(DateTime simdi)
    {
        var l = new List<Acilis.Bildirim>();
        Settings s = db.settings;
        Func<string, string, Acilis.Bildirim> b = (baslik, yazi) => new Acilis.Bildirim { Ms = 10000, Baslik = baslik, Yazi = yazi, Simge = baslik.StartsWith("⚠") ? ToolTipIcon.Warning : ToolTipIcon.Info };
        int n = PanoHatirlatmalar().Count;
        if (n > 0) l.Add(b("💊 İlaç hatırlatması", n + " hastanın ilacı ya da raporu için hatırlatma var."));
        n = PanoMiad(simdi.Date).Count;
        if (n > 0) l.Add(b("⏳ Miad uyarısı", n + " ürünün son kullanma tarihi " + (s.expiryWarn ?? 90) + " gün içinde."));
        int gun = s.offsiteWarnDays ?? 7;
        DateTime? son = Zaman(s.backup2LastOk);
        if (!string.IsNullOrEmpty(s.backupDir2) && gun > 0 && (son == null || (simdi - son.Value).TotalDays >= gun))
            l.Add(b("⚠ Bilgisayar dışında yedek yok", (son == null ? "İkinci yedek yerine henüz kopya alınmadı" : gun + " gündür ikinci yedek yerine kopya alınamadı") + ": " + s.backupDir2));
        gun = s.healthDays ?? 3;
        son = Zaman(s.hMedulaOk);
        if (Local.Medula && son != null && (simdi - son.Value).TotalDays >= gun)
            l.Add(b("⚠ Otomasyon / Medula okunamıyor", "Son başarılı okuma " + son.Value.ToString("dd.MM.yyyy HH:mm") + ". Otomasyon güncellendiyse ObmeRex ekibine bildirin."));
        return l;
    }

    // Saati gelen notlar bir kez bildirilir; bildirilenler döner.
    internal List<Note> NotBildir(DateTime simdi)
    {
        var l = PanoNotlar(simdi).Where(x => !x.notified).ToList();
        foreach (Note n in l)
        {
            n.notified = true;
            Bildir("📝 Not", NotBasligi(n) + (string.IsNullOrEmpty(n.customerId) ? "" : "\n" + HastaAdi(n.customerId)), ToolTipIcon.Info, null);
        }
        if (l.Count > 0 && !Lic.ReadOnly) Kaydet();
        return l;
    }

    // ---------- ilaç hatırlatmaları penceresi ----------

    // Takipten düşmemiş bütün hatırlatmalar; ara = hasta ya da ilaç adında geçen, yalnizDikkat = yalnız ilgilenilecekler.
    internal List<Reminder> Hatirlatmalar(string ara, bool yalnizDikkat)
    {
        string q = U.Norm(ara ?? "");
        return db.reminders.Where(r => !Rem.AutoStale(r, db.settings) && (!yalnizDikkat || Rem.Attention(r, db.settings))
            && (q.Length == 0 || U.Norm(HastaAdi(r.customerId) + " " + r.drug).Contains(q))).OrderBy(Rem.Next).ToList();
    }

    void HatirlatmalariAc()
    {
        using (var f = new Form
        {
            Text = "İlaç hatırlatmaları", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(820), U.P(520)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(U.P(8)) };
            var ara = new TextBox { Width = U.P(260) };
            U.Cue(ara, "Hasta ya da ilaç ara");
            var dikkat = new CheckBox { Text = "Yalnız günü gelenler", AutoSize = true, Checked = true, Margin = new Padding(U.P(12), U.P(6), 0, 0) };
            ust.Controls.Add(ara); ust.Controls.Add(dikkat);
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            lv.Columns.Add("Hasta", U.P(200)); lv.Columns.Add("İlaç", U.P(220)); lv.Columns.Add("Son alım", U.P(100)); lv.Columns.Add("Durum", U.P(240));
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
            var kapat = U.Btn("Kapat"); kapat.DialogResult = DialogResult.Cancel;
            var aldi = U.Btn("✔ Aldı (bugün)", U.Accent);
            var hasta = U.Btn("Hastayı aç");
            alt.Controls.Add(kapat); alt.Controls.Add(aldi); alt.Controls.Add(hasta);
            f.Controls.Add(lv); f.Controls.Add(ust); f.Controls.Add(alt);
            f.CancelButton = kapat;
            Action doldur = () =>
            {
                lv.BeginUpdate(); lv.Items.Clear();
                foreach (Reminder r in Hatirlatmalar(ara.Text, dikkat.Checked))
                {
                    var it = new ListViewItem(new[] { HastaAdi(r.customerId), r.drug ?? "", U.FmtDate(r.lastDate), Rem.StatusText(r, db.settings) }) { Tag = r };
                    U.Paint(it, Rem.RowColor(r, db.settings));
                    lv.Items.Add(it);
                }
                lv.EndUpdate();
            };
            Func<Reminder> secilen = () => lv.SelectedItems.Count == 1 ? (Reminder)lv.SelectedItems[0].Tag : null;
            ara.TextChanged += delegate { doldur(); };
            dikkat.CheckedChanged += delegate { doldur(); };
            aldi.Click += delegate { var r = secilen(); if (r != null) { Aldi(r, U.Today()); BugunYenile(); doldur(); } };
            EventHandler ac = delegate { var r = secilen(); if (r != null) { f.Close(); HastaAc(r.customerId); } };
            hasta.Click += ac; lv.DoubleClick += ac;
            doldur();
            Theme.Apply(f);
            f.ShowDialog(this);
        }
    }

    // ---------- arayalım mı (uzaklaşan hastalar) ----------

    void UzaklariAc()
    {
        using (var f = new Form
        {
            Text = "Arayalım mı – uzaklaşan hastalar", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(860), U.P(500)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(U.P(8)) };
            var enAz = new NumericUpDown { Minimum = 0, Maximum = 365, Value = 7, Width = U.P(70) };
            var gizli_ = new CheckBox { Text = "Takibi bırakılanlar", AutoSize = true, Margin = new Padding(U.P(12), U.P(6), 0, 0) };
            ust.Controls.Add(U.Lbl("İlacı en az")); ust.Controls.Add(enAz); ust.Controls.Add(U.Lbl("gün gecikenler")); ust.Controls.Add(gizli_);
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            lv.Columns.Add("Hasta", U.P(200)); lv.Columns.Add("İlaçlar", U.P(250)); lv.Columns.Add("Gecikme", U.P(80)); lv.Columns.Add("Geliş", U.P(60)); lv.Columns.Add("Son görüşme", U.P(220));
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
            var kapat = U.Btn("Kapat"); kapat.DialogResult = DialogResult.Cancel;
            var ara = U.Btn("📞 Arama kaydet", U.Accent);
            var hasta = U.Btn("Hastayı aç");
            alt.Controls.Add(kapat); alt.Controls.Add(ara); alt.Controls.Add(hasta);
            f.Controls.Add(lv); f.Controls.Add(ust); f.Controls.Add(alt);
            f.CancelButton = kapat;
            f.Controls.Add(new Label { Dock = DockStyle.Top, Height = U.P(44), Padding = new Padding(U.P(8), 0, U.P(8), 0), TextAlign = ContentAlignment.MiddleLeft,
                Text = "Düzenli gelip bir süredir uğramayan hastalar. Aramada sonuç \"" + Uzak.Birak + "\" seçilirse hasta listeden çıkar, \"" + Uzak.Donus + "\" ile geri gelir." });
            Action doldur = () =>
            {
                lv.BeginUpdate(); lv.Items.Clear();
                foreach (Uzak.Satir s in Uzak.Liste(db, DateTime.Today, (int)enAz.Value, gizli_.Checked))
                    lv.Items.Add(new ListViewItem(new[] { HastaAdi(s.Cid), string.Join(", ", s.Ilaclar), s.Gecikme + " gün", s.Gelis.ToString(),
                        s.Gorusme == null ? "" : (s.Gorusme.time ?? "") + " · " + s.Gorusme.result + (string.IsNullOrEmpty(s.Gorusme.note) ? "" : " · " + s.Gorusme.note) }) { Tag = s.Cid });
                lv.EndUpdate();
            };
            Func<Customer> secilen = () => lv.SelectedItems.Count == 1 ? db.customers.FirstOrDefault(c => c.id == (string)lv.SelectedItems[0].Tag) : null;
            enAz.ValueChanged += delegate { doldur(); };
            gizli_.CheckedChanged += delegate { doldur(); };
            ara.Click += delegate { var c = secilen(); if (c != null) { AramaKaydet(c, "takip"); doldur(); } };
            EventHandler ac = delegate { var c = secilen(); if (c != null) { f.Close(); HastaAc(c.id); } };
            hasta.Click += ac; lv.DoubleClick += ac;
            doldur();
            Theme.Apply(f);
            f.ShowDialog(this);
        }
    }

    // ---------- not defteri ----------

    // Yeni not (n null) ya da düzenleme; hatırlatma saati değişirse yeniden bildirilir.
    internal Note NotKaydet(Note n, string yazi, string cid, DateTime? hatirlat)
    {
        if (!YazmaIzni()) return null;
        string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        bool yeni = n == null;
        if (yeni) { n = new Note { id = U.NewId(), created = simdi.Substring(0, 16) }; db.notes.Add(n); }
        string zaman = hatirlat.HasValue ? hatirlat.Value.ToString("yyyy-MM-ddTHH:mm", CultureInfo.InvariantCulture) : null;
        if (zaman != n.remindAt) n.notified = false;
        n.text = yazi; n.customerId = string.IsNullOrEmpty(cid) ? null : cid; n.remindAt = zaman; n.updated = simdi;
        Denetim(yeni ? "Not eklendi" : "Not düzenlendi", NotBasligi(n));
        Kaydet();
        BugunYenile();
        return n;
    }

    internal void NotSil(Note n)
    {
        if (!YazmaIzni()) return;
        db.notes.Remove(n);
        Denetim("Not silindi", NotBasligi(n));
        Kaydet();
        BugunYenile();
    }

    void NotlariAc()
    {
        using (var f = new Form
        {
            Text = "Not defteri", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(860), U.P(520)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            var lv = new ListView { Dock = DockStyle.Left, Width = U.P(330), View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            lv.Columns.Add("Not", U.P(200)); lv.Columns.Add("Hatırlatma", U.P(120));
            var sag = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U.P(10)) };
            var yazi = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Width = U.P(460), Height = U.P(220), AcceptsReturn = true };
            var hastalar = db.customers.OrderBy(c => c.name, StringComparer.Create(U.TR, true)).ToList();
            var hasta = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(460) };
            hasta.Items.Add("(hasta yok)"); hasta.Items.AddRange(hastalar.Select(c => (object)c.name).ToArray()); hasta.SelectedIndex = 0;
            var zaman = new DateTimePicker { ShowCheckBox = true, Checked = false, Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy HH:mm", Width = U.P(200) };
            sag.Controls.Add(U.Lbl("Not")); sag.Controls.Add(yazi); sag.Controls.Add(U.Lbl("Hasta (isteğe bağlı)")); sag.Controls.Add(hasta);
            sag.Controls.Add(U.Lbl("Hatırlatma zamanı (isteğe bağlı)")); sag.Controls.Add(zaman);
            var dugmeler = new FlowLayoutPanel { AutoSize = true };
            var kaydet = U.Btn("Kaydet", U.Accent); var yeni = U.Btn("➕ Yeni not"); var sil = U.Btn("🗑 Sil");
            var kapat = U.Btn("Kapat"); kapat.DialogResult = DialogResult.Cancel; f.CancelButton = kapat;
            dugmeler.Controls.Add(kaydet); dugmeler.Controls.Add(yeni); dugmeler.Controls.Add(sil); dugmeler.Controls.Add(kapat);
            sag.Controls.Add(dugmeler);
            f.Controls.Add(sag); f.Controls.Add(lv);
            Note secili_ = null;
            Action<Note> goster = n =>
            {
                secili_ = n;
                yazi.Text = n != null ? n.text ?? "" : "";
                int i = n != null ? hastalar.FindIndex(c => c.id == n.customerId) : -1;
                hasta.SelectedIndex = i + 1;
                DateTime? z = n != null ? Zaman(n.remindAt) : null;
                zaman.Value = z ?? DateTime.Now.AddHours(1);
                zaman.Checked = z != null;
            };
            Action doldur = () =>
            {
                lv.BeginUpdate(); lv.Items.Clear();
                foreach (Note n in db.notes.OrderByDescending(n => n.updated ?? n.created, StringComparer.Ordinal))
                {
                    var it = new ListViewItem(new[] { NotBasligi(n), (n.remindAt ?? "").Replace('T', ' ') }) { Tag = n };
                    lv.Items.Add(it);
                    if (n == secili_) it.Selected = true;
                }
                lv.EndUpdate();
            };
            lv.SelectedIndexChanged += delegate { if (lv.SelectedItems.Count == 1) goster((Note)lv.SelectedItems[0].Tag); };
            yeni.Click += delegate { lv.SelectedItems.Clear(); goster(null); yazi.Focus(); };
            kaydet.Click += delegate
            {
                if (yazi.Text.Trim().Length == 0) return;
                var n = NotKaydet(secili_, yazi.Text.Trim(), hasta.SelectedIndex > 0 ? hastalar[hasta.SelectedIndex - 1].id : null, zaman.Checked ? zaman.Value : (DateTime?)null);
                if (n != null) { secili_ = n; doldur(); }
            };
            sil.Click += delegate
            {
                if (secili_ == null || MessageBox.Show(f, "Not silinsin mi?", f.Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
                NotSil(secili_);
                goster(null); doldur();
            };
            goster(null);
            doldur();
            Theme.Apply(f);
            f.ShowDialog(this);
        }
    }

    // ---------- miad takibi ----------

    // Okutulan kutu karekodundan ilaç, barkod ve son kullanma tarihi; karekod değilse null.
    internal Expiry MiadKutu(string kod)
    {
        var k = Karekod.Parse(kod);
        if (string.IsNullOrEmpty(k.Gtin)) return null;
        return new Expiry
        {
            drug = Karekod.Name(db.barcodes, k), expiry = k.Expiry.HasValue ? k.Expiry.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null,
            barcode = k.Gtin.Length == 14 && k.Gtin[0] == '0' ? k.Gtin.Substring(1) : k.Gtin,
        };
    }

    internal Expiry MiadEkle(string ilac, string barkod, DateTime tarih, int adet, string not)
    {
        if (!YazmaIzni()) return null;
        var x = new Expiry
        {
            id = U.NewId(), drug = ilac, barcode = string.IsNullOrEmpty(barkod) ? null : barkod, expiry = tarih.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
            qty = adet, note = string.IsNullOrEmpty(not) ? null : not, created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
        db.expiry.Add(x);
        Denetim("Miad eklendi", ilac + " · " + U.FmtDate(x.expiry));
        Kaydet();
        BugunYenile();
        return x;
    }

    internal void MiadYapildi(Expiry x)
    {
        if (!YazmaIzni()) return;
        x.done = true;
        Denetim("Miad yapıldı", x.drug + " · " + U.FmtDate(x.expiry));
        Kaydet();
        BugunYenile();
    }

    void MiadAc()
    {
        using (var f = new Form
        {
            Text = "Miad takibi", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(900), U.P(540)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            var ekle = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(U.P(8)) };
            var kod = new TextBox { Width = U.P(230) }; U.Cue(kod, "Kutunun karekodunu okutun");
            var ilac = new TextBox { Width = U.P(230), AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.CustomSource, AutoCompleteCustomSource = IlacAdlari() };
            U.Cue(ilac, "İlaç / ürün");
            var barkod = new TextBox { Width = U.P(130) }; U.Cue(barkod, "Barkod");
            var tarih = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "dd.MM.yyyy", Width = U.P(120) };
            var adet = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 1, Width = U.P(60) };
            var not = new TextBox { Width = U.P(200) }; U.Cue(not, "Not");
            var ekleBtn = U.Btn("➕ Ekle", U.Accent);
            ekle.Controls.AddRange(new Control[] { kod, ilac, barkod, tarih, U.Lbl("Adet"), adet, not, ekleBtn });
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            lv.Columns.Add("Son kullanma", U.P(110)); lv.Columns.Add("İlaç / ürün", U.P(280)); lv.Columns.Add("Adet", U.P(60)); lv.Columns.Add("Barkod", U.P(130)); lv.Columns.Add("Not", U.P(200));
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
            var kapat = U.Btn("Kapat"); kapat.DialogResult = DialogResult.Cancel;
            var yapildi = U.Btn("✔ Yapıldı");
            var hepsi = new CheckBox { Text = "Yapılanları da göster", AutoSize = true, Margin = new Padding(U.P(12), U.P(8), U.P(12), 0) };
            alt.Controls.Add(kapat); alt.Controls.Add(yapildi); alt.Controls.Add(hepsi);
            f.Controls.Add(lv); f.Controls.Add(ekle); f.Controls.Add(alt);
            f.CancelButton = kapat;
            Action doldur = () =>
            {
                lv.BeginUpdate(); lv.Items.Clear();
                string sinir = DateTime.Today.AddDays(db.settings.expiryWarn ?? 90).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                foreach (Expiry x in db.expiry.Where(x => hepsi.Checked || !x.done).OrderBy(x => x.expiry ?? "", StringComparer.Ordinal))
                {
                    var it = new ListViewItem(new[] { U.FmtDate(x.expiry), (x.done ? "✔ " : "") + x.drug, x.qty.ToString(), x.barcode ?? "", x.note ?? "" }) { Tag = x };
                    if (!x.done) U.Paint(it, string.CompareOrdinal(x.expiry, U.Today()) < 0 ? U.RedBg : string.CompareOrdinal(x.expiry, sinir) <= 0 ? U.OverdueBg : Color.Empty);
                    lv.Items.Add(it);
                }
                lv.EndUpdate();
            };
            // Okutulan karekod ilaç, barkod ve tarihi doldurur (okuyucu sonunda Enter gönderir).
            kod.KeyDown += (s, e) =>
            {
                if (e.KeyCode != Keys.Enter) return;
                e.SuppressKeyPress = true;
                var k = MiadKutu(kod.Text);
                if (k == null) { MessageBox.Show(f, "Karekod okunamadı.", f.Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
                if (k.drug != null) ilac.Text = k.drug;
                barkod.Text = k.barcode;
                if (k.expiry != null) tarih.Value = U.ToDate(k.expiry);
                (k.drug == null ? ilac : (Control)adet).Focus();
            };
            ekleBtn.Click += delegate
            {
                if (ilac.Text.Trim().Length == 0) { MessageBox.Show(f, "İlacın adını yazın.", f.Text); return; }
                if (MiadEkle(ilac.Text.Trim(), barkod.Text.Trim(), tarih.Value.Date, (int)adet.Value, not.Text.Trim()) == null) return;
                kod.Text = ilac.Text = barkod.Text = not.Text = ""; adet.Value = 1;
                doldur();
                kod.Focus();
            };
            yapildi.Click += delegate { if (lv.SelectedItems.Count == 1) { MiadYapildi((Expiry)lv.SelectedItems[0].Tag); doldur(); } };
            hepsi.CheckedChanged += delegate { doldur(); };
            doldur();
            Theme.Apply(f);
            f.ShowDialog(this);
        }
    }
}
