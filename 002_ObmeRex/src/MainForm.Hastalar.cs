using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// Hastalar: solda alacak kartı, arama ve hasta listesi; sağda seçili hastanın kartı.
// Başka bölümler karttaki düğme sırasına (kartDugmeleri) ve listenin araç sırasına (hastaAraclari) ekler.
partial class MainForm
{
    ListView hastaListe, hareketler, kartListe;
    TextBox hastaAra;
    Label alacakYazi, kartAd, kartBakiye, kartBos;
    InfoLabel kartBilgi;
    Avatar avatar;
    BalanceSpark spark;
    Segmented sekmeler;
    Panel kart;
    internal FlowLayoutPanel hastaAraclari, kartDugmeleri;
    internal Customer secili;
    static readonly string[] Sekmeler = { "Hesap hareketleri", "Açık borçlar", "Raporlu ilaçlar", "Bekleyen ilaçlar", "Arama geçmişi", "Zaman çizelgesi" };

    // Kart gösterilince diğer bölümlerin kendi parçalarını yenilediği yerler.
    partial void ParaGoster(Customer c);
    partial void MedulaKartGoster(Customer c);
    partial void EmanetGoster(Customer c, ListView lv);

    partial void HastalarKur(Panel p)
    {
        // sol sütun
        var sol = new Panel { Dock = DockStyle.Left, Width = U.P(390), Padding = new Padding(U.P(12), U.P(12), U.P(6), U.P(12)) };
        var alacak = new CardPanel { Dock = DockStyle.Top, Height = U.P(64), Padding = new Padding(U.P(14), U.P(6), U.P(14), U.P(6)), Cursor = Cursors.Hand };
        alacakYazi = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font(U.FontName, 12f, FontStyle.Bold), BackColor = Color.Transparent, Cursor = Cursors.Hand };
        alacak.Controls.Add(alacakYazi);
        // Alacak tutarı tıklayınca gizlenir / görünür; seçim hatırlanır.
        EventHandler gizle = delegate { db.settings.alacakGizli = !db.settings.alacakGizli; Kaydet(); HastalarYenile(); };
        alacak.Click += gizle; alacakYazi.Click += gizle;
        hastaAraclari = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, U.P(6), 0, U.P(2)) };
        var yeni = U.Btn("➕ Yeni hasta", U.Accent);
        yeni.Click += delegate { YeniHasta(); };
        var silinenler = U.Btn("🗑 Silinenler");
        silinenler.Click += delegate { SilinenleriAc(); };
        hastaAraclari.Controls.Add(yeni); hastaAraclari.Controls.Add(silinenler);
        hastaAra = new TextBox { Font = new Font(U.FontName, 11f) };
        U.Cue(hastaAra, "Ad, telefon ya da TC ile ara");
        var ara = new FieldBox(hastaAra, Glyph.Search) { Dock = DockStyle.Top };
        hastaAra.TextChanged += delegate { HastalarYenile(); };
        hastaListe = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None, MultiSelect = false, HideSelection = false };
        foreach (string s in new[] { "Ad", "Yaş", "Telefon", "Bakiye" }) hastaListe.Columns.Add(s);
        ListPainters.Patients(hastaListe);
        hastaListe.SelectedIndexChanged += delegate
        {
            if (hastaListe.SelectedItems.Count == 1) KartGoster(hastaListe.SelectedItems[0].Tag as Customer);
        };
        sol.Controls.Add(hastaListe); sol.Controls.Add(ara); sol.Controls.Add(hastaAraclari); sol.Controls.Add(alacak);

        // sağ: hasta kartı
        kart = new Panel { Dock = DockStyle.Fill, Padding = new Padding(U.P(6), U.P(12), U.P(12), U.P(12)) };
        var ust = new CardPanel { Dock = DockStyle.Top, Height = U.P(118), Padding = new Padding(U.P(14)) };
        avatar = new Avatar { Location = new Point(U.P(14), U.P(16)), Size = new Size(U.P(72), U.P(72)) };
        kartAd = new Label { Location = new Point(U.P(100), U.P(12)), AutoSize = true, Font = new Font(U.FontName, 15f, FontStyle.Bold), BackColor = Color.Transparent };
        kartBilgi = new InfoLabel { Location = new Point(U.P(100), U.P(48)), Size = new Size(U.P(420), U.P(54)), Anchor = AnchorStyles.Left | AnchorStyles.Top | AnchorStyles.Right };
        var sag = new Panel { Dock = DockStyle.Right, Width = U.P(240), BackColor = Color.Transparent };
        kartBakiye = new Label { Dock = DockStyle.Top, Height = U.P(34), TextAlign = ContentAlignment.MiddleRight, Font = new Font(U.FontName, 14f, FontStyle.Bold), BackColor = Color.Transparent };
        spark = new BalanceSpark { Dock = DockStyle.Fill };
        sag.Controls.Add(spark); sag.Controls.Add(kartBakiye);
        ust.Controls.Add(kartBilgi); ust.Controls.Add(kartAd); ust.Controls.Add(avatar); ust.Controls.Add(sag);
        kartDugmeleri = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(0, U.P(6), 0, U.P(6)) };
        var duzenle = U.Btn("✎ Düzenle"); duzenle.Click += delegate { if (secili != null) HastaDuzenle(secili); };
        var sil = U.Btn("🗑 Sil"); sil.Click += delegate { if (secili != null) HastaSilSor(secili); };
        var birlestir = U.Btn("⇄ Başka hastayla birleştir"); birlestir.Click += delegate { if (secili != null) BirlestirSor(secili); };
        var hatir = U.Btn("💊 Hatırlatma ekle"); hatir.Click += delegate { if (secili != null) HatirlatmaDuzenle(secili, null); };
        var arama = U.Btn("📞 Arama kaydet"); arama.Click += delegate { if (secili != null) AramaKaydet(secili, "diğer"); };
        kartDugmeleri.Controls.AddRange(new Control[] { duzenle, sil, birlestir, hatir, arama });
        sekmeler = new Segmented(Sekmeler.Select(U.KisaSekme).ToArray(), Sekmeler.Select(x => U.Accent).ToArray()) { Dock = DockStyle.Top };
        sekmeler.Changed += delegate { SekmeDoldur(); };
        hareketler = new ListView { Name = "hareketler", Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HeaderStyle = ColumnHeaderStyle.None, MultiSelect = false, HideSelection = false };
        foreach (string s in new[] { "Açıklama", "Tür", "Reçete", "Adet", "Tarih", "Tutar", "Bakiye" }) hareketler.Columns.Add(s);
        ListPainters.Transactions(hareketler);
        kartListe = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false, Visible = false };
        kartListe.DoubleClick += delegate { SatirAc(); };
        kartListe.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) SatirSil(); };
        var satirMenu = new ContextMenuStrip();
        satirMenu.Items.Add("✔ Aldı (bugün)", null, delegate { var r = kartListe.SelectedItems.Count == 1 ? kartListe.SelectedItems[0].Tag as Reminder : null; if (r != null) Aldi(r, U.Today()); });
        satirMenu.Items.Add("✎ Düzenle", null, delegate { SatirAc(); });
        satirMenu.Items.Add("🗑 Sil", null, delegate { SatirSil(); });
        kartListe.ContextMenuStrip = satirMenu;
        kartBos = new Label { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.Gray, Text = "Soldaki listeden bir hasta seçin ya da ➕ Yeni hasta ile ekleyin." };
        kart.Controls.Add(hareketler); kart.Controls.Add(kartListe); kart.Controls.Add(sekmeler); kart.Controls.Add(kartDugmeleri); kart.Controls.Add(ust);
        p.Controls.Add(kart); p.Controls.Add(kartBos); p.Controls.Add(sol);
        kart.Visible = false;
        HastalarYenile();
        // Aynı TC ile iki kart varsa bildirim (Bugün panosu gösterir).
        var cift = Bag.CiftKartBildirimi(db);
        if (cift != null && !AppInfo.Demo)
        {
            db.notices.Add(new Notice { id = U.NewId(), time = DateTime.Now.ToString("yyyy-MM-dd HH:mm"), title = cift[0], text = cift[1] });
            Kaydet();
        }
    }

    // ---------- liste ----------

    // Borç eksi ödeme.
    internal decimal Bakiye(string cid)
    {
        decimal b = 0;
        foreach (Tx t in TxDizin.Al(db, cid))
            if (t.customerId == cid) b += t.type == "borc" ? t.amount : -t.amount;
        return b;
    }

    // Ödemeler en eski borçtan düşülünce kapanmamış kalan borçlar (kalan tutarlarıyla).
    internal List<KeyValuePair<Tx, decimal>> AcikBorclar(string cid)
    {
        var hepsi = TxDizin.Al(db, cid).Where(t => t.customerId == cid).OrderBy(t => t.date).ThenBy(t => t.created).ToList();
        decimal odenen = hepsi.Where(t => t.type != "borc").Sum(t => t.amount);
        var acik = new List<KeyValuePair<Tx, decimal>>();
        foreach (Tx t in hepsi.Where(t => t.type == "borc"))
        {
            decimal d = Math.Min(odenen, t.amount);
            odenen -= d;
            if (t.amount - d > 0) acik.Add(new KeyValuePair<Tx, decimal>(t, t.amount - d));
        }
        return acik;
    }

    // Taksitlerin her birinden ödenmemiş kalan: ödemeler en eski taksitten düşer, yani ödenmemiş kısım
    // (güncel borç kadarı) en son taksitlerde durur. Faiz yok, taksitler borcu değiştirmez.
    internal List<KeyValuePair<PlanItem, decimal>> TaksitKalanlari(Plan p)
    {
        decimal kalan = Math.Max(0, Bakiye(p.customerId));
        var l = new List<KeyValuePair<PlanItem, decimal>>();
        foreach (PlanItem i in (p.items ?? new List<PlanItem>()).OrderByDescending(i => i.due))
        {
            decimal k = Math.Min(kalan, i.amount);
            kalan -= k;
            l.Insert(0, new KeyValuePair<PlanItem, decimal>(i, k));
        }
        return l;
    }

    internal void HastalarYenile()
    {
        if (hastaListe == null) return;
        string q = U.Norm(hastaAra.Text), qAd = Kisi.Ad(hastaAra.Text).ToLower(U.TR), qTel = System.Text.RegularExpressions.Regex.Replace(q, @"\D", "");
        string seciliId = secili != null ? secili.id : null;
        decimal toplam = 0;
        hastaListe.BeginUpdate();
        hastaListe.Items.Clear();
        using (TxDizin.Kapsam(db))
        {
            foreach (Customer c in db.customers.OrderBy(c => c.name, StringComparer.Create(U.TR, true)))
            {
                decimal b = Bakiye(c.id);
                if (b > 0) toplam += b;
                if (q.Length > 0 && !(Kisi.Ad(c.name).ToLower(U.TR).Contains(qAd) && qAd.Length > 0
                    || qTel.Length >= 3 && (System.Text.RegularExpressions.Regex.Replace(c.phone ?? "", @"\D", "").Contains(qTel) || (c.medulaTc ?? "").Contains(qTel))))
                    continue;
                bool dikkat = db.reminders.Any(r => r.customerId == c.id && Rem.Attention(r, db.settings));
                var it = new ListViewItem(c.name + (dikkat ? " 🔔" : "")) { Tag = c, UseItemStyleForSubItems = false };
                it.SubItems.Add(U.AgeText(c));
                it.SubItems.Add(string.IsNullOrWhiteSpace(c.phone) ? "—" : PhoneFmt(c.phone).Length > 0 ? PhoneFmt(c.phone) : c.phone);
                var bs = it.SubItems.Add(b == 0 ? "–" : U.Money(Math.Abs(b)));
                bs.ForeColor = b < 0 ? U.Green : U.Red;
                var acik = b > 0 ? AcikBorclar(c.id) : null;
                if (acik != null && acik.Count > 0 && (DateTime.Today - U.ToDate(acik[0].Key.date)).TotalDays > db.settings.overdueDays)
                    it.SubItems[0].BackColor = U.OverdueBg;
                hastaListe.Items.Add(it);
                if (c.id == seciliId) it.Selected = true;
            }
        }
        hastaListe.EndUpdate();
        alacakYazi.Text = "Alacak  " + (db.settings.alacakGizli ? "₺ ****" : U.Money(toplam)) + "   ·   " + db.customers.Count + " hasta";
        if (secili != null && !db.customers.Contains(secili)) secili = null;
        KartGoster(secili);
    }

    // Başka yerden (Bugün panosu, kart açılır penceresi, uyarı) hasta açılır.
    internal void HastaAc(string id)
    {
        var c = db.customers.FirstOrDefault(x => x.id == id);
        if (c == null) return;
        if (!Visible) ShowFromTray();
        Sec("Hastalar");
        if (hastaAra.Text.Length > 0) hastaAra.Text = "";
        KartGoster(c);
        foreach (ListViewItem it in hastaListe.Items) if (it.Tag == c) { it.Selected = true; it.EnsureVisible(); }
    }

    // ---------- kart ----------

    void KartGoster(Customer c)
    {
        secili = c;
        kart.Visible = c != null; kartBos.Visible = c == null;
        if (c == null) return;
        var parca = c.name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        avatar.Initials = parca.Length == 0 ? "" : (parca[0].Substring(0, 1) + (parca.Length > 1 ? parca[parca.Length - 1].Substring(0, 1) : "")).ToUpper(U.TR);
        kartAd.Text = c.name;
        string yas = U.AgeText(c);
        int raporlu = db.reminders.Count(r => r.customerId == c.id && Rem.IsRaporlu(r));
        kartBilgi.Text = string.Join(" · ", new[] { yas.Length > 0 ? yas + " yaş" : "", string.IsNullOrWhiteSpace(c.phone) ? "Telefon eksik" : PhoneFmt(c.phone).Length > 0 ? PhoneFmt(c.phone) : c.phone,
            raporlu > 0 ? "Raporlu ilaç: " + raporlu : "" }.Where(x => x.Length > 0))
            + "\n" + string.Join(" · ", new[] { string.IsNullOrEmpty(c.alert) ? "" : "⚠ " + c.alert, c.note ?? "", string.IsNullOrEmpty(c.group) ? "" : "Aile: " + c.group }.Where(x => x.Length > 0));
        decimal b = Bakiye(c.id);
        kartBakiye.Text = b == 0 ? "Borç yok" : (b > 0 ? "Borç " : "Alacaklı ") + U.Money(Math.Abs(b));
        kartBakiye.ForeColor = b > 0 ? U.Red : U.Green;
        SekmeDoldur();
        ParaGoster(c);
        MedulaKartGoster(c);
    }

    // Seçili sekmeyi doldurur; hesap hareketleri kendi çizimli listesinde, diğerleri düz listede.
    void SekmeDoldur()
    {
        Customer c = secili;
        if (c == null) return;
        int cagri = db.calls.Count(x => x.customerId == c.id), bek = db.pending.Count(x => x.customerId == c.id && string.IsNullOrEmpty(x.done));
        int[] say = { -1, AcikBorclar(c.id).Count, db.reminders.Count(r => r.customerId == c.id), bek, cagri, -1 };
        for (int i = 0; i < Sekmeler.Length; i++) sekmeler.Items[i] = U.KisaSekme(Sekmeler[i] + (say[i] > 0 ? " (" + say[i] + ")" : ""));
        sekmeler.Invalidate();

        // hesap hareketleri: eskiden yeniye yürüyen bakiye, liste yeniden eskiye
        var txler = db.tx.Where(t => t.customerId == c.id).OrderBy(t => t.date).ThenBy(t => t.created).ToList();
        decimal yuruyen = 0;
        var satirlar = new List<ListViewItem>();
        spark.Values.Clear();
        foreach (Tx t in txler)
        {
            bool borc = t.type == "borc";
            yuruyen += borc ? t.amount : -t.amount;
            spark.Values.Add((float)yuruyen);
            satirlar.Add(new ListViewItem(new[] { U.TxText(t), borc ? "Borç" : "Ödeme", t.rxNo ?? "", borc && t.qty > 0 ? t.qty.ToString() : "",
                U.FmtDate(t.date), (borc ? "+" : "−") + U.Money(t.amount), U.Money(yuruyen) }) { Tag = t });
        }
        if (spark.Values.Count > 12) spark.Values.RemoveRange(0, spark.Values.Count - 12);
        spark.Invalidate();
        satirlar.Reverse();
        hareketler.BeginUpdate(); hareketler.Items.Clear(); hareketler.Items.AddRange(satirlar.ToArray()); hareketler.EndUpdate();

        hareketler.Visible = sekmeler.Index == 0;
        kartListe.Visible = sekmeler.Index != 0;
        if (sekmeler.Index == 0) return;
        kartListe.BeginUpdate();
        kartListe.Items.Clear(); kartListe.Columns.Clear();
        Action<string[]> sutun = a => { foreach (string s in a) kartListe.Columns.Add(s, U.P(kartListe.Columns.Count == 0 ? 280 : 150)); };
        switch (sekmeler.Index)
        {
            case 1:
                sutun(new[] { "Tarih", "İlaç / ürün", "Tutar", "Kalan" });
                foreach (var kv in AcikBorclar(c.id))
                    kartListe.Items.Add(new ListViewItem(new[] { U.FmtDate(kv.Key.date), kv.Key.desc ?? "", U.Money(kv.Key.amount), U.Money(kv.Value) }) { Tag = kv.Key });
                break;
            case 2:
                sutun(new[] { "İlaç", "Son alım", "Durum", "Not" });
                foreach (Reminder r in db.reminders.Where(r => r.customerId == c.id).OrderBy(Rem.Next))
                {
                    var it = new ListViewItem(new[] { r.drug, U.FmtDate(r.lastDate), Rem.StatusText(r, db.settings), r.note ?? "" }) { Tag = r };
                    U.Paint(it, Rem.RowColor(r, db.settings));
                    kartListe.Items.Add(it);
                }
                break;
            case 3:
                sutun(new[] { "Tür", "İlaç", "Durum", "Tarih" });
                foreach (Pending x in db.pending.Where(x => x.customerId == c.id).OrderBy(x => x.done != null).ThenByDescending(x => x.created))
                    kartListe.Items.Add(new ListViewItem(new[] { x.kind ?? "", x.drug + (x.qty > 1 ? " × " + x.qty : ""),
                        !string.IsNullOrEmpty(x.done) ? "verildi" : x.status ?? "bekliyor", U.FmtDate((x.done ?? x.arrived ?? x.created ?? "").Split(' ')[0]) }) { Tag = x });
                EmanetGoster(c, kartListe);
                break;
            case 4:
                sutun(new[] { "Zaman", "Konu", "Sonuç", "Not" });
                foreach (CallLog x in db.calls.Where(x => x.customerId == c.id).OrderByDescending(x => x.time))
                    kartListe.Items.Add(new ListViewItem(new[] { x.time ?? "", x.reason ?? "", x.result ?? "", x.note ?? "" }) { Tag = x });
                break;
            case 5:
                sutun(new[] { "Tarih", "Olay", "Ayrıntı" });
                var olay = new List<string[]>();
                foreach (Tx t in txler) olay.Add(new[] { t.date ?? "", t.type == "borc" ? "Veresiye" : "Tahsilat", U.TxText(t) + " · " + U.Money(t.amount) });
                foreach (Reminder r in db.reminders.Where(r => r.customerId == c.id))
                    foreach (string d in (r.history ?? new List<string>()).Concat(new[] { r.lastDate }).Where(d => !string.IsNullOrEmpty(d)).Distinct())
                        olay.Add(new[] { d, "İlaç alındı", r.drug });
                foreach (CallLog x in db.calls.Where(x => x.customerId == c.id)) olay.Add(new[] { x.time ?? "", "Arama", (x.reason + " · " + x.result).Trim(' ', '·') });
                foreach (Pending x in db.pending.Where(x => x.customerId == c.id)) olay.Add(new[] { x.created ?? "", "Bekleyen ilaç", x.drug ?? "" });
                foreach (var o in olay.OrderByDescending(o => o[0], StringComparer.Ordinal))
                    kartListe.Items.Add(new ListViewItem(new[] { U.FmtDate(o[0].Length >= 10 ? o[0].Substring(0, 10) : o[0]), o[1], o[2] }));
                break;
        }
        kartListe.EndUpdate();
    }

    void SatirAc()
    {
        if (secili == null || kartListe.SelectedItems.Count != 1) return;
        var r = kartListe.SelectedItems[0].Tag as Reminder;
        if (r != null) HatirlatmaDuzenle(secili, r);
        else if (kartListe.SelectedItems[0].Tag is Pending) Sec("Bekleyen");
    }

    void SatirSil()
    {
        if (kartListe.SelectedItems.Count != 1) return;
        var r = kartListe.SelectedItems[0].Tag as Reminder;
        if (r == null || MessageBox.Show(this, "\"" + r.drug + "\" hatırlatması silinsin mi?", "Hatırlatma", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        HatirlatmaSil(r);
    }

    // ---------- hasta ekle / düzenle ----------

    void YeniHasta()
    {
        if (!YazmaIzni()) return;
        AyarlariUygula();
        using (var dlg = new CustomerDialog("Yeni Hasta", null))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            var c = new Customer { id = U.NewId(), created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            KartYaz(dlg, c);
            HastaEkle(c, dlg.CDevir);
        }
    }

    static void KartYaz(CustomerDialog dlg, Customer c)
    {
        c.name = dlg.CName; c.phone = dlg.CPhone; c.note = dlg.CNote; c.birthDate = dlg.CBirth;
        c.group = dlg.CGroup; c.tags = dlg.CTags; c.limit = dlg.CLimit;
        dlg.ApplyExtra(c);
        c.waConsent = dlg.CWaConsent;
    }

    // Yeni hasta; eski defterden devreden borç açılış borcu olur.
    internal void HastaEkle(Customer c, decimal devir)
    {
        db.customers.Add(c);
        if (devir > 0)
            db.tx.Add(new Tx { id = U.NewId(), customerId = c.id, type = "borc", amount = devir, desc = "Devir (eski defter)", qty = 0, date = U.Today(), created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") });
        Denetim("Hasta eklendi", c.name + (devir > 0 ? " · devir " + U.Money(devir) : ""));
        Kaydet();
        AyarlariUygula();
        HastalarYenile();
        HastaAc(c.id);
    }

    void HastaDuzenle(Customer c)
    {
        if (!YazmaIzni()) return;
        AyarlariUygula();
        using (var dlg = new CustomerDialog("Hastayı Düzenle", c))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            KartYaz(dlg, c);
            Denetim("Hasta düzenlendi", c.name);
            Kaydet();
            AyarlariUygula();
            HastalarYenile();
        }
    }

    // ---------- sil / geri al ----------

    void HastaSilSor(Customer c)
    {
        if (!YazmaIzni()) return;
        if (MessageBox.Show(this, "\"" + c.name + "\" silinsin mi?\n\nHesap hareketleri ve hatırlatmalarıyla birlikte Silinenler'e gider; 30 gün içinde geri alınabilir.", "Hastayı sil",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        HastaSil(c);
    }

    // Hasta, hareketleri, hatırlatmaları, taksit planları ve sözleriyle çöp kutusuna gider.
    internal void HastaSil(Customer c)
    {
        var t = new TrashItem
        {
            id = U.NewId(), time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), kind = "hasta", title = c.name, customer = c,
            tx = db.tx.Where(x => x.customerId == c.id).ToList(),
            reminders = db.reminders.Where(x => x.customerId == c.id).ToList(),
            plans = db.plans.Where(x => x.customerId == c.id).ToList(),
            sozler = db.sozler.Where(x => x.customerId == c.id).ToList(),
        };
        db.trash.Add(t);
        db.customers.Remove(c);
        db.tx.RemoveAll(x => x.customerId == c.id);
        db.reminders.RemoveAll(x => x.customerId == c.id);
        db.plans.RemoveAll(x => x.customerId == c.id);
        db.sozler.RemoveAll(x => x.customerId == c.id);
        Denetim("Hasta silindi", c.name);
        Kaydet();
        AyarlariUygula();
        HastalarYenile();
    }

    internal void GeriAl(TrashItem t)
    {
        if (t.customer == null) return;
        db.trash.Remove(t);
        if (!db.customers.Any(c => c.id == t.customer.id)) db.customers.Add(t.customer);
        if (t.tx != null) db.tx.AddRange(t.tx);
        if (t.reminders != null) db.reminders.AddRange(t.reminders);
        if (t.plans != null) db.plans.AddRange(t.plans);
        if (t.sozler != null) db.sozler.AddRange(t.sozler);
        Denetim("Silinen hasta geri alındı", t.title);
        Kaydet();
        AyarlariUygula();
        HastalarYenile();
    }

    void SilinenleriAc()
    {
        using (var f = new Form
        {
            Text = "Silinenler", StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(620), U.P(400)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            var lv = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false };
            lv.Columns.Add("Hasta", U.P(260)); lv.Columns.Add("Silinme", U.P(150)); lv.Columns.Add("Hareket", U.P(80));
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
            var kapat = U.Btn("Kapat"); kapat.DialogResult = DialogResult.Cancel;
            var geri = U.Btn("↩ Geri al", U.Accent);
            alt.Controls.Add(kapat); alt.Controls.Add(geri);
            f.Controls.Add(lv); f.Controls.Add(alt);
            f.CancelButton = kapat;
            f.Controls.Add(new Label { Dock = DockStyle.Top, Height = U.P(30), Text = "Silinen hastalar 30 gün burada kalır, sonra kendiliğinden temizlenir.", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(U.P(8), 0, 0, 0) });
            Action doldur = () =>
            {
                lv.Items.Clear();
                foreach (TrashItem t in db.trash.Where(x => x.customer != null).OrderByDescending(x => x.time))
                    lv.Items.Add(new ListViewItem(new[] { t.title ?? t.customer.name, t.time ?? "", (t.tx == null ? 0 : t.tx.Count).ToString() }) { Tag = t });
            };
            geri.Click += delegate
            {
                if (lv.SelectedItems.Count == 0 || !YazmaIzni()) return;
                GeriAl((TrashItem)lv.SelectedItems[0].Tag);
                doldur();
            };
            doldur();
            Theme.Apply(f);
            f.ShowDialog(this);
        }
    }

    // ---------- birleştir ----------

    void BirlestirSor(Customer c)
    {
        if (!YazmaIzni()) return;
        var digerleri = db.customers.Where(x => x != c).ToList();
        if (digerleri.Count == 0) return;
        using (var dlg = new MergeDialog(c, digerleri))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK || dlg.TargetId == null) return;
            Birlestir(c, dlg.TargetId);
            HastaAc(dlg.TargetId);
        }
    }

    // Kaynağın hareket, hatırlatma, bekleyen ilaç, arama ve sözleri hedefe taşınır; aynı ilacın iki
    // hatırlatmasından daha yeni alınanı kalır; kaynak kart Silinenler'e gider.
    internal void Birlestir(Customer kaynak, string hedefId)
    {
        var hedef = db.customers.FirstOrDefault(x => x.id == hedefId);
        if (hedef == null || hedef == kaynak) return;
        foreach (Tx t in db.tx.Where(x => x.customerId == kaynak.id)) t.customerId = hedefId;
        foreach (Pending x in db.pending.Where(x => x.customerId == kaynak.id)) x.customerId = hedefId;
        foreach (CallLog x in db.calls.Where(x => x.customerId == kaynak.id)) x.customerId = hedefId;
        foreach (Plan x in db.plans.Where(x => x.customerId == kaynak.id)) x.customerId = hedefId;
        foreach (Reminder r in db.reminders.Where(x => x.customerId == kaynak.id).ToList())
        {
            var ayni = db.reminders.FirstOrDefault(x => x.customerId == hedefId && U.DrugMatch(x.drug, r.drug));
            if (ayni == null) { r.customerId = hedefId; continue; }
            if (string.CompareOrdinal(r.lastDate, ayni.lastDate) > 0) { db.reminders.Remove(ayni); r.customerId = hedefId; }
            else db.reminders.Remove(r);
        }
        Sozler.Tasi(db, kaynak.id, hedefId);
        Denetim("Hastalar birleştirildi", kaynak.name + " → " + hedef.name);
        HastaSil(kaynak);
    }

    // ---------- hatırlatmalar ----------

    // İlaç adları: ilaç listesi ve verideki adlar.
    internal AutoCompleteStringCollection IlacAdlari()
    {
        var a = new AutoCompleteStringCollection();
        a.AddRange(DrugCatalog.Items.Select(x => x.Name).Concat(db.reminders.Select(r => r.drug)).Concat(db.tx.Where(t => t.type == "borc").Select(t => t.desc))
            .Where(x => !string.IsNullOrWhiteSpace(x)).Distinct().ToArray());
        return a;
    }

    void HatirlatmaDuzenle(Customer c, Reminder r)
    {
        if (!YazmaIzni()) return;
        using (var dlg = new ReminderDialog(r == null ? "Yeni Hatırlatma – " + c.name : "Hatırlatmayı Düzenle", r, IlacAdlari()))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            if (r == null) r = new Reminder { id = U.NewId(), customerId = c.id, created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), history = new List<string>() };
            dlg.ApplyTo(r);
            HatirlatmaKaydet(r);
        }
    }

    internal void HatirlatmaKaydet(Reminder r)
    {
        bool yeni = !db.reminders.Contains(r);
        if (yeni) db.reminders.Add(r);
        Denetim(yeni ? "Hatırlatma eklendi" : "Hatırlatma düzenlendi", r.drug);
        Kaydet();
        HastalarYenile();
    }

    // "Aldı": son alım tarihi bugün olur, önceki tarih geçmişe gider.
    internal void Aldi(Reminder r, string tarih)
    {
        if (!YazmaIzni()) return;
        Rem.SetLast(r, tarih);
        Denetim("İlaç alındı", r.drug + " · " + tarih);
        Kaydet();
        HastalarYenile();
    }

    internal void HatirlatmaSil(Reminder r)
    {
        if (!YazmaIzni()) return;
        db.reminders.Remove(r);
        Denetim("Hatırlatma silindi", r.drug);
        Kaydet();
        HastalarYenile();
    }

    // ---------- arama kaydı ----------

    internal void AramaKaydet(Customer c, string konu)
    {
        if (!YazmaIzni()) return;
        using (var dlg = new CallDialog(konu))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            AramaEkle(c, dlg.Reason, dlg.Result, dlg.NoteText);
        }
    }

    internal void AramaEkle(Customer c, string konu, string sonuc, string not)
    {
        db.calls.Add(new CallLog { id = U.NewId(), customerId = c.id, time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"), reason = konu, result = sonuc, note = not });
        Denetim("Arama kaydedildi", c.name + " · " + konu + " · " + sonuc);
        Kaydet();
        HastalarYenile();
    }
}
