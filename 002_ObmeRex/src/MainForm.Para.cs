using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;
using System.Windows.Forms;

// Para: hasta kartının altında veresiye / tahsilat girişi, borç fişi, hareket düzeltme ve silme,
// ödeme sözü (📅 Söz) ve taksitlendirme (📅 Taksitlendir).
partial class MainForm
{
    KindTile paraBorc, paraOdeme;
    TextBox paraAd, paraRecete, paraTutar;
    NumericUpDown paraAdet;
    ComboBox paraOdemeSekli;
    Label paraAdYazi, paraDurum;
    Control paraAdetAlan, paraReceteAlan, paraOdemeAlan;
    Button taksitBtn;

    partial void ParaKur()
    {
        var giris = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(0, U.P(8), 0, 0) };
        var tur = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        paraBorc = new KindTile("Veresiye", "Borç yaz", Glyph.Add, U.Red) { Size = new Size(U.P(210), U.P(60)), Checked = true };
        paraOdeme = new KindTile("Tahsilat", "Ödeme al", Glyph.Wallet, U.Green) { Size = new Size(U.P(210), U.P(60)) };
        tur.Controls.Add(paraBorc); tur.Controls.Add(paraOdeme);

        // Kutuların üstünde başlıklar.
        var alanlar = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0) };
        Func<string, Control, Control> alan = (baslik, ctl) =>
        {
            var a = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0, 0, U.P(8), 0) };
            var l = new Label { Text = baslik, AutoSize = true, Margin = new Padding(0, U.P(4), 0, U.P(2)) };
            a.Controls.Add(l); a.Controls.Add(ctl);
            alanlar.Controls.Add(a);
            if (ctl == paraAd) paraAdYazi = l;
            return a;
        };
        paraAd = new TextBox { Width = U.P(260), AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.CustomSource };
        paraAdet = new NumericUpDown { Minimum = 1, Maximum = 999, Value = 1, Width = U.P(60) };
        paraRecete = new TextBox { Width = U.P(110) };
        paraOdemeSekli = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(130) };
        paraOdemeSekli.Items.AddRange(new object[] { "Nakit", "Kredi Kartı", "Havale/EFT" });
        paraTutar = new TextBox { Width = U.P(110) };
        alan("İlaç / ürün", paraAd);
        paraAdetAlan = alan("Adet", paraAdet);
        paraReceteAlan = alan("Reçete no", paraRecete);
        paraOdemeAlan = alan("Ödeme şekli", paraOdemeSekli);
        alan("Tutar ₺", paraTutar);
        var yaz = U.Btn("Kaydet", U.Accent);
        yaz.Margin = new Padding(U.P(4), U.P(22), 0, 0);
        alanlar.Controls.Add(yaz);

        var alt = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, U.P(6), 0, 0) };
        var soz = U.Btn("📅 Söz");
        taksitBtn = U.Btn("📅 Taksitlendir");
        paraDurum = new Label { AutoSize = true, MaximumSize = new Size(U.P(700), 0), Margin = new Padding(U.P(8), U.P(8), 0, 0) };
        alt.Controls.Add(soz); alt.Controls.Add(taksitBtn); alt.Controls.Add(paraDurum);
        giris.Controls.Add(tur); giris.Controls.Add(alanlar); giris.Controls.Add(alt);
        kartDugmeleri.Parent.Controls.Add(giris);

        EventHandler turDegisti = delegate
        {
            bool borc = paraBorc.Checked;
            paraAdYazi.Text = borc ? "İlaç / ürün" : "Not";
            paraAdetAlan.Visible = paraReceteAlan.Visible = borc;
            paraOdemeAlan.Visible = !borc;
            if (!borc) paraOdemeSekli.SelectedItem = string.IsNullOrEmpty(db.settings.defaultPay) ? "Nakit" : db.settings.defaultPay;
            if (paraOdemeSekli.SelectedIndex < 0) paraOdemeSekli.SelectedIndex = 0;
        };
        paraBorc.CheckedChanged += turDegisti;
        turDegisti(null, EventArgs.Empty);
        // Adlar ilaç listesinden ve veriden; fiyatı biliniyorsa tutar adetle birlikte dolar.
        paraAd.Enter += delegate { paraAd.AutoCompleteCustomSource = IlacAdlari(); };
        EventHandler fiyat = delegate
        {
            decimal f;
            if (paraBorc.Checked && Fiyat(paraAd.Text, out f)) paraTutar.Text = U.AmountText(f * paraAdet.Value);
        };
        paraAd.TextChanged += fiyat; paraAdet.ValueChanged += fiyat;
        yaz.Click += delegate
        {
            if (secili == null) return;
            bool borc = paraBorc.Checked;
            string h = HareketYaz(secili, borc, paraAd.Text, (int)paraAdet.Value, paraRecete.Text, paraOdemeSekli.SelectedItem as string, paraTutar.Text,
                () => MessageBox.Show(this, U.Money(Dec(paraTutar.Text)) + " borç yazılacak. Emin misiniz?", "Veresiye", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            if (h == null) { paraAd.Text = paraRecete.Text = paraTutar.Text = ""; paraAdet.Value = 1; }
            else if (h.Length > 0) MessageBox.Show(this, h, borc ? "Veresiye" : "Tahsilat", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };
        paraTutar.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; yaz.PerformClick(); } };

        // Hesap hareketi: çift tık düzenler, Delete siler.
        hareketler.DoubleClick += delegate { HareketAc(); };
        hareketler.KeyDown += (s, e) => { if (e.KeyCode == Keys.Delete) HareketSilSor(); };
        var menu = new ContextMenuStrip();
        menu.Items.Add("✎ Düzenle", null, delegate { HareketAc(); });
        menu.Items.Add("🗑 Sil", null, delegate { HareketSilSor(); });
        hareketler.ContextMenuStrip = menu;

        soz.Click += delegate { if (secili != null) SozAc(secili); };
        taksitBtn.Click += delegate { if (secili != null) TaksitAc(secili); };
    }

    // Kartta açık söz ve taksitlerin durumu.
    partial void ParaGoster(Customer c)
    {
        if (paraDurum == null) return;
        var satir = new List<string>();
        bool gec = false;
        Soz s = Sozler.Aktif(db, c.id, DateTime.Today);
        if (s != null)
        {
            gec = string.CompareOrdinal(s.due, U.Today()) < 0;
            satir.Add("📅 Ödeme sözü: " + U.FmtDate(s.due) + " · " + U.Money(Sozler.Kalan(db, s)) + (string.IsNullOrEmpty(s.note) ? "" : " · " + s.note) + (gec ? " · günü geçti" : ""));
        }
        Plan p = db.plans.FirstOrDefault(x => x.customerId == c.id);
        if (p != null)
        {
            int n = 0;
            foreach (var kv in TaksitKalanlari(p))
            {
                string durum = kv.Value <= 0 ? "ödendi"
                    : string.CompareOrdinal(kv.Key.due, U.Today()) < 0 ? "gecikti"
                    : kv.Key.due == U.Today() ? "günü geldi" : "ödenecek";
                if (durum == "gecikti") gec = true;
                satir.Add(++n + ". taksit " + U.FmtDate(kv.Key.due) + " · " + U.Money(kv.Key.amount) + " · " + durum
                    + (kv.Value > 0 && kv.Value < kv.Key.amount ? " (kalan " + U.Money(kv.Value) + ")" : ""));
            }
        }
        paraDurum.Text = string.Join("\n", satir);
        paraDurum.ForeColor = gec ? U.Red : Theme.Text;
        taksitBtn.Text = p != null ? "📅 Taksiti kaldır" : "📅 Taksitlendir";
    }

    // db.drugPrices'ta adı geçen ilacın birim fiyatı.
    bool Fiyat(string ad, out decimal f)
    {
        f = 0;
        if (db.drugPrices == null || string.IsNullOrWhiteSpace(ad)) return false;
        string n = U.Norm(ad);
        foreach (var kv in db.drugPrices)
            if (U.Norm(kv.Key) == n) return U.TryParseAmount(kv.Value, out f);
        return false;
    }

    // ---------- veresiye / tahsilat ----------

    // Borç ("borc") ya da ödeme ("odeme") yazar. Tutar okunamazsa ya da "Emin misiniz?" sorusuna
    // hayır denirse hiçbir şey yazılmaz. Yazıldıysa null, yoksa gösterilecek yazı ("" = sessizce vazgeçildi).
    internal string HareketYaz(Customer c, bool borc, string ad, int adet, string recete, string odeme, string tutar, Func<bool> emin)
    {
        if (!YazmaIzni()) return "";
        decimal v;
        if (!U.TryParseAmount(tutar, out v)) return "Geçerli bir tutar girin.";
        if (borc && db.settings.confirmDebt && !emin()) return "";
        var t = new Tx
        {
            id = U.NewId(), customerId = c.id, type = borc ? "borc" : "odeme", amount = v, desc = (ad ?? "").Trim(),
            qty = borc ? adet : 0, rxNo = borc ? (recete ?? "").Trim() : "", payMethod = borc ? "" : odeme ?? "",
            date = U.Today(), created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
        };
        db.tx.Add(t);
        Denetim(borc ? "Borç yazıldı" : "Tahsilat", c.name + " · " + U.TxText(t) + " · " + U.Money(v));
        Kaydet();
        HastalarYenile();
        if (borc && db.settings.slipOnDebt) FisYazdir(c, t);
        return null;
    }

    // Veresiye fişi: eczane, hasta, ilaç, tutar, yeni bakiye. Yazıcı seçilmediyse önizleme gösterilir;
    // yazdırma hatası girişi durdurmaz.
    void FisYazdir(Customer c, Tx t)
    {
        decimal bakiye = Bakiye(c.id);
        try
        {
            using (var pd = new PrintDocument { DocumentName = "ObmeRex veresiye fişi" })
            {
                if (!string.IsNullOrEmpty(db.settings.receiptPrinter)) pd.PrinterSettings.PrinterName = db.settings.receiptPrinter;
                pd.DefaultPageSettings.Margins = new Margins(U.P(8), U.P(8), U.P(8), U.P(8));
                pd.PrintPage += (s, e) =>
                {
                    var r = e.MarginBounds;
                    using (var fb = new Font(U.FontName, 11f, FontStyle.Bold))
                    using (var fn = new Font(U.FontName, 9f))
                    {
                        float y = r.Top;
                        Action<string, Font> yazi = (x, f) => { e.Graphics.DrawString(x, f, Brushes.Black, new RectangleF(r.Left, y, r.Width, r.Bottom - y)); y += e.Graphics.MeasureString(x, f, r.Width).Height + U.P(2); };
                        yazi(string.IsNullOrWhiteSpace(db.settings.pharmacyName) ? "Eczane" : db.settings.pharmacyName, fb);
                        yazi("Veresiye fişi · " + U.FmtDate(t.date) + " " + DateTime.Now.ToString("HH:mm"), fn);
                        yazi("Hasta: " + c.name, fn);
                        yazi((t.desc ?? "") + (t.qty > 1 ? " × " + t.qty : "") + (string.IsNullOrEmpty(t.rxNo) ? "" : " · Reçete " + t.rxNo), fn);
                        yazi("Tutar: " + U.Money(t.amount), fb);
                        yazi("Yeni bakiye: " + U.Money(bakiye), fb);
                    }
                };
                if (string.IsNullOrEmpty(db.settings.receiptPrinter))
                    using (var on = new PrintPreviewDialog { Document = pd, UseAntiAlias = true }) on.ShowDialog(this);
                else pd.Print();
            }
        }
        catch (Exception ex)
        {
            Log.Error("Borç fişi yazdırma", ex);
            MessageBox.Show(this, "Fiş yazdırılamadı: " + ex.Message + "\n\nBorç yazıldı.", "Veresiye fişi", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    // ---------- hareket düzenle / sil ----------

    Tx SeciliHareket() { return hareketler.SelectedItems.Count == 1 ? hareketler.SelectedItems[0].Tag as Tx : null; }

    void HareketAc()
    {
        Tx t = SeciliHareket();
        if (t == null || !YazmaIzni()) return;
        using (var dlg = new TxDialog(t))
            if (dlg.ShowDialog(this) == DialogResult.OK) HareketDuzelt(t, dlg);
    }

    internal void HareketDuzelt(Tx t, TxDialog dlg)
    {
        dlg.ApplyTo(t);
        Denetim("Hareket düzenlendi", KimIcin(t.customerId) + " · " + U.TxText(t) + " · " + U.Money(t.amount));
        Kaydet();
        HastalarYenile();
    }

    void HareketSilSor()
    {
        Tx t = SeciliHareket();
        if (t == null || !YazmaIzni()) return;
        if (MessageBox.Show(this, (t.type == "borc" ? "Borç" : "Ödeme") + " silinsin mi?\n\n" + U.FmtDate(t.date) + " · " + U.TxText(t) + " · " + U.Money(t.amount), "Hareketi sil",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        HareketSil(t);
    }

    internal void HareketSil(Tx t)
    {
        db.tx.Remove(t);
        Denetim("Hareket silindi", KimIcin(t.customerId) + " · " + U.FmtDate(t.date) + " · " + U.TxText(t) + " · " + U.Money(t.amount));
        Kaydet();
        HastalarYenile();
    }

    string KimIcin(string cid)
    {
        var c = db.customers.FirstOrDefault(x => x.id == cid);
        return c != null ? c.name : "";
    }

    // ---------- ödeme sözü ----------

    void SozAc(Customer c)
    {
        if (!YazmaIzni()) return;
        Soz acik = Sozler.Aktif(db, c.id, DateTime.Today);
        using (var dlg = new SozDialog(c.name, Bakiye(c.id), acik, acik != null ? Sozler.Kalan(db, acik) : 0, Sozler.Karne(db, c.id, DateTime.Today)))
        {
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            if (dlg.Kaldir) { SozKaldir(acik); return; }
            string h = SozVer(c, dlg.Gun, dlg.Tutar, dlg.Not);
            if (h != null) MessageBox.Show(this, h, "Ödeme sözü", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
    }

    // Yeni söz; Sozler.Denetle reddederse yazısı döner. Açık söz varsa yenisi onun yerine geçer (eskisi kapanır).
    internal string SozVer(Customer c, DateTime gun, decimal tutar, string not)
    {
        string h = Sozler.Denetle(tutar, Bakiye(c.id), gun, DateTime.Today);
        if (h != null) return h;
        string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        Soz acik = Sozler.Aktif(db, c.id, DateTime.Today);
        if (acik != null) { acik.closed = true; acik.closedTime = simdi; }
        db.sozler.Add(new Soz { id = U.NewId(), customerId = c.id, created = simdi, due = gun.ToString("yyyy-MM-dd"), amount = tutar, note = not });
        Denetim("Ödeme sözü", c.name + " · " + gun.ToString("dd.MM.yyyy") + " · " + U.Money(tutar));
        Kaydet();
        HastalarYenile();
        return null;
    }

    internal void SozKaldir(Soz s)
    {
        if (s == null) return;
        s.closed = true;
        s.closedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        Denetim("Ödeme sözü kaldırıldı", KimIcin(s.customerId) + " · " + U.FmtDate(s.due));
        Kaydet();
        HastalarYenile();
    }

    // ---------- taksitlendirme ----------

    void TaksitAc(Customer c)
    {
        if (!YazmaIzni()) return;
        Plan p = db.plans.FirstOrDefault(x => x.customerId == c.id);
        if (p != null)
        {
            if (MessageBox.Show(this, c.name + " için taksit planı kaldırılsın mı?\n\nBorç değişmez.", "Taksitlendir", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
                TaksitKaldir(p);
            return;
        }
        decimal borc = Bakiye(c.id);
        if (borc <= 0) { MessageBox.Show(this, c.name + " için borç yok.", "Taksitlendir", MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
        using (var f = new Form
        {
            Text = "Taksitlendir – " + c.name, FormBorderStyle = FormBorderStyle.FixedDialog, StartPosition = FormStartPosition.CenterParent,
            MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = new Font(U.FontName, U.FontSize),
        })
        {
            var lay = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(U.P(16)) };
            lay.Controls.Add(new Label { Text = "Borç: " + U.Money(borc), AutoSize = true, Font = new Font(U.FontName, 12f, FontStyle.Bold) });
            lay.Controls.Add(new Label { Text = "Kaç taksit? (ayda bir)", AutoSize = true, Margin = new Padding(0, U.P(10), 0, U.P(2)) });
            var n = new NumericUpDown { Minimum = 2, Maximum = 24, Value = 3, Width = U.P(80) };
            lay.Controls.Add(n);
            lay.Controls.Add(new Label { Text = "İlk taksit günü", AutoSize = true, Margin = new Padding(0, U.P(10), 0, U.P(2)) });
            var d = new DateTimePicker { Format = DateTimePickerFormat.Long, Value = DateTime.Today.AddMonths(1), Width = U.P(300) };
            lay.Controls.Add(d);
            lay.Controls.Add(new Label { Text = "Faiz eklenmez, borç toplamı değişmez. Ödemeler her zamanki gibi Tahsilat'tan alınır ve en eski taksitten düşer.", AutoSize = true, MaximumSize = new Size(U.P(360), 0), ForeColor = Color.Gray, Margin = new Padding(0, U.P(10), 0, U.P(10)) });
            var alt = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = U.P(360) };
            var ok = U.Btn("Kaydet", U.Accent); ok.DialogResult = DialogResult.OK;
            var no = U.Btn("Vazgeç"); no.DialogResult = DialogResult.Cancel;
            alt.Controls.Add(ok); alt.Controls.Add(no);
            lay.Controls.Add(alt);
            f.Controls.Add(lay);
            f.AcceptButton = ok; f.CancelButton = no;
            Theme.Apply(f);
            if (f.ShowDialog(this) == DialogResult.OK) Taksitlendir(c, (int)n.Value, d.Value.Date);
        }
    }

    // Güncel borç aylık taksitlere bölünür; kuruş artığı son taksitte, toplam borca eşit. Hastanın tek planı olur.
    internal Plan Taksitlendir(Customer c, int adet, DateTime ilk)
    {
        decimal borc = Bakiye(c.id);
        if (adet < 1 || borc <= 0 || db.plans.Any(x => x.customerId == c.id)) return null;
        decimal pay = Math.Floor(borc / adet * 100) / 100;
        var p = new Plan { id = U.NewId(), customerId = c.id, items = new List<PlanItem>() };
        for (int i = 0; i < adet; i++)
            p.items.Add(new PlanItem { due = ilk.AddMonths(i).ToString("yyyy-MM-dd"), amount = i < adet - 1 ? pay : borc - pay * (adet - 1) });
        db.plans.Add(p);
        Denetim("Taksitlendirildi", c.name + " · " + adet + " taksit · " + U.Money(borc));
        Kaydet();
        HastalarYenile();
        return p;
    }

    internal void TaksitKaldir(Plan p)
    {
        db.plans.Remove(p);
        Denetim("Taksit planı kaldırıldı", KimIcin(p.customerId));
        Kaydet();
        HastalarYenile();
    }
}
