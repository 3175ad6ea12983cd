using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// Bekleyen ilaçlar: emanet, eve teslimat, reçetesi sonra gelecek ve sipariş; "Geldi", "Verildi",
// emanet kutularının karekodu ve bildirim zamanı gelen bekleyenlerin alarmı.
partial class MainForm
{
    ListView bekleyenListe;
    ComboBox bekleyenTur;
    CheckBox bekleyenVerilen;
    Timer bekleyenTimer;
    static readonly string[] BekleyenTurleri = { "emanet", "teslimat", "recete", "siparis" };
    static readonly string[] BekleyenTurAdlari = { "Emanet", "Eve teslimat", "Reçete", "Sipariş" };

    static string TurAdi(string kind)
    {
        int i = Array.IndexOf(BekleyenTurleri, kind);
        return i < 0 ? kind ?? "" : BekleyenTurAdlari[i];
    }

    partial void BekleyenKur(Panel p)
    {
        var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(U.P(12), U.P(12), U.P(12), U.P(6)) };
        var ekle = U.Btn("➕ Bekleyen ilaç ekle", U.Accent);
        ekle.Click += delegate { BekleyenEkleAc(null); };
        bekleyenTur = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(150), Margin = new Padding(U.P(12), U.P(6), 0, 0) };
        bekleyenTur.Items.Add("Tüm türler");
        bekleyenTur.Items.AddRange(BekleyenTurAdlari);
        bekleyenTur.SelectedIndex = 0;
        bekleyenTur.SelectedIndexChanged += delegate { BekleyenYenile(); };
        bekleyenVerilen = new CheckBox { Text = "Verilenleri de göster", AutoSize = true, Margin = new Padding(U.P(12), U.P(9), 0, 0) };
        bekleyenVerilen.CheckedChanged += delegate { BekleyenYenile(); };
        var geldi = U.Btn("📦 Geldi");
        geldi.Click += delegate { var x = SeciliBekleyen(); if (x != null && YazmaIzni()) BekleyenGeldi(x); };
        var verildi = U.Btn("✔ Verildi");
        verildi.Click += delegate { var x = SeciliBekleyen(); if (x != null) VerildiAc(x); };
        var hasta = U.Btn("👤 Hastayı aç");
        hasta.Click += delegate { var x = SeciliBekleyen(); if (x != null) HastaAc(x.customerId); };
        ust.Controls.AddRange(new Control[] { ekle, bekleyenTur, bekleyenVerilen, geldi, verildi, hasta });
        bekleyenListe = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
        foreach (string s in new[] { "Hasta", "Tür", "İlaç", "Durum", "Tarih", "Not" })
            bekleyenListe.Columns.Add(s, U.P(s == "Hasta" || s == "İlaç" || s == "Not" ? 220 : 110));
        bekleyenListe.DoubleClick += delegate { var x = SeciliBekleyen(); if (x != null) HastaAc(x.customerId); };
        var orta = new Panel { Dock = DockStyle.Fill, Padding = new Padding(U.P(12), 0, U.P(12), U.P(12)) };
        orta.Controls.Add(bekleyenListe);
        // Altta depodan sipariş edilecek eksikler (reçete ekranındaki sepetten).
        var eksik = EksikListesi();
        eksik.Dock = DockStyle.Bottom; eksik.Height = U.P(220); eksik.Padding = new Padding(U.P(12), 0, U.P(12), U.P(12));
        p.Controls.Add(orta); p.Controls.Add(eksik); p.Controls.Add(ust);

        // Hasta kartından: açık hastaya türü seçilerek bekleyen ilaç.
        var kartEkle = U.Btn("📦 Bekleyen ilaç ekle");
        var turMenu = new ContextMenuStrip();
        for (int i = 0; i < BekleyenTurleri.Length; i++)
        {
            string kind = BekleyenTurleri[i];
            turMenu.Items.Add(BekleyenTurAdlari[i], null, delegate { if (secili != null) KartBekleyenEkle(secili, kind); });
        }
        kartEkle.Click += delegate { turMenu.Show(kartEkle, new Point(0, kartEkle.Height)); };
        kartDugmeleri.Controls.Add(kartEkle);

        // Bildirim zamanı gelen bekleyen ilaç bir kez bildirilir; tıklayınca Bekleyen açılır.
        bekleyenTimer = new Timer { Interval = 30000 };
        bekleyenTimer.Tick += delegate { BekleyenAlarm(DateTime.Now); };
        bekleyenTimer.Start();
        FormClosed += delegate { bekleyenTimer.Stop(); };
        BekleyenYenile();
    }

    Pending SeciliBekleyen()
    {
        return bekleyenListe.SelectedItems.Count == 1 ? bekleyenListe.SelectedItems[0].Tag as Pending : null;
    }

    partial void BekleyenYenile()
    {
        EksikYenile();
        if (bekleyenListe == null) return;
        string tur = bekleyenTur.SelectedIndex > 0 ? BekleyenTurleri[bekleyenTur.SelectedIndex - 1] : null;
        var adlar = db.customers.ToDictionary(c => c.id, c => c.name);
        bekleyenListe.BeginUpdate();
        bekleyenListe.Items.Clear();
        foreach (Pending x in db.pending.Where(x => (tur == null || x.kind == tur) && (bekleyenVerilen.Checked || string.IsNullOrEmpty(x.done)))
                     .OrderBy(x => !string.IsNullOrEmpty(x.done)).ThenByDescending(x => x.created, StringComparer.Ordinal))
        {
            string ad;
            bool verildi = !string.IsNullOrEmpty(x.done);
            var it = new ListViewItem(new[] { adlar.TryGetValue(x.customerId ?? "", out ad) ? ad : "?", TurAdi(x.kind), x.drug + (x.qty > 1 ? " × " + x.qty : ""),
                verildi ? "verildi" : x.status == "geldi" ? "geldi" : "bekliyor", U.FmtDate((x.done ?? x.arrived ?? x.created ?? "").Split(' ')[0]),
                x.note ?? "" }) { Tag = x };
            if (verildi) it.ForeColor = Color.Gray;
            else if (x.status == "geldi") U.Paint(it, Color.FromArgb(226, 244, 232));
            bekleyenListe.Items.Add(it);
        }
        bekleyenListe.EndUpdate();
    }

    // ---------- ekle ----------

    void BekleyenEkleAc(Customer onSecili)
    {
        if (!YazmaIzni()) return;
        using (var dlg = new PendingAnyDialog(db.customers, IlacAdlari(), onSecili))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            BekleyenEkle(dlg.Patient, dlg.PatientText, dlg.Kind, dlg.Drug, dlg.Qty, dlg.NoteText, dlg.Due, dlg.AlarmAt);
        }
    }

    void KartBekleyenEkle(Customer c, string kind)
    {
        if (!YazmaIzni()) return;
        using (var dlg = new PendingDialog(kind, IlacAdlari()))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            BekleyenEkle(c, null, kind, dlg.Drug, dlg.Qty, dlg.NoteText, dlg.Due, null);
        }
    }

    // Hasta yoksa (c null) yazılan addan yeni hasta açılır.
    internal Pending BekleyenEkle(Customer c, string yeniHasta, string kind, string drug, int qty, string note, string due, DateTime? alarm)
    {
        string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        if (c == null)
        {
            c = new Customer { id = U.NewId(), name = yeniHasta, created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            db.customers.Add(c);
            Denetim("Hasta eklendi", c.name);
            AyarlariUygula();
        }
        var x = new Pending { id = U.NewId(), customerId = c.id, drug = drug, qty = qty, kind = kind, due = due, status = "bekliyor", created = simdi, note = note,
            notifyAt = alarm.HasValue ? alarm.Value.ToString("yyyy-MM-ddTHH:mm") : null };
        db.pending.Add(x);
        Denetim("Bekleyen ilaç eklendi", c.name + " · " + TurAdi(kind) + " · " + drug);
        Kaydet();
        HastalarYenile();
        BekleyenYenile();
        return x;
    }

    // ---------- geldi / verildi ----------

    internal void BekleyenGeldi(Pending x)
    {
        string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        x.status = "geldi";
        x.arrived = simdi;
        // Reçetesi sonra gelecek ilaç reçete gelince kapanır.
        if (x.kind == "recete") x.done = simdi;
        Denetim(x.kind == "recete" ? "Reçete geldi" : "Bekleyen ilaç geldi", x.drug);
        Kaydet();
        HastalarYenile();
        BekleyenYenile();
    }

    // Emanet karekod okutularak verilir; diğerleri yalnızca işaretlenir.
    void VerildiAc(Pending x)
    {
        if (!string.IsNullOrEmpty(x.done) || !YazmaIzni()) return;
        if (x.kind != "emanet") { BekleyenVerildi(x, null); return; }
        using (var dlg = new EmanetVerDialog(db, x))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            BekleyenVerildi(x, dlg.Kodlar);
        }
    }

    // Okutulan kutular (EmanetVerDialog denetledi) EmanetKod olarak saklanır.
    internal void BekleyenVerildi(Pending x, List<string> kodlar)
    {
        foreach (string raw in kodlar ?? new List<string>())
        {
            var k = Karekod.Parse(raw);
            db.emanetKodlar.Add(new EmanetKod { id = U.NewId(), gtin = k.Gtin, seri = k.Serial, skt = k.Expiry.HasValue ? k.Expiry.Value.ToString("yyyy-MM-dd") : "", parti = k.Lot, pendingId = x.id });
        }
        x.done = DateTime.Now.ToString("yyyy-MM-dd HH:mm");
        Denetim("Bekleyen ilaç verildi", x.drug + (kodlar != null && kodlar.Count > 0 ? " · " + kodlar.Count + " kutu karekodlu" : ""));
        Kaydet();
        HastalarYenile();
        BekleyenYenile();
    }

    // Kartın "Bekleyen ilaçlar" sekmesinde hastaya verilen emanet kutuları.
    partial void EmanetGoster(Customer c, ListView lv)
    {
        var ilaclar = db.pending.Where(x => x.customerId == c.id).ToDictionary(x => x.id);
        foreach (EmanetKod k in db.emanetKodlar.Where(k => k.pendingId != null && ilaclar.ContainsKey(k.pendingId)))
        {
            Pending x = ilaclar[k.pendingId];
            lv.Items.Add(new ListViewItem(new[] { "kutu", x.drug, EmanetKarekod.Yazi(k), U.FmtDate((x.done ?? "").Split(' ')[0]) }) { Tag = k, ForeColor = Color.Gray });
        }
    }

    // ---------- alarm ----------

    internal int BekleyenAlarm(DateTime simdi)
    {
        int n = 0;
        foreach (Pending x in db.pending.Where(x => !x.notified && string.IsNullOrEmpty(x.done) && !string.IsNullOrEmpty(x.notifyAt)))
        {
            DateTime t;
            if (!DateTime.TryParse(x.notifyAt, out t) || t > simdi) continue;
            x.notified = true;
            var c = db.customers.FirstOrDefault(m => m.id == x.customerId);
            Bildir("📦 Bekleyen ilaç", (c != null ? c.name + " · " : "") + TurAdi(x.kind) + " · " + x.drug, ToolTipIcon.Info, "Bekleyen");
            n++;
        }
        if (n > 0) Kaydet();
        return n;
    }
}
