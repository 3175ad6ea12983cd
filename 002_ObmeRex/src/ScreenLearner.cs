using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

class ScreenLearner
{
    public class Ctl { public string Text; public Rectangle Rect; }

    private class Auto
    {
        public int miss;
        public bool confirmed;
        public Dictionary<string, List<string>> votes = new Dictionary<string, List<string>>();
        public List<string> disabled = new List<string>();
    }

    public const int NeedPatients = 3;
    private Dictionary<string, Auto> autos = new Dictionary<string, Auto>();   // KENDİ denemesi
    private HashSet<string> remoteOff = new HashSet<string>();                 // uzak kapatma
    private bool remoteAll;
    private Dictionary<string, string> shared = new Dictionary<string, string>(); // __ortak (etiket|yön)

    /// <summary>
    /// All dictionary lookups go through this trimmed, lower-cased form, so a null name maps to the
    /// empty key.
    /// </summary>
    private static string K(string otomasyon) { return (otomasyon ?? "").Trim().ToLowerInvariant(); }

    private bool Off(string otomasyon)
    {
        string k = K(otomasyon);
        int i = k.IndexOf('#');
        // Stripping the '#' suffix means switching off "x" also switches off "x#tutar" and any
        // other "x#..." lookup.
        if (remoteAll) return true;                              // tüm arama uzaktan varsayılana alındı
        return remoteOff.Contains(i >= 0 ? k.Substring(0, i) : k);
    }

    private Auto Get(string otomasyon)
    {
        Auto p;
        if (!autos.TryGetValue(K(otomasyon), out p)) autos[K(otomasyon)] = p = new Auto();
        return p;
    }

    private static string Hash(string norm)
    {
        // Votes store a salted 12-hex-character SHA-256 prefix instead of the name, so the same
        // patient always hashes the same and counts once per key.
        using (var sha = SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("ezn-ogr|" + norm)))
                .Replace("-", "").Substring(0, 12).ToLowerInvariant();
    }

    private static string CleanLabel(string s) { return Regex.Replace((s ?? "").Trim(), @"[\s:.*]+$", "").Trim(); }

    private static bool GoodLabel(string s)
    {
        s = CleanLabel(s);
        // A label must be 2 to 40 characters long, contain at least two letters and no digits.
        if (s.Length < 2 || s.Length > 40) return false;
        if (Regex.Matches(s, @"\p{L}").Count < 2) return false;     // 'ad,' gibi çöpler ve rakam barkodları
        if (Regex.IsMatch(s, @"\d")) return false;
        if (TeslimAlan(s)) return false;                            // 'Teslim Alan:' vb. alanlar hiçbir zaman aday olamaz
        return true;
    }

    // Medula'nın "Teslim Alan:" alanının etiketi 'Tesal' diye de yazılır; hasta adını arayan aramalar
    // bunu ASLA kastetmiyordur. Karşılaştırmadan önce boşluk, nokta ve iki nokta atılır.
    private static bool TeslimAlan(string label)
    {
        // Turkish lower-casing maps "I" to "ı", so "ALICI" becomes "alıcı". The dotted and dotless
        // spellings are both checked.
        string x = Regex.Replace(CleanLabel(label).ToLower(new CultureInfo("tr-TR")), @"[\s.:]+", "");
        return x.StartsWith("tesal") || x.StartsWith("teslim") || x == "alıcı" || x == "alici";
    }

    private static bool TeslimAlanYer(string key)
    {
        return key != null && TeslimAlan(key.Split('|')[0]);
    }

    /// <summary>
    /// Integer vertical centre, used to compare the alignment of a label and its value.
    /// </summary>
    private static int CY(Rectangle r) { return r.Top + r.Height / 2; }

    // Bir denetimin değerinin etiketi: solundaki / üstündeki yakın hizalı Label
    private static string LabelFor(List<Ctl> ctls, Ctl val)
    {
        Rectangle v = val.Rect;
        // The nearest label to the left comes first. It must be vertically centred within max(8,
        // h/2+4) pixels (for h = 20 that is 14), may overlap the value by up to 6 px, and must be
        // no more than 300 px away.
        Ctl lab = ctls.Where(c => c != val && GoodLabel(c.Text)
            && Math.Abs(CY(c.Rect) - CY(v)) <= Math.Max(8, v.Height / 2 + 4)
            && c.Rect.Right <= v.Left + 6 && v.Left - c.Rect.Right <= 300)
            .OrderBy(c => v.Left - c.Rect.Right).FirstOrDefault();
        if (lab != null) return CleanLabel(lab.Text) + "|sağ";
        // The fallback is a label above, at most 40 px up and with a left edge within 40 px.
        Ctl abo = ctls.Where(c => c != val && GoodLabel(c.Text)
            && c.Rect.Bottom <= v.Top + 4 && v.Top - c.Rect.Bottom <= 40
            && Math.Abs(c.Rect.Left - v.Left) <= 40)
            .OrderBy(c => v.Top - c.Rect.Bottom).FirstOrDefault();
        if (abo != null) return CleanLabel(abo.Text) + "|alt";
        return null;
    }

    /// <summary>Otomatik eşleşen arama biter ve gerçek hasta okununca çağrılır: adayları sayar,
    /// NeedPatients farklı hastayı görünce 'hastanın ALIŞ adı burada' der.</summary>
    public string Observe(string otomasyon, List<Ctl> ctls, string patient)
    {
        if (Off(otomasyon) || ctls == null) return null;
        string n = U.Norm(patient);
        // After normalising, the name needs at least 5 characters and a space. Single or very
        // short names would match unrelated controls.
        if (n.Length < 5 || !n.Contains(" ")) return null;                 // tek/kısa ad tutmaz
        List<Ctl> hits = ctls.Where(c => U.Norm(c.Text) == n).ToList();
        // Exactly one control must equal the name, otherwise the label cannot be attributed to it.
        if (hits.Count != 1) return null;                                  // ekranda o hasta yoksa / birden çoksa
        string key = LabelFor(ctls, hits[0]);
        if (key == null) return null;
        Auto a = Get(otomasyon);
        if (a.disabled.Contains(key)) return null;
        List<string> vs;
        if (!a.votes.TryGetValue(key, out vs)) a.votes[key] = vs = new List<string>();
        string hash = Hash(n);
        if (!vs.Contains(hash)) vs.Add(hash);                              // aynı hasta tekrar sayılmaz
        return key;
    }

    /// <summary>Okumada kullanılacak yer: ÖNCE kendi keşfim, yoksa ortak öneri (kendi denemem
    /// kapattıysa ortağı da tek başına kullanmam). Biçim: 'etiket|sağ' ya da 'etiket|alt'.</summary>
    public string Active(string otomasyon)
    {
        if (Off(otomasyon)) return null;
        string own = Own(otomasyon);
        if (own != null) return own;
        Auto a;
        autos.TryGetValue(K(otomasyon), out a);
        string s;
        // A shared suggestion is skipped once this automation has disabled the same key. Plain
        // lookups also refuse a shared key whose label is a receiver field, while '#'-tagged
        // lookups may use it.
        if (shared.TryGetValue(K(otomasyon), out s) && (a == null || !a.disabled.Contains(s))
            // Açık AMAÇ arayan aramanın ortak öneriyi tek başına kullanmasını yasakla: 'Ad Soyad' diyen
            // çağıranın sonucu, ortakta 'Teslim Alan' olarak duran etiketten okunuyordu (devreden teslim
            // alanının adı alınıyordu). # ile etiketlenmiş özel aramalar (NN#ad) zaten haklı: onları
            // kendi geçmişi besliyor. Düz 'ad|tutar' ise her çağıranın ortak malı.
            && (K(otomasyon).IndexOf('#') >= 0 || !TeslimAlanYer(s)))
            return s;
        return null;
    }

    // Ortak öneriyi atlayıp YALNIZ kendi geçmişine bak.
    public string Own(string otomasyon)
    {
        if (Off(otomasyon)) return null;
        Auto a;
        if (!autos.TryGetValue(K(otomasyon), out a) || a.votes.Count == 0) return null;
        string best = a.votes.OrderByDescending(v => v.Value.Count).First().Key;
        int total = a.votes.Sum(v => v.Value.Count);
        // A receiver-style label is never returned from own history, even if it leads the vote.
        if (TeslimAlanYer(best)) return null;                            // nasıl elde edilmiş olursa olsun: hastanın alıcısı asla öğrenilmez
        // A spot is learnt only when it holds at least 3 distinct patients and at least 90% of all
        // votes. Example: 9 of 10 passes, while 3 of 4 fails because 3 is below 3.6.
        return (a.votes[best].Count >= NeedPatients && a.votes[best].Count >= total * 0.9) ? best : null;
    }

    public string LastDisabled { get; private set; }

    /// <summary>Öğrenilen yerde duran metni okur: etiketin sağındaki ya da altındaki en yakın denetim.</summary>
    public string Read(string otomasyon, List<Ctl> ctls)
    {
        string key = Active(otomasyon);
        if (key == null || ctls == null) return null;
        var p = key.Split('|');
        string label = p[0];
        string dir = p[1];
        // The label text must be unique on screen, otherwise the value control is ambiguous. The
        // search mirrors the geometry used in LabelFor.
        List<Ctl> labels = ctls.Where(c => CleanLabel(c.Text) == label).ToList();
        if (labels.Count != 1) return null;
        Rectangle L = labels[0].Rect;
        Ctl val = dir == "sağ"
            ? ctls.Where(c => c != labels[0]
                && Math.Abs(CY(c.Rect) - CY(L)) <= Math.Max(8, c.Rect.Height / 2 + 4)
                && c.Rect.Left >= L.Right - 6 && c.Rect.Left - L.Right <= 300)
                .OrderBy(c => c.Rect.Left - L.Right).FirstOrDefault()
            : ctls.Where(c => c != labels[0]
                && c.Rect.Top >= L.Bottom - 4 && c.Rect.Top - L.Bottom <= 40
                && Math.Abs(c.Rect.Left - L.Left) <= 40)
                .OrderBy(c => c.Rect.Top - L.Bottom).FirstOrDefault();
        if (val == null) return null;
        string s = (val.Text ?? "").Trim();
        return s.Length != 0 ? s : null;
    }

    /// <summary>Öğrenilen yerden okunan adı Medula'daki hastayla doğrular. İki kez üst üste
    /// tutmadıysa öğretilmiş yer kapatılır ve bir daha önerilmez.</summary>
    public string Verify(string otomasyon, List<Ctl> ctls, string medulaPatient)
    {
        string read = Read(otomasyon, ctls);
        if (read == null || string.IsNullOrWhiteSpace(medulaPatient)) return null;
        Auto a = Get(otomasyon);
        if (U.Norm(read) == U.Norm(medulaPatient)) { a.miss = 0; return null; }
        // A single mismatch is tolerated, a match resets the counter, and the second consecutive
        // mismatch disables the spot.
        if (++a.miss < 2) return null;
        string key = Active(otomasyon);
        a.miss = 0;
        if (key == null) return null;
        a.disabled.Add(key);
        // Votes are removed as well as the key being disabled, so Own cannot pick the key again
        // and Observe will not re-add it.
        a.votes.Remove(key);                                         // biriken oy da güvenilmez
        LastDisabled = key;
        var p = key.Split('|');
        return "Öğrenilen yer ('" + p[0] + "' etiketinin " + (p[1] == "sağ" ? "sağı" : "altı") + ") Medula'daki hastayla 2 kez tutmadı; kullanımdan kaldırıldı";
    }

    // --- TUTAR ÖĞRENME: Medula'nın etiketi sürüme göre değişebiliyor. Tutar her hastada okunan
    // bir değer: Medula'nın gerçek toplamıyla birebir uyan tek denetimin etiketi öğrenilir ve o
    // arayanın sonraki geçişlerinde aranır. Metnin KENDİSİ her seferinde yeniden okunur.

    private const string AmountKind = "#tutar";

    /// <summary>Sayıyı yalnız kesin biçimli tutarlarda kabul eder: '636,27', '1.180,00',
    /// '₺180.00'. Ondalıksız sayılar, barkod/protokol numaraları ve rakam içeren metinler reddedilir.</summary>
    public static bool TryMoney(string s, out decimal v)
    {
        v = 0;
        // A leading or trailing ₺/TL is stripped first. "1.180,00" becomes "1180.00" and "₺180.00"
        // is parsed directly, while "636" with no decimals is rejected.
        string x = Regex.Replace((s ?? "").Trim(), @"^(₺|TL)\s*|\s*(₺|TL)$", "", RegexOptions.IgnoreCase).Trim();
        if (Regex.IsMatch(x, @"^\d{1,3}(\.\d{3})*,\d{2}$") || Regex.IsMatch(x, @"^\d{1,7},\d{2}$"))
            x = x.Replace(".", "").Replace(",", ".");
        else if (!Regex.IsMatch(x, @"^\d{1,7}\.\d{2}$")) return false;   // Medula ondalığı ya virgül ya nokta+ikihane yazıyor
        // Zero and negative amounts are treated as not a money value.
        return decimal.TryParse(x, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out v) && v > 0;
    }

    /// <summary>Tutar bulununca çağrılır: değeri tutara tam eşit olan TEK denetimin etiketi tutar
    /// yeri için oy alır. Denetimin TAMAMININ tutara eşit olması şart: metnin içinden sayı kesmek
    /// tarih/barkod parçalarını yakalıyordu.</summary>
    public string ObserveAmount(string otomasyon, List<Ctl> ctls, decimal amount)
    {
        string key = otomasyon + AmountKind;
        if (Off(key) || ctls == null || amount <= 0) return null;
        // The whole control text must parse as exactly this amount. Extracting numbers from inside
        // text is not attempted.
        List<Ctl> hits = ctls.Where(c => { decimal d; return TryMoney(c.Text, out d) && d == amount; }).ToList();
        if (hits.Count != 1) return null;                 // bu ekranda görünmüyorsa / birden çoksa
        string lab = LabelFor(ctls, hits[0]);
        if (lab == null) return null;
        Auto a = Get(key);
        if (a.disabled.Contains(lab)) return null;
        List<string> vs;
        if (!a.votes.TryGetValue(lab, out vs)) a.votes[lab] = vs = new List<string>();
        // Invariant formatting makes the same amount hash identically under any culture. The
        // prefix keeps it apart from name hashes.
        string h = Hash("tutar|" + amount.ToString(CultureInfo.InvariantCulture));   // tutar başka kayda karışmasın
        if (!vs.Contains(h)) vs.Add(h);
        return lab;
    }

    /// <summary>Okumada kullanılacak tutar yeri: önce kendi geçmişi, yoksa ortak öneri.
    /// Biçim: 'etiket|sağ' / 'etiket|alt'.</summary>
    public string ActiveAmount(string otomasyon)
    {
        return Active(otomasyon + AmountKind);
    }

    /// <summary>Okunan tutar: öğrenilmiş yer varsa ve okunan metin GEÇERLİ bir tutarsa; aksi halde
    /// boş döner ve çağıran bir sonraki yöntemi denemeli.</summary>
    public decimal? ReadAmount(string otomasyon, List<Ctl> ctls)
    {
        string s = Read(otomasyon + AmountKind, ctls);
        decimal d;
        return (s != null && TryMoney(s, out d)) ? (decimal?)d : null;
    }

    // ---------- İLK OKUMA ONAYI ----------
    // Eczacı öğrenilen tutar yerini ilk kullanımda onaylar.
    public bool AmountConfirmed(string otomasyon)
    {
        Auto a; return autos.TryGetValue(K(otomasyon + AmountKind), out a) && a.confirmed;
    }

    /// <summary>Eczacı ilk okumayı doğruladı (right) ya da yanlış dedi.</summary>
    public string ConfirmAmount(string otomasyon, bool right)
    {
        Auto a = Get(otomasyon + AmountKind);
        // Confirmation also clears any pending mismatch count.
        if (right) { a.confirmed = true; a.miss = 0; return null; }
        // YANLIŞ dendi: öğrenilen yer kullanımdan kaldırılır
        return DisableAmount(a, otomasyon, "eczacı ilk kullanımda yanlış dedi");
    }

    /// <summary>Okunan tutar kaydedilen tutara eşit değilse bunu sayar; iki kez üst üste ise
    /// yeri kullanımdan kaldırır.</summary>
    public string VerifyAmount(string otomasyon, decimal read, decimal saved)
    {
        Auto a = Get(otomasyon + AmountKind);
        // This is exact decimal equality, and any difference counts as a miss.
        if (read == saved) { a.miss = 0; return null; }
        if (++a.miss < 2) return null;
        a.miss = 0;
        return DisableAmount(a, otomasyon, "okunan tutar eczacı tarafından 2 kez değiştirildi");
    }

    private string DisableAmount(Auto a, string otomasyon, string why)
    {
        string key = Active(otomasyon + AmountKind);
        if (key == null) return null;
        a.disabled.Add(key);
        a.votes.Remove(key);
        // Confirmation is cleared, so whatever spot is used next must be confirmed again.
        a.confirmed = false;
        LastDisabled = key;
        var p = key.Split('|');
        return "Öğrenilen tutar yeri ('" + p[0] + "' etiketinin " + (p[1] == "sağ" ? "sağı" : "altı") + ") kullanımdan kaldırıldı: " + why;
    }

    /// <summary>Uzak komut: ya tümü ya da yalnız belirtilen otomasyon adları kapatılır
    /// ('#' sonrası yok sayılır).</summary>
    public void SetRemoteOff(bool all, List<string> list)
    {
        remoteAll = all;
        // The list replaces the previous set instead of being added to it. Names are normalised
        // like every other lookup key.
        remoteOff = new HashSet<string>((list ?? new List<string>()).Select(K));
    }

    public string Save() { return new JavaScriptSerializer().Serialize(autos); }
    public void Load(string json)
    {
        // Invalid or empty JSON leaves the current state unchanged.
        try { var d = new JavaScriptSerializer().Deserialize<Dictionary<string, Auto>>(json ?? ""); if (d != null) autos = d; }
        catch { }
    }

    public string Summary(string otomasyon)
    {
        Auto a;
        if (!autos.TryGetValue(K(otomasyon), out a)) return "";
        return string.Join(", ", a.votes.Select(v => v.Key + " · " + v.Value.Count + " hasta"));
    }

    public void SetShared(List<string[]> list)
    {
        // KENDİ ÖNERİMİ olmayan otomasyonlar için ortaktan önerilen etiket (sunucu kendi içinde uzlaştırıyor)
        var d = new Dictionary<string, string>();
        // Each row is [automation, kind, key]. Kind must be "ad" or "tutar" and the key must
        // contain '|'. A later row for the same automation overwrites an earlier one.
        foreach (var r in (list ?? new List<string[]>()))
            if (r != null && r.Length >= 3 && r[2] != null && r[2].Contains("|") && (r[1] == "ad" || r[1] == "tutar"))
                d[K(r[0]) + (r[1] == "tutar" ? AmountKind : "")] = r[2];
        shared = d;
    }

    // ---------- Denetim: etiket/değer ilişkisi Windows'tan okunur ----------
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr p, EnumProc f, IntPtr l);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc f, IntPtr l);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern IntPtr SendMessageTimeout(IntPtr h, uint m, IntPtr w, StringBuilder l, uint f, uint t, out IntPtr r);
    private delegate bool EnumProc(IntPtr h, IntPtr l);
    private struct RECT { public int L, T, R, B; }

    public static List<Ctl> ControlsOfProcess(int pid)
    {
        var tops = new List<IntPtr>();
        EnumProc cb = (t, x) =>
        {
            int p; GetWindowThreadProcessId(t, out p);
            if (p == pid && IsWindowVisible(t)) tops.Add(t);
            return true;
        };
        EnumWindows(cb, IntPtr.Zero);
        // The native enumeration calls back through this delegate, so it must stay reachable until
        // EnumWindows returns.
        GC.KeepAlive(cb);
        var all = new List<Ctl>();
        foreach (var t in tops) all.AddRange(Controls(t));
        return all;
    }

    public static List<Ctl> Controls(IntPtr top)
    {
        var res = new List<Ctl>();
        EnumProc cb = (c, y) =>
        {
            if (!IsWindowVisible(c)) return true;
            // Yalnız görünür ve kısa metinli denetimler toplanır: tüm satırı birleştiren uzun metinli
            // kapsayıcılar atlanır.
            var sb = new StringBuilder(256);
            IntPtr r;
            // Message 0x000D is WM_GETTEXT. Abort-if-hung (flag 2) and a 200 ms timeout keep a
            // frozen window from blocking the scan. The buffer caps text at 256 characters, and
            // anything longer than 80 is dropped below.
            if (SendMessageTimeout(c, 0x000D, (IntPtr)256, sb, 2, 200, out r) == IntPtr.Zero) return true;
            string s = sb.ToString().Trim();
            if (s.Length == 0 || s.Length > 80) return true;
            RECT rc; GetWindowRect(c, out rc);
            res.Add(new Ctl { Text = s, Rect = Rectangle.FromLTRB(rc.L, rc.T, rc.R, rc.B) });
            return true;
        };
        EnumChildWindows(top, cb, IntPtr.Zero);
        // Keeps the callback delegate alive until the child enumeration has finished calling it.
        GC.KeepAlive(cb);
        return res;
    }
}
