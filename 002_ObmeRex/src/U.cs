/*
 * Shared static helpers for a Windows Forms app: Turkish-culture money and date formatting,
 * parsing of typed amounts, phone and drug-name normalization, salted SHA-256 hashing,
 * column-width fitting and factories for scaled buttons and labels. Pixel sizes go through P,
 * which multiplies by the static Scale, so Scale must be set before Btn or Lbl build controls.
 * Dates are kept as yyyy-MM-dd strings, which FmtDate, ToDate and Age read. Cue shares state with
 * Theme by adding each text box to Theme.Cues and removing it on dispose.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Drawing.Text;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

static class U {
    public static readonly CultureInfo TR = new CultureInfo("tr-TR");
    [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
    static extern IntPtr SendMessage(IntPtr h, int msg, IntPtr w, string l);
    public static float Scale = 1f;                       // ekran DPI oranı
    public static float FontSize = 10f;
    public static string FontName = "Segoe UI";         // seçili arayüz yazı tipi
    public static Color Red = Color.FromArgb(200, 40, 40);    // ödenmesi gereken var = kırmızı
    public static Color Green = Color.FromArgb(30, 130, 70);    // fazla/emanet ödeme = yeşil
    public static readonly Color Dark = Color.FromArgb(18, 74, 66);    // koyu yeşil (hesaplar, önemli metinler)
    public static Color Accent = Color.FromArgb(22, 128, 104);   // orta yeşil (vurgu)
    public static Color RedBg = Color.FromArgb(253, 228, 228);  // satır zeminleri
    public static Color GreenBg = Color.FromArgb(232, 246, 238);
    public static Color OverdueBg = Color.FromArgb(255, 236, 214);  // süresi geçmiş
    /// <summary>
    /// Math.Round rounds halves to even, so P(5) at Scale 1.5 gives 7.5, which becomes 8.
    /// </summary>
    public static int P(int px) { return (int)Math.Round(px * Scale); }   // tasarımdaki px → ekran px
    // Uzun sekme adlarının kısa biçimi; sondaki sayı "(n)" korunur
    public static string KisaSekme(string t) {
        // The lazy group takes the base name and the optional group takes a trailing "(n)": "Açık
        // borçlar (3)" gives "Açık borç (3)", and unknown names come back as their base.
        var m = Regex.Match(t ?? "", @"^(.*?)\s*(\(\d+\))?$");
        string baz = m.Groups[1].Value, sayi = m.Groups[2].Value;
        var kisa = new Dictionary<string, string> {
            { "Hesap hareketleri", "Hareketler" }, { "Açık borçlar", "Açık borç" }, { "Raporlu ilaçlar", "Raporlu" },
            { "Bekleyen ilaçlar", "Bekleyen" }, { "Arama geçmişi", "Aramalar" }, { "Zaman çizelgesi", "Zaman" }
        };
        string c;
        return (kisa.TryGetValue(baz, out c) ? c : baz) + (sayi.Length > 0 ? " " + sayi : "");
    }
    // Sütun genişliklerini kullanılabilir alana sığdırır: kalan yer düzenlenen sütuna verilir, yetmezse diğerleri
    // oranlarına göre küçültülür. avail 0 ya da daha küçükse ölçüm hazır değil sayılır, dizi aynen döner.
    public static int[] Sigdir(int[] w, int col, int avail, int minFill) {
        // The clone leaves the caller's array untouched, and every path returns a new array.
        var yeni = (int[])w.Clone();
        if (avail <= 0 || col < 0 || col >= yeni.Length) return yeni;
        int diger = 0; for (int k = 0; k < yeni.Length; k++) if (k != col) diger += yeni[k];
        // Example: w={100,200,50}, col=1, avail=400, minFill=60 gives diger=150, and 250 ≥ 60, so
        // the column gets 250.
        if (avail - diger >= minFill) { yeni[col] = avail - diger; return yeni; }
        // The reserved width is capped at half of avail. Example: avail=200, others 100 and 50,
        // minFill=60 gives kalan=140, others 46 and 23 after truncation, and col=131.
        int min = Math.Min(minFill, avail / 2), kalan = avail - min, toplam = 0;
        for (int k = 0; k < yeni.Length; k++) if (k != col) {
            yeni[k] = diger > 0 ? Math.Max(1, (int)((long)w[k] * kalan / diger)) : 0;  // diğerleri oranlarına göre, en az 1px
            toplam += yeni[k];
        }
        // Max(1) keeps the edited column visible when the 1px floors push the others past avail.
        yeni[col] = Math.Max(1, avail - toplam);
        return yeni;
    }

    public static string Money(decimal d) { return d.ToString("N2", TR) + " ₺"; }
    /// <summary>
    /// The first 12 of the GUID's 32 hex digits.
    /// </summary>
    public static string NewId() { return Guid.NewGuid().ToString("N").Substring(0, 12); }
    public static string Today() { return DateTime.Today.ToString("yyyy-MM-dd"); }
    /// <summary>
    /// Text that is not yyyy-MM-dd is returned unchanged.
    /// </summary>
    public static string FmtDate(string s) { DateTime d; return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d.ToString("dd.MM.yyyy") : s; }
    /// <summary>
    /// Unparseable text silently becomes today.
    /// </summary>
    public static DateTime ToDate(string s) { DateTime d; return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? d : DateTime.Today; }
    public static bool TryParseAmount(string s, out decimal v) {
        v = 0; s = (s ?? "").Trim().Replace("₺", "").Replace("TL", "").Replace("tl", "").Replace(" ", "");
        // A comma marks decimals and dots mark thousands, so "1.234,50" becomes "1234.50".
        // Otherwise a dot followed by exactly three digits is a thousands mark, so "1.234" gives
        // 1234 while "1.5" stays 1.5.
        if (s.Contains(",")) s = s.Replace(".", "").Replace(",", ".");                           // 1.234,50
        else if (System.Text.RegularExpressions.Regex.IsMatch(s, @"\.\d{3}($|\.)")) s = s.Replace(".", ""); // 1.234
        if (!decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out v)) return false;
        // Zero and negative amounts return false even though v holds the parsed value.
        v = Math.Round(v, 2); return v > 0;
    }
    /// <summary>
    /// Trailing zeros are dropped, so 12.50 gives "12,5".
    /// </summary>
    public static string AmountText(decimal v) { return v.ToString("0.##", TR); }
    // Doğum tarihinden o günkü yaş; tarih yoksa ya da yaş aralık dışıysa null
    public static int? Age(string birth) {
        if (string.IsNullOrEmpty(birth)) return null;
        var d = ToDate(birth);
        var now = DateTime.Today;
        // One year is taken off when this year's birthday is still ahead. Unparseable text becomes
        // today through ToDate, so it gives 0, not null.
        int yas = now.Year - d.Year; if (now < d.AddYears(yas)) yas--;
        return yas < 0 || yas >= 130 ? (int?)null : yas;
    }
    public static string AgeText(Customer c) { int? a = Age(c.birthDate); return a.HasValue ? a.Value.ToString() : ""; }
    // İsmi baş harfleri büyük, gerisi küçük yazar (i/İ için tr-TR kültürü ile)
    public static string TitleName(string s) { return TR.TextInfo.ToTitleCase((s ?? "").Trim().ToLower(TR)); }
    // 905XXXXXXXXX biçimi (WhatsApp); geçersizse null
    public static string WaPhone(string phone) {
        string d = System.Text.RegularExpressions.Regex.Replace(phone ?? "", @"\D", "");
        // "0090 532 123 45 67" loses two zeros and becomes "905321234567".
        if (d.StartsWith("0090")) d = d.Substring(2);
        // "0532 123 45 67" reduces to 11 digits and gets a leading 9.
        if (d.Length == 11 && d.StartsWith("05")) d = "9" + d;      // 05XXXXXXXXX
        else if (d.Length == 10 && d.StartsWith("5")) d = "90" + d; // 5XXXXXXXXX
        return d.Length == 12 && d.StartsWith("905") ? d : null;
    }
    public static string Norm(string s) { return System.Text.RegularExpressions.Regex.Replace((s ?? "").Trim().ToLower(TR), @"\s+", " "); }
    // İki ilaç adının gevşek eşleştirmesi: adlar aynıysa, (en az 4 harfle) biri diğerinin önekiyse
    // ya da ad + doz (ml/g/mg/...) anahtarları aynıysa eşleşir.
    public static bool DrugMatch(string a, string b) {
        a = Norm(a); b = Norm(b);
        if (a.Length == 0 || b.Length == 0) return false;
        if (a == b) return true;
        // The prefix test only runs when the shorter name has at least 4 characters, so short
        // fragments do not match.
        if (Math.Min(a.Length, b.Length) < 4) return false;
        if (a.StartsWith(b) || b.StartsWith(a)) return true;
        var da = IlacDoz(a); var db = IlacDoz(b);
        return da != null && da == db;
    }
    // "isim + doz + ölçü (+ /x)" anahtarı
    static readonly Regex dozRe = new Regex(@"^([a-z][a-z\s\-]*?)\s*(\d+(?:[.,]\d+)?(?:\s*[/+]\s*\d+(?:[.,]\d+)?)*)\s*(mg|mcg|g|ml|iu)\b(\s*/\s*\d*(?:[.,]\d+)?\s*(?:ml|g|doz)\b)?");
    static string IlacDoz(string s) {
        var sb = new StringBuilder(s.Length);
        // ı has no combining-mark decomposition, so the Turkish letters are mapped by hand. FormD
        // with \p{Mn} removal then strips any other marks.
        foreach (char ch in s) sb.Append(ch == 'ı' ? 'i' : ch == 'ş' ? 's' : ch == 'ç' ? 'c' : ch == 'ğ' ? 'g' : ch == 'ü' ? 'u' : ch == 'ö' ? 'o' : ch);
        var t = System.Text.RegularExpressions.Regex.Replace(sb.ToString().Normalize(NormalizationForm.FormD), @"\p{Mn}", "");
        var m = dozRe.Match(t);
        if (!m.Success) return null;
        string ad = System.Text.RegularExpressions.Regex.Replace(m.Groups[1].Value, @"\s+", " ").Trim();
        // Names shorter than 3 letters give no key, so they never match by dose.
        if (ad.Length < 3) return null;
        // "Parol 500mg tablet" and "parol 500 mg" both give "parol|500mg", and the comma swap
        // makes "2,5 mg" and "2.5 mg" agree.
        return ad + "|" + System.Text.RegularExpressions.Regex.Replace(m.Groups[2].Value + m.Groups[3].Value + m.Groups[4].Value, @"\s+", "").Replace(',', '.');
    }
    /// <summary>
    /// Salt and password are joined with "|" and hashed as UTF-8, giving 64 uppercase hex
    /// characters.
    /// </summary>
    public static string Hash(string salt, string pw) {
        using (var sha256 = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha256.ComputeHash(Encoding.UTF8.GetBytes(salt + "|" + pw))).Replace("-", "");
    }
    /// <summary>
    /// Debt rows show only the description. Other rows show the payment method, with the
    /// description after an en dash.
    /// </summary>
    public static string TxText(Tx t) {
        if (t.type == "borc") return t.desc ?? "";
        string s = t.payMethod ?? "";
        if (!string.IsNullOrEmpty(t.desc)) s = s.Length > 0 ? s + " – " + t.desc : t.desc;
        return s;
    }
    // Windows ipucu metni (EM_SETCUEBANNER)
    public static void Cue(TextBox t, string text) {
        // wParam 1 keeps the cue visible while the box has focus.
        t.HandleCreated += (s, e) => SendMessage(t.Handle, 0x1501, (IntPtr)1, text);   // tekrar oluşturulursa yeniden
        Theme.Cues[t] = text;   // tema ipucunu tekrar soluk yazsın
        t.Disposed += (s, e) => Theme.Cues.Remove(t);   // silinen kutu sızıntı yapmasın
        t.Invalidate();         // zaten oluşturulduysa hemen çizilsin
    }
    public static Button Btn(string text, Color? back = null) {
        var b = new Button { Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Padding = new Padding(P(6), P(3), P(6), P(3)), Margin = new Padding(P(3)), Cursor = Cursors.Hand };
        // With a back color the button is flat, borderless and white-on-color; without one it
        // keeps the system look.
        if (back != null) { b.BackColor = back.Value; b.ForeColor = Color.White; b.FlatStyle = FlatStyle.Flat; b.FlatAppearance.BorderSize = 0; }
        return b;
    }
    public static Label Lbl(string text) { return new Label { Text = text, AutoSize = true, Margin = new Padding(P(4), P(10), P(2), 0), ForeColor = Color.FromArgb(60, 60, 60) }; }
    /// <summary>
    /// Quotes fields for semicolon-separated CSV when they contain ";", a quote or a newline, and
    /// doubles inner quotes.
    /// </summary>
    public static string Csv(string s) { s = s ?? ""; return (s.Contains(";") || s.Contains("\"") || s.Contains("\n")) ? "\"" + s.Replace("\"", "\"\"") + "\"" : s; }
    /// <summary>
    /// An empty color leaves the item as it is; otherwise every subitem is colored, not just the
    /// row.
    /// </summary>
    public static void Paint(System.Windows.Forms.ListViewItem it, Color bg) { if (bg.IsEmpty) return; foreach (System.Windows.Forms.ListViewItem.ListViewSubItem s in it.SubItems) s.BackColor = bg; }
}
