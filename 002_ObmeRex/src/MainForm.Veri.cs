using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Veri al / ver (hasta listesinin araç sırasında): otomasyonun Excel hasta / ilaç listesi, eski veresiye
// programının yedeği (.exa) ve Excel'in açtığı ";" ayrılmış dışa aktarma.
partial class MainForm
{
    // Excel aktarımında eşlenen alanlar; ExcelAktar'ın sütun dizisi bu sırada.
    static readonly string[] ExcelAlanlari = { "Ad soyad", "Telefon", "TC", "Doğum tarihi", "İlaç", "Son alım tarihi" };

    partial void VeriKur()
    {
        var veri = U.Btn("⇅ Veri al / ver");
        var menu = new ContextMenuStrip();
        menu.Items.Add("Excel'den hasta / ilaç listesi al…", null, delegate { ExcelAc(); });
        menu.Items.Add("Eski veresiye programının yedeğini al (.exa)…", null, delegate { EskiYedekAc(); });
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Hastaları Excel'e ver (telefon, bakiye)…", null, delegate { CsvAc(true); });
        menu.Items.Add("Hesap hareketlerini Excel'e ver…", null, delegate { CsvAc(false); });
        veri.Click += delegate { menu.Show(veri, new Point(0, veri.Height)); };
        hastaAraclari.Controls.Add(veri);
    }

    // ---------- Excel'den al ----------

    // Dosya seçilir, XlsReader okur; pencerede sayfanın ilk satırları ve başlıktan tahmin edilen sütunlar.
    void ExcelAc()
    {
        if (!YazmaIzni()) return;
        string yol;
        using (var fd = new OpenFileDialog { Title = "Otomasyondan aldığınız hasta / ilaç listesi", Filter = "Excel ve metin listeleri (*.xls;*.xlsx;*.csv;*.txt;*.htm;*.html)|*.xls;*.xlsx;*.csv;*.txt;*.htm;*.html|Tüm dosyalar (*.*)|*.*" })
        {
            if (fd.ShowDialog(this) != DialogResult.OK) return;
            yol = fd.FileName;
        }
        List<XlsSheet> sayfalar;
        try { sayfalar = XlsReader.Read(yol).Where(s => s.Rows.Count > 1).ToList(); }
        catch (Exception ex)
        {
            Log.Error("Excel okuma", ex);
            MessageBox.Show(this, "Dosya okunamadı:\n" + ex.Message, "Excel'den al", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        if (sayfalar.Count == 0)
        {
            MessageBox.Show(this, "Dosyada başlık satırı ve en az bir hasta satırı olan sayfa yok.", "Excel'den al", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        using (var f = new Form
        {
            Text = "Excel'den al – " + Path.GetFileName(yol), StartPosition = FormStartPosition.CenterParent, ShowInTaskbar = false,
            MinimizeBox = false, Size = new Size(U.P(900), U.P(560)), Font = new Font(U.FontName, U.FontSize),
        })
        {
            var ust = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(U.P(8)) };
            var sayfa = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(180) };
            foreach (XlsSheet s in sayfalar) sayfa.Items.Add(s.Name + " (" + (s.Rows.Count - 1) + " satır)");
            ust.Controls.Add(U.Lbl("Sayfa")); ust.Controls.Add(sayfa);
            var secim = new ComboBox[ExcelAlanlari.Length];
            for (int i = 0; i < secim.Length; i++)
            {
                secim[i] = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(150) };
                ust.Controls.Add(U.Lbl(ExcelAlanlari[i])); ust.Controls.Add(secim[i]);
            }
            var onizleme = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
            var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
            var aktar = U.Btn("Aktar", U.Accent);
            var vazgec = U.Btn("Vazgeç"); vazgec.DialogResult = DialogResult.Cancel;
            alt.Controls.Add(aktar); alt.Controls.Add(vazgec);
            alt.Controls.Add(new Label { Text = "İlk satır başlıktır. Kim olduğu belirsiz satırlar (aynı adla birden çok hasta ya da tutmayan telefon) atlanır.", AutoSize = true, Margin = new Padding(0, U.P(8), U.P(12), 0) });
            f.Controls.Add(onizleme); f.Controls.Add(ust); f.Controls.Add(alt);
            f.CancelButton = vazgec;
            sayfa.SelectedIndexChanged += delegate
            {
                var rows = sayfalar[sayfa.SelectedIndex].Rows;
                string[] baslik = rows[0];
                int n = rows.Take(20).Max(r => r.Length);
                var sutunlar = new List<string> { "—" };
                onizleme.BeginUpdate();
                onizleme.Items.Clear(); onizleme.Columns.Clear();
                for (int i = 0; i < n; i++)
                {
                    string ad = (i >= 26 ? ((char)('A' + i / 26 - 1)).ToString() : "") + (char)('A' + i % 26) + (i < baslik.Length && baslik[i].Length > 0 ? ": " + baslik[i] : "");
                    sutunlar.Add(ad);
                    onizleme.Columns.Add(ad, U.P(140));
                }
                foreach (string[] r in rows.Skip(1).Take(20))
                    onizleme.Items.Add(new ListViewItem(Enumerable.Range(0, n).Select(i => i < r.Length ? r[i] : "").ToArray()));
                onizleme.EndUpdate();
                int[] tahmin = SutunTahmin(baslik);
                for (int i = 0; i < secim.Length; i++)
                {
                    secim[i].Items.Clear(); secim[i].Items.AddRange(sutunlar.ToArray());
                    secim[i].SelectedIndex = tahmin[i] < n ? tahmin[i] + 1 : 0;
                }
            };
            sayfa.SelectedIndex = 0;
            aktar.Click += delegate
            {
                int[] sutun = secim.Select(c => c.SelectedIndex - 1).ToArray();
                if (sutun[0] < 0)
                {
                    MessageBox.Show(f, "Hastanın adının yazdığı sütunu seçin.", f.Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                string ozet = ExcelAktar(sayfalar[sayfa.SelectedIndex].Rows.Skip(1).ToList(), sutun);
                f.DialogResult = DialogResult.OK;
                MessageBox.Show(this, ozet, "Excel'den al", MessageBoxButtons.OK, MessageBoxIcon.Information);
            };
            Theme.Apply(f);
            f.ShowDialog(this);
        }
    }

    // Başlık sözcüklerinden sütun tahmini (ExcelAlanlari sırasıyla, bulunamayan -1). İlaç ve tarihlere
    // önce bakılır ki "İlaç adı" ad, "Doğum tarihi" son alım sanılmasın.
    internal static int[] SutunTahmin(string[] baslik)
    {
        string[] desen = { @"\b(hasta|ad|adi|isim|ad ?soyad|unvan)\b", @"\b(tel|gsm|cep)", @"\b(tc|t\.c|kimlik)", @"\bdogum", @"\b(ilac|urun)", @"\b(tarih|son alim|alim)" };
        var t = new[] { -1, -1, -1, -1, -1, -1 };
        foreach (int alan in new[] { 4, 3, 5, 2, 1, 0 })
            for (int i = 0; i < baslik.Length && t[alan] < 0; i++)
                if (!t.Contains(i) && Regex.IsMatch(Asist.Fold(baslik[i]), desen[alan])) t[alan] = i;
        return t;
    }

    // Her satır Kisi.Esle + Kisi.Aktarma ile: "var" kayıtlı hastaya bağlanır, "yeni" hasta açar, "belirsiz"
    // atlanıp sayılır. İlaç ve son alım tarihi hastanın hatırlatmasını açar ya da günceller. Özet yazısı döner.
    internal string ExcelAktar(List<string[]> satirlar, int[] sutun)
    {
        Func<string[], int, string> h = (r, i) => i >= 0 && i < r.Length ? (r[i] ?? "").Trim() : "";
        // Dosyada aynı adla kaç ayrı kişi var (aynı kişinin ilaç satırları bir sayılır).
        var adSayisi = satirlar.GroupBy(r => Kisi.AdBitisik(h(r, sutun[0])))
            .ToDictionary(g => g.Key, g => g.Select(r => h(r, sutun[2]) + "|" + Tarih(h(r, sutun[3])) + "|" + Kisi.Tel(h(r, sutun[1]))).Distinct().Count());
        var yeniler = new HashSet<Customer>();
        var bagli = new HashSet<Customer>();
        int atlanan = 0, hatirlatma = 0;
        string simdi = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        foreach (string[] r in satirlar)
        {
            string ad = h(r, sutun[0]), tel = h(r, sutun[1]), tc = h(r, sutun[2]), dogum = Tarih(h(r, sutun[3]));
            if (Kisi.AdBitisik(ad).Length == 0) continue;
            var es = Kisi.Esle(db.customers, ad, tc, dogum, tel);
            Customer c;
            string karar = Kisi.Aktarma(es, tel, adSayisi[Kisi.AdBitisik(ad)], out c);
            if (karar == "belirsiz") { atlanan++; continue; }
            string telefon = PhoneFmt(tel).Length > 0 ? PhoneFmt(tel) : tel;
            if (karar == "yeni")
            {
                c = new Customer { id = U.NewId(), name = U.TitleName(ad), phone = telefon, created = simdi,
                    medulaTc = tc.Length > 0 ? tc : null, birthDate = dogum.Length > 0 ? dogum : null };
                db.customers.Add(c); yeniler.Add(c);
            }
            else
            {
                if (!yeniler.Contains(c)) bagli.Add(c);
                // Otomasyondaki telefon, TC ve doğum tarihi yalnız kim olduğu kesinse boş alana yazılır.
                if (es.Kesin != null)
                {
                    if (string.IsNullOrWhiteSpace(c.phone) && telefon.Length > 0) c.phone = telefon;
                    if (string.IsNullOrEmpty(c.medulaTc) && tc.Length > 0) c.medulaTc = tc;
                    if (string.IsNullOrEmpty(c.birthDate) && dogum.Length > 0) c.birthDate = dogum;
                }
            }
            string ilac = h(r, sutun[4]), son = Tarih(h(r, sutun[5]));
            if (ilac.Length == 0) continue;
            var rem = db.reminders.FirstOrDefault(x => x.customerId == c.id && U.DrugMatch(x.drug, ilac));
            if (rem == null)
                db.reminders.Add(new Reminder { id = U.NewId(), customerId = c.id, drug = ilac, intervalDays = 30, lastDate = son.Length > 0 ? son : U.Today(), history = new List<string>(), created = simdi });
            else if (son.Length == 0) continue;
            else if (string.CompareOrdinal(son, rem.lastDate ?? "") > 0) Rem.SetLast(rem, son);
            else Rem.AddHistory(rem, son);
            hatirlatma++;
        }
        string ozet = "Yeni hasta: " + yeniler.Count + "\nKayıtlı hastaya bağlanan: " + bagli.Count + "\nHatırlatma (eklenen / güncellenen): " + hatirlatma
            + "\nAtlanan (belirsiz) satır: " + atlanan + (atlanan > 0 ? "\n\nAtlanan satırlarda kim olduğu kesin değil (aynı adla birden çok hasta ya da tutmayan telefon); onları hastanın kartından elle ekleyin." : "");
        Denetim("Excel'den aktarıldı", ozet.Split('\n').Take(4).Aggregate((a, b) => a + " · " + b));
        Kaydet();
        AyarlariUygula();
        Yenile();
        return ozet;
    }

    // Excel tarihi: gün.ay.yıl (ya da / -), yıl-ay-gün ya da Excel'in gün sayısı; okunamazsa "".
    static string Tarih(string s)
    {
        s = s ?? "";
        var m = Regex.Match(s, @"^(\d{1,2})[./-](\d{1,2})[./-](\d{4})");
        if (m.Success)
        {
            try { return new DateTime(int.Parse(m.Groups[3].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value)).ToString("yyyy-MM-dd"); }
            catch { return ""; }
        }
        DateTime d; double n;
        if (DateTime.TryParseExact(s.Length > 10 ? s.Substring(0, 10) : s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d)) return d.ToString("yyyy-MM-dd");
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out n) && n >= 1 && n < 100000) return DateTime.FromOADate(n).ToString("yyyy-MM-dd");
        return "";
    }

    // ---------- eski veresiye programının yedeği ----------

    void EskiYedekAc()
    {
        if (!YazmaIzni()) return;
        string yol;
        using (var fd = new OpenFileDialog { Title = "Eski veresiye programının yedeği", Filter = "Veresiye programı yedeği (*.exa)|*.exa|Tüm dosyalar (*.*)|*.*" })
        {
            if (fd.ShowDialog(this) != DialogResult.OK) return;
            yol = fd.FileName;
        }
        EskiVeresiye.Veri v;
        EskiVeresiye.Sonuc on;
        try { v = EskiVeresiye.Oku(yol); on = EskiVeresiye.Onizle(db, v); }
        catch (Exception ex)
        {
            Log.Error("Eski veresiye yedeği", ex);
            MessageBox.Show(this, "Yedek okunamadı:\n" + ex.Message, "Eski programdan al", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        string soru = (v.Firma.Length > 0 ? v.Firma + "\n\n" : "") + v.Kartlar.Count + " hasta kartı" + (v.AdsizKart > 0 ? " (adsız " + v.AdsizKart + " kart alınmaz)" : "")
            + "; " + on.VarOlan + " tanesi kayıtlı hastayla eşleşti.\n" + on.Hareket + " borç / tahsilat hareketi" + (on.Atlanan > 0 ? ", alınmayan " + on.Atlanan : "")
            + ".\nBorçlu " + on.Borclu + " hasta, toplam " + U.Money(on.Borc) + ".\n\nAktarılsın mı? Aynı yedek yeniden alınırsa hiçbir kayıt iki kez eklenmez.";
        if (MessageBox.Show(this, soru, "Eski programdan al", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        var s = EskiAktar(v);
        MessageBox.Show(this, "Yeni hasta: " + s.YeniHasta + "\nKayıtlı hastaya bağlanan: " + s.VarOlan + "\nAktarılan hareket: " + s.Hareket
            + (s.FarkSatiri > 0 ? "\nDevir farkı satırı: " + s.FarkSatiri + " (" + U.Money(s.Fark) + ")" : "")
            + "\n\nBorçlu " + s.Borclu + " hasta, toplam " + U.Money(s.Borc) + ".", "Eski programdan al", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    internal EskiVeresiye.Sonuc EskiAktar(EskiVeresiye.Veri v)
    {
        var s = EskiVeresiye.Aktar(db, v, U.Today());
        Denetim("Eski veresiye yedeği aktarıldı", (v.Firma.Length > 0 ? v.Firma + " · " : "") + s.YeniHasta + " yeni hasta · " + s.Hareket + " hareket");
        Kaydet();
        AyarlariUygula();
        Yenile();
        return s;
    }

    // ---------- Excel'e ver ----------

    void CsvAc(bool hastalar)
    {
        using (var fd = new SaveFileDialog { Title = hastalar ? "Hastaları Excel'e ver" : "Hesap hareketlerini Excel'e ver", Filter = "Excel için CSV (*.csv)|*.csv",
            FileName = (hastalar ? "ObmeRex-hastalar-" : "ObmeRex-hareketler-") + U.Today() + ".csv" })
        {
            if (fd.ShowDialog(this) != DialogResult.OK) return;
            try { MessageBox.Show(this, CsvYaz(fd.FileName, hastalar) + " satır yazıldı:\n" + fd.FileName, fd.Title, MessageBoxButtons.OK, MessageBoxIcon.Information); }
            catch (Exception ex)
            {
                Log.Error("Excel'e verme", ex);
                MessageBox.Show(this, "Dosya yazılamadı:\n" + ex.Message, fd.Title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }

    // ";" ayrılmış, Türkçe Windows'ta Excel'in doğrudan açtığı kod sayfasında (1254); tutarlar "1234,50" biçiminde.
    internal int CsvYaz(string yol, bool hastalar)
    {
        var sb = new StringBuilder();
        int n = 0;
        if (hastalar)
        {
            sb.AppendLine("Hasta;Telefon;Bakiye");
            using (TxDizin.Kapsam(db))
                foreach (Customer c in db.customers.OrderBy(c => c.name, StringComparer.Create(U.TR, true)))
                {
                    sb.AppendLine(U.Csv(c.name) + ";" + U.Csv(PhoneFmt(c.phone).Length > 0 ? PhoneFmt(c.phone) : c.phone) + ";" + Bakiye(c.id).ToString("0.00", U.TR));
                    n++;
                }
        }
        else
        {
            var adlar = db.customers.GroupBy(c => c.id).ToDictionary(g => g.Key, g => g.First().name);
            sb.AppendLine("Tarih;Hasta;Tür;Açıklama;Tutar");
            foreach (Tx t in db.tx.OrderBy(t => t.date).ThenBy(t => t.created))
            {
                string ad;
                adlar.TryGetValue(t.customerId ?? "", out ad);
                sb.AppendLine(U.FmtDate(t.date) + ";" + U.Csv(ad) + ";" + (t.type == "borc" ? "Borç" : "Ödeme") + ";" + U.Csv(U.TxText(t)) + ";" + t.amount.ToString("0.00", U.TR));
                n++;
            }
        }
        File.WriteAllText(yol, sb.ToString(), Encoding.GetEncoding(1254));
        Denetim("Excel'e verildi", (hastalar ? "Hastalar" : "Hesap hareketleri") + " · " + n + " satır");
        Kaydet();
        return n;
    }
}
