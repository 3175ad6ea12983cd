using System;
using System.Drawing;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Windows.Forms;

// ===========================================================================
// KİMLİK EŞLEŞTİRME. Çip / Medula bir hasta verdiğinde onu defterdeki doğru
// kayda bağlamak için TEK kapı. Sonuç üçlü karar: aynı kişi → sormadan bağla;
// kayıt yoksa → sormadan yeni aç; belirsizse → tek seçim, 120 sn'de geçer.
// ===========================================================================
static class Kisi
{
    /// <summary>
    /// When Kesin is set, the match is certain. Otherwise Aday holds zero or more candidates. Tek
    /// returns Kesin, or the only candidate, or null.
    /// </summary>
    public class Sonuc
    {
        // Eşleşen kayıt — yoksa 0 veya birden çok kayıt adayları doldurur
        public Customer Kesin;
        public List<Customer> Aday = new List<Customer>();
        public Customer Tek { get { return Kesin != null ? Kesin : (Aday.Count == 1 ? Aday[0] : null); } }
    }

    // Ad karşılaştırması: Türkçe katlamayla ve bitişik-ayrık fark etmez
    // (YAZ LA çip adı "YAZLA" ödemede "YAZ LA" diyebiliyor).
    public static string Ad(string s) { return Regex.Replace(Asist.Fold(s ?? ""), @"[^\p{L}]+", " ").Trim(); }
    public static string AdBitisik(string s) { return Ad(s).Replace(" ", ""); }
    /// <summary>
    /// Matches when the joined forms are equal or when the two names share any word of two or more
    /// letters. Single letters in a are ignored, so a shared initial alone does not match.
    /// </summary>
    static bool AdYakin(string a, string b)
    {
        if (AdBitisik(a) == AdBitisik(b)) return true;
        HashSet<string> ta = new HashSet<string>(Ad(a).Split(' ').Where(x => x.Length >= 2));
        return Ad(b).Split(' ').Any(x => ta.Contains(x));
    }
    // TC karşılaştırması; okunamayan haneler atlanır.
    // 0=boş/belirsiz 1=aynı -1=rakamlar tutmuyor, BAŞKA KİŞİ
    static int TcKarsi(string a, string b)
    {
        a = Regex.Replace(a ?? "", @"\s", ""); b = Regex.Replace(b ?? "", @"\s", "");
        if (a.Length == 0 || b.Length == 0) return 0;
        if (a == b) return 1;
        // Compared only at equal length and only where both sides have a digit. One differing
        // digit means another person. At least 5 agreeing digits count as the same. Different
        // lengths that are not equal strings give 0.
        int ayniHane = 0;
        if (a.Length == b.Length)
            for (int i = 0; i < a.Length; i++)
                if (char.IsDigit(a[i]) && char.IsDigit(b[i])) { if (a[i] != b[i]) return -1; ayniHane++; }
        return ayniHane >= 5 ? 1 : 0;
    }
    /// <summary>
    /// True only for exactly 11 digits after trimming.
    /// </summary>
    static bool TcTam(string s) { return Regex.IsMatch((s ?? "").Trim(), @"^\d{11}$"); }
    /// <summary>
    /// Keeps the last 10 digits, so "+90 (532) 111 22 33" and "0532 111 22 33" both give
    /// "5321112233". Fewer than 10 digits gives "", meaning unknown.
    /// </summary>
    internal static string Tel(string s) { string d = Regex.Replace(s ?? "", @"\D", ""); return d.Length < 10 ? "" : d.Substring(d.Length - 10); }
    // İkisi de doluysa ve farklıysa aynı KİŞİ değildir. Doğum tarihi ad
    // kadar keskin ayırıcı: aynı adlı ama GERÇEK başka insanlar böyle yakalanır.
    static bool DogumFarkli(Customer c, string dogum) { return !string.IsNullOrEmpty(c.birthDate) && !string.IsNullOrEmpty(dogum) && c.birthDate != dogum; }
    /// <summary>
    /// Two equal full 11-digit TCs mean the same person even if the birth dates differ. With an
    /// empty tc, only the birth date decides.
    /// </summary>
    public static bool Baska(Customer c, string tc, string dogum)
    {
        int s = TcKarsi(c.medulaTc, tc);
        if (s == 1 && TcTam(c.medulaTc) && TcTam(tc)) return false; // rakamlar aynı → aynı kişi
        return s == -1 || DogumFarkli(c, dogum);
    }
    public static Sonuc Esle(IEnumerable<Customer> hepsi, string ad, string tc, string dogum, string tel)
    {
        Sonuc r = new Sonuc();
        tc = (tc ?? "").Trim(); dogum = dogum ?? "";
        string adB = AdBitisik(ad);
        List<Customer> liste = hepsi.ToList();

        if (tc.Length > 0)
        {
            // İki tam TC aynıysa aynı karttır; bulanık TC için ad yakınlığı ve
            // doğum tarihi de aranır ki hastanın gerçek kaydı bozulmasın.
            List<Customer> tcli = liste.Where(c => !string.IsNullOrEmpty(c.medulaTc) && TcKarsi(c.medulaTc, tc) == 1 && ((TcTam(c.medulaTc) && TcTam(tc)) || (AdYakin(c.name, ad) && !DogumFarkli(c, dogum)))).ToList();
            // Birden çok TC eşleşmesinde adı birebir tutanlar öne alınır.
            if (tcli.Count > 1 && tcli.Any(c => AdBitisik(c.name) == adB)) tcli = tcli.Where(c => AdBitisik(c.name) == adB).ToList();
            if (tcli.Count > 0)
            {
                // The result is certain when there is one match, all names are identical, or all
                // matches are full TCs. It then prefers an exact birth date, then the lowest id by
                // ordinal order, so the pick is repeatable.
                if (tcli.Count == 1 || tcli.All(c => AdBitisik(c.name) == adB) || tcli.All(c => TcTam(c.medulaTc) && TcTam(tc)))
                    r.Kesin = tcli.OrderByDescending(c => c.birthDate == dogum && dogum.Length > 0).ThenBy(c => c.id, StringComparer.Ordinal).First();
                else r.Aday = tcli;
                // Once any TC match exists, the name search below is never reached.
                return r;
            }
        }
        // With no name, the result is empty, which Aktarma turns into "yeni".
        if (adB.Length == 0) return r;
        // Needs the exact joined name, not AdYakin. Records whose TC digits or birth date
        // contradict are dropped.
        List<Customer> adli = liste.Where(c => AdBitisik(c.name) == adB && !Baska(c, tc, dogum)).ToList();
        // Ad eşleşmesi: doğum tarihi ya da telefon tek kayda indirirse kesin sayılır.
        if (dogum.Length > 0)
        {
            List<Customer> dogList = adli.Where(c => c.birthDate == dogum).ToList();
            if (dogList.Count == 1) { r.Kesin = dogList[0]; return r; }
        }
        string telN = Tel(tel);
        if (telN.Length > 0)
        {
            List<Customer> telli = adli.Where(c => Tel(c.phone) == telN).ToList();
            if (telli.Count == 1) { r.Kesin = telli[0]; return r; }
        }
        r.Aday = adli;
        return r;
    }
    // "var" → sormadan bağla, "yeni" → yeni kayıt aç, "belirsiz" → kullanıcıya sor.
    public static string Aktarma(Sonuc s, string tel, int dosyadaAyniAd, out Customer eslesen)
    {
        eslesen = s.Kesin;
        if (eslesen != null) return "var";
        if (s.Aday.Count == 0) return "yeni";
        string telN = Tel(tel);
        string adayTel = s.Aday.Count == 1 ? Tel(s.Aday[0].phone) : "";
        if (s.Aday.Count > 1 || dosyadaAyniAd > 1 || (telN.Length > 0 && adayTel.Length > 0 && telN != adayTel)) return "belirsiz";
        eslesen = s.Aday[0];
        return "var";
    }
    /// <summary>
    /// Fills TC and birth date only when they are empty and never overwrites them. The name is
    /// replaced only when Medula adds a trailing word or differs only in spacing.
    /// </summary>
    public static void Isle(Customer c, Medula.Page pg)
    {
        if (string.IsNullOrEmpty(c.medulaTc)) c.medulaTc = pg.Tc;
        if (string.IsNullOrEmpty(c.birthDate) && pg.BirthDate.HasValue) c.birthDate = Dogum(pg);
        string cn = U.Norm(c.name), mn = U.Norm(pg.Name);
        if (mn.Length > cn.Length && mn.StartsWith(cn + " "))
            c.name = U.TitleName(pg.Name);   // Medula soyadını taşıyor, defterde soyad eksikti
        else if (mn.Length > 0 && mn != cn && mn.Replace(" ", "") == cn.Replace(" ", ""))
            c.name = U.TitleName(pg.Name);   // aynı kişi, Medula resmî adı doğrudan üstün tutuldu
    }
    /// <summary>
    /// Birth dates are compared as strings elsewhere, so stored values must use this same
    /// yyyy-MM-dd form.
    /// </summary>
    public static string Dogum(Medula.Page pg) { return pg.BirthDate.HasValue ? pg.BirthDate.Value.ToString("yyyy-MM-dd") : ""; }
    static string Yas(string dogum)
    {
        int? y = U.Age(dogum);
        return y != null ? y.Value + " yaş (" + U.FmtDate(dogum) + ")" : null;
    }
    public static string Bilgi(Medula.Page pg)
    {
        return (Yas(Dogum(pg)) ?? "yaşı görünmüyor") + " · "
            + (string.IsNullOrWhiteSpace(pg.Tc) ? "TC görünmüyor" : "TC " + pg.Tc.Trim());
    }
    /// <summary>
    /// Parts are joined by " · ", and IkiSatir splits on that same separator. A positive borc shows
    /// as debt, a negative one as credit, and zero is left out.
    /// </summary>
    public static string Etiket(Customer c, decimal borc)
    {
        List<string> p = new List<string> { c.name };
        p.Add(Yas(c.birthDate) ?? "yaşı kayıtlı değil");
        // Aynı adlı kişiler için ayırıcı bilgi yaş/TC; eksik saha bile insanın kim olduğunu belirginleştirir.
        p.Add(string.IsNullOrWhiteSpace(c.medulaTc) ? "TC kayıtlı değil" : "TC " + c.medulaTc.Trim());
        p.Add(string.IsNullOrWhiteSpace(c.phone) ? "telefon yok" : c.phone);
        if (borc != 0) p.Add((borc > 0 ? "borç " : "alacak ") + U.Money(Math.Abs(borc)));
        return string.Join(" · ", p.ToArray());
    }
}

/// <summary>Aday listeli çoktan seçmeli kart. Kapatınca Secim = aday indeksi, -1 = yeni hasta, -2 = sonra / zaman aşımı.</summary>
class KisiSorForm : Form
{
    /// <summary>
    /// Stays -2 unless a button is pressed, so a timeout or any other close reads as "later".
    /// </summary>
    public int Secim = -2;
    Timer life;
    protected override bool ShowWithoutActivation { get { return true; } }
    protected override CreateParams CreateParams
    {
        get { CreateParams cp = base.CreateParams; cp.ExStyle |= 0x08000000 | 0x00000080; return cp; }
    }
    public KisiSorForm(string ad, string bilgi, string[] adaylar)
    {
        Secim = -2;
        FormBorderStyle = FormBorderStyle.None; ShowInTaskbar = false; StartPosition = FormStartPosition.Manual;
        Font = new Font(U.FontName, 10f); BackColor = U.Dark; Padding = new Padding(1);
        int w = U.P(500);
        Label head = new Label { Dock = DockStyle.Top, Height = U.P(32), BackColor = U.Dark, ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Padding = new Padding(U.P(10), 0, 0, 0),
            Font = new Font(U.FontName, 10.5f, FontStyle.Bold), Text = "Hangi hasta?" };
        FlowLayoutPanel flow = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, BackColor = Color.White, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(U.P(12), U.P(8), U.P(12), U.P(8))
        };
        Func<string, Color, bool, Label> etiket = delegate(string s, Color col, bool kalin)
        {
            return new Label { Text = s, ForeColor = col, AutoSize = true, MaximumSize = new Size(w - U.P(28), 0),
                Margin = new Padding(0, 0, 0, U.P(6)), Font = kalin ? new Font(Font, FontStyle.Bold) : Font };
        };
        // bilgi must not be null.
        flow.Controls.Add(etiket("Medula'da: " + ad + (bilgi.Length > 0 ? "\n" + bilgi : ""), Color.Black, true));
        flow.Controls.Add(etiket("Aynı adda kayıtlı hasta var. İlaçları hangisine yazılsın? Bir kez sorulur.", Color.DimGray, false));
        Action<string, int, Color, Color> dugme = delegate(string s, int n, Color bg, Color fg)
        {
            // UseMnemonic = false shows '&' in names literally. Two-line labels get a taller
            // button.
            Button b = new Button
            {
                Text = s, UseMnemonic = false, Width = w - U.P(28), Height = s.Contains("\n") ? U.P(56) : U.P(36), FlatStyle = FlatStyle.Flat, BackColor = bg, ForeColor = fg,
                Cursor = Cursors.Hand, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(0, 0, 0, U.P(6))
            };
            b.FlatAppearance.BorderColor = U.Accent;
            b.Click += delegate { Secim = n; Close(); };
            flow.Controls.Add(b);
        };
        // The button value equals the index in adaylar, so the caller must pass the candidates in
        // the order it maps them back.
        for (int i = 0; i < adaylar.Length; i++) dugme("Aynı kişi: " + IkiSatir(adaylar[i]), i, U.Accent, Color.White);
        dugme("Başka kişi – yeni hasta olarak aç", -1, Color.White, Color.Black);
        dugme("Sonra", -2, Color.White, Color.DimGray);
        Controls.Add(flow); Controls.Add(head);
        Size = new Size(w, head.Height + flow.GetPreferredSize(new Size(w, 0)).Height + U.P(6));
        // After 120 s the card closes with Secim still -2.
        life = new Timer { Interval = 120000 };
        life.Tick += delegate { life.Stop(); Close(); };
        life.Start();
        FormClosed += delegate { life.Dispose(); };
        // Kartın kendi yazı tipleri (form, başlık, kalın ilk satır) pencereyle birlikte bırakılır.
        Font[] yazilar = { Font, head.Font, flow.Controls[0].Font };
        Disposed += delegate { foreach (Font y in yazilar) y.Dispose(); };
    }
    // Etiketi iki satıra böler: ad + yaş ilk satırda, TC ve gerisi ikincide.
    static string IkiSatir(string etiket)
    {
        string[] p = etiket.Split(new string[] { " · " }, StringSplitOptions.None);
        // Example: "Ad · 40 yaş (...) · TC ... · telefon yok" becomes "Ad · 40 yaş (...)" on the
        // first line and the TC and phone on the second.
        if (p.Length < 3) return etiket;
        return string.Join(" · ", p.Take(2).ToArray()) + "\n" + string.Join(" · ", p.Skip(2).ToArray());
    }
}
