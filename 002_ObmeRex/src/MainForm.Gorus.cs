using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

// Görüş (rayın sol altı): ObmeRex ekibiyle yazışmalar (MessagesDialog) ve yeni görüş / destek isteği (Hesap.SendFeedback).
// Gönderilen metindeki hasta adı, telefonu ve TC numarası önce silinir.
partial class MainForm
{
    const string SilinenIsaret = "***";

    partial void GorusKur(Panel p)
    {
        var kutu = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U.P(28)) };
        kutu.Controls.Add(new Label { Text = "ObmeRex ekibiyle yazışmalar", AutoSize = true, Font = new Font(U.FontName, 15f, FontStyle.Bold), Margin = new Padding(0, 0, 0, U.P(10)) });
        kutu.Controls.Add(new Label
        {
            AutoSize = true, MaximumSize = new Size(U.P(620), 0), Margin = new Padding(0, 0, 0, U.P(14)),
            Text = "Sorun, öneri ya da şikâyetinizi doğrudan ObmeRex ekibine yazabilirsiniz; yardım isterseniz telefonunuzu bırakın, ekip sizi arasın. " +
                   "Ekibin cevapları \"Yazışmalar\"da görünür, yeni cevap gelince Görüş düğmesinde sayı çıkar.\n\n" +
                   "Yazdığınız metindeki hasta adı, telefonu ve TC numarası gönderilmeden silinir."
        });
        var dugmeler = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0) };
        var yazismalar = U.Btn("💬 Yazışmalar", U.Accent);
        yazismalar.Click += delegate { YazismalariAc(); };
        var yeni = U.Btn("+ Yeni görüş / destek isteği");
        yeni.Click += delegate { YeniTalep(); };
        dugmeler.Controls.Add(yazismalar); dugmeler.Controls.Add(yeni);
        kutu.Controls.Add(dugmeler);
        p.Controls.Add(kutu);
    }

    // Yazışmalar açılınca okundu işaretlenir (MessagesDialog yapar); kapanınca düğmedeki sayı yeniden sorulur.
    // "+ Yeni konu" yazışma penceresini kapatır, istek penceresi ondan sonra açılır.
    void YazismalariAc()
    {
        bool yeniKonu = false;
        using (var d = new MessagesDialog(HastaBilgisiSil, delegate { yeniKonu = true; })) d.ShowDialog(this);
        MesajSay();
        if (yeniKonu) YeniTalep();
    }

    internal void YeniTalep()
    {
        string iletisim = !string.IsNullOrWhiteSpace(db.settings.phone) ? db.settings.phone : (Hesap.Session != null ? Hesap.Session.user : "");
        string no = null;
        using (var d = new GorusDialog(iletisim))
        {
            d.Try = x =>
            {
                string hata;
                no = TalepGonder(x.Tur, x.Metin, x.Iletisim, out hata);
                x.ShowError(hata);
                return no != null;
            };
            if (d.ShowDialog(this) != DialogResult.OK) return;
        }
        MessageBox.Show(this, "ObmeRex ekibine gönderildi" + (no.Length > 0 ? " (kayıt no: " + no + ")" : "") + ". Cevap \"Yazışmalar\"da görünür.",
            "Görüş", MessageBoxButtons.OK, MessageBoxIcon.Information);
        MesajSay();
    }

    // Kayıt numarasını döndürür ("" numarasız); gönderilemezse null ve hata.
    internal string TalepGonder(string tur, string metin, string iletisim, out string hata)
    {
        metin = (metin ?? "").Trim();
        if (metin.Length < 10) { hata = "Mesaj çok kısa: en az 10 karakter yazın."; return null; }
        string no = Hesap.SendFeedback(tur, HastaBilgisiSil(metin), (iletisim ?? "").Trim(), out hata);
        if (no != null) Log.Info("Görüş gönderildi (" + tur + "): " + no);
        return no;
    }

    // Hastaların adı, telefonu ve TC numarası metinden silinir (yerine ***). Ad büyük/küçük harf ve boşluk farkıyla,
    // telefon ve TC ayraçlı yazımıyla da (0532 123 45 67, +90 532…) bulunur.
    internal string HastaBilgisiSil(string metin)
    {
        if (string.IsNullOrEmpty(metin)) return metin;
        var tr = new CultureInfo("tr-TR");
        var kaliplar = new List<string>();
        foreach (Customer c in db.customers)
        {
            string[] ad = (c.name ?? "").ToLower(tr).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (string.Join(" ", ad).Length >= 3) kaliplar.Add(@"\b" + string.Join(@"\s+", ad.Select(Regex.Escape)) + @"\b");
            string tel = Regex.Replace(c.phone ?? "", @"\D", "");
            if (tel.StartsWith("90") && tel.Length == 12) tel = tel.Substring(2);
            tel = tel.TrimStart('0');
            if (tel.Length >= 7) kaliplar.Add(@"(?<!\d)((\+?90|0)[\s\-().]*)?" + string.Join(@"[\s\-().]*", tel.Select(ch => ch.ToString())) + @"(?!\d)");
            string tc = Regex.Replace(c.medulaTc ?? "", @"\D", "");
            if (tc.Length == 11) kaliplar.Add(@"(?<!\d)" + tc + @"(?!\d)");
        }
        if (kaliplar.Count == 0) return metin;
        // Uzun kalıp önce: "Ali Veli Kaya" içindeki "Ali Veli" ayrı silinmez. Küçük harfe çevirmek uzunluğu
        // değiştirmez, bulunan yerler asıl metinde silinir.
        var sb = new StringBuilder();
        int son = 0;
        foreach (Match m in Regex.Matches(metin.ToLower(tr), string.Join("|", kaliplar.OrderByDescending(k => k.Length))))
        {
            if (m.Length == 0) continue;
            sb.Append(metin, son, m.Index - son).Append(SilinenIsaret);
            son = m.Index + m.Length;
        }
        return sb.Append(metin, son, metin.Length - son).ToString();
    }
}

// Yeni görüş / destek isteği: tür, metin (zorunlu) ve eczaneye ulaşılacak telefon / e-posta.
// "Gönder"e basınca Try denenir; true dönerse pencere OK ile kapanır, false dönerse açık kalır ve metin durur (hatayı Try yazar).
class GorusDialog : DialogBase
{
    // MessagesDialog'un tanıdığı tür kodları.
    static readonly string[][] Turler = { new[] { "sorun", "Sorun" }, new[] { "oneri", "Öneri" }, new[] { "sikayet", "Şikâyet" }, new[] { "destek", "Destek talebi (ekip sizi arasın)" } };
    ComboBox cmbTur; TextBox tMetin, tIletisim; Label lError;
    public Func<GorusDialog, bool> Try { get; set; }
    public string Tur { get { return Turler[cmbTur.SelectedIndex][0]; } }
    public string Metin { get { return tMetin.Text; } }
    public string Iletisim { get { return tIletisim.Text; } }

    public GorusDialog(string iletisim) : base("ObmeRex ekibine yazın", 1)
    {
        FieldW = U.P(440);
        cmbTur = Field("Konu", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        foreach (string[] t in Turler) cmbTur.Items.Add(t[1]);
        cmbTur.SelectedIndex = 0;
        tMetin = Field("Mesajınız *", new TextBox { Multiline = true, AcceptsReturn = true, Height = U.P(140), MaxLength = 4000, ScrollBars = ScrollBars.Vertical });
        tIletisim = Field("Size ulaşabileceğimiz telefon ya da e-posta", new TextBox { Text = iletisim ?? "" });
        lError = new Label { AutoSize = true, MaximumSize = new Size(FieldW, 0), ForeColor = U.Red, Margin = new Padding(0, U.P(8), 0, 0), Visible = false };
        Span(lError);
        Note("Metindeki hasta adı, telefonu ve TC numarası gönderilmeden silinir.");
        var ok = AddButtons("Gönder");
        // Mono'da OK verilen pencere hemen kapanır: OK yalnız gönderilince verilir.
        ok.DialogResult = DialogResult.None;
        ok.Click += delegate
        {
            Cursor = Cursors.WaitCursor;
            bool sent;
            try { sent = Try == null || Try(this); }
            finally { Cursor = Cursors.Default; }
            if (sent) DialogResult = DialogResult.OK;
        };
        Shown += delegate { tMetin.Focus(); };
    }

    public void ShowError(string message)
    {
        lError.Text = message ?? "";
        lError.Visible = lError.Text.Length > 0;
    }
}
