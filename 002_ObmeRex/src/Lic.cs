/*
 * Decides whether the program runs licensed, in trial or expired, and caches the answer in
 * Current, which ReadOnly reads. Evaluate first tries the stored key. Parse strips whitespace and
 * the prefix, splits body and signature at the dot, decodes both from base64url, checks the
 * signature with VerifyAny and only then reads the '|' fields. CoversThisPc then matches the key's
 * codes against MachineCode. With no usable key, the trial start is the earliest of today, the
 * settings value and a masked registry copy, and Today() never moves behind the latest date
 * already recorded. Until Evaluate runs, Current stays at its default full trial.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using Microsoft.Win32;

/// <summary>
/// İmzalı lisans anahtarı.
///
/// ANAHTAR YAPISI (v1):
///   gövde = "1|<Eczane>|<ay|yil|omur>|<yyyyMMdd son kullanım>|<code1,code2,...|* >|<yyyyMMdd tarih>|<seri>"
///   imza  = ECDSA P‑256, .NET CngKey blob'u ile doğrulanır, gövdenin düz metin baytları üzerinde.
///   Kullanıcıya  "ECZA-" + gövde(base64url).imza(base64url)  olarak verilir.
///
/// Korsanlık caydırıcı bir seviyededir (MachineGuid ile bağlı); %100 DRM değildir.
/// </summary>
internal static class Lic
{
    public const int TrialDays = 30;
    public const string SellerMail = "destek@satici.example";

    /// <summary>Lisans imzalarını doğrulayan açık anahtarlar (CngKey EccPublicBlob, base64).</summary>
    static string[] ServerKeys = new[] {
        "RUNTMSAAAABYVU7p5y/Xs9eno+Io4BMavzQHFPniqueqLjPrAXUXwp+0tKnvKenYlk5MHuoDHzkFZGFdx9hcY97qMt4QUn12"
    };

    /// <summary>
    /// Tries each configured public key in turn and skips empty entries and ones starting with
    /// "__". A CryptographicException from a bad blob or signature moves on to the next key, and
    /// false means no key accepted the signature.
    /// </summary>
    static bool VerifyAny(byte[] payload, byte[] sig)
    {
        foreach (var spub in ServerKeys)
        {
            if (string.IsNullOrEmpty(spub) || spub.StartsWith("__")) continue;
            try
            {
                using (var key = CngKey.Import(Convert.FromBase64String(spub), CngKeyBlobFormat.EccPublicBlob))
                using (var ecdsa = new ECDsaCng(key))
                    if (ecdsa.VerifyData(payload, sig)) return true;
            }
            catch (CryptographicException) { }
        }
        return false;
    }

    /// <summary>Sunucu cevabının imzasını lisans anahtarlarıyla doğrular.</summary>
    public static bool VerifyServer(byte[] payload, byte[] sig) { return VerifyAny(payload, sig); }

    // ---------- makine kodu ----------
    static string code;
    /// <summary>
    /// The code is computed once and cached in code. It is read from MachineGuid in the 64-bit
    /// registry view, or from the machine name if that is missing or unreadable, then lowercased,
    /// prefixed, hashed with SHA-256, and the first ten Base32 characters are grouped as
    /// XXXXX-XXXXX.
    /// </summary>
    public static string MachineCode
    {
        get
        {
            if (code != null) return code;
            string raw = null;
            try
            {
                using (var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (var k = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                    if (k != null) raw = k.GetValue("MachineGuid") as string;
            }
            catch { }
            if (string.IsNullOrEmpty(raw)) raw = Environment.MachineName;
            byte[] h;
            using (var sha = SHA256.Create())
                h = sha.ComputeHash(Encoding.UTF8.GetBytes("ObmeRex|" + raw.ToLowerInvariant()));
            string s = Base32(h).Substring(0, 10);
            code = s.Substring(0, 5) + "-" + s.Substring(5, 5);
            return code;
        }
    }
    /// <summary>
    /// Emits five bits at a time, most significant first, from a 32-symbol alphabet that leaves out
    /// I, O, 0 and 1. Fewer than five leftover bits at the end are dropped without padding, so 32
    /// hash bytes (256 bits) give 51 characters. bits never exceeds 12 here, so the &amp;31 mask
    /// still reads valid bits after older ones shift out of the int.
    /// </summary>
    static string Base32(byte[] data)
    {
        const string al = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b; bits += 8;
            while (bits >= 5) { sb.Append(al[(buffer >> (bits - 5)) & 31]); bits -= 5; }
        }
        return sb.ToString();
    }
    public static string NormCode(string c)
    {
        // Null gives "". Only letters, digits and '*' survive uppercasing, so "abcde-fghjk"
        // becomes "ABCDEFGHJK"; this lets codes with or without the hyphen match.
        return new string((c ?? "").ToUpperInvariant().Where(ch => char.IsLetterOrDigit(ch) || ch == '*').ToArray());
    }

    /// <summary>
    /// Produces base64url without padding; UnB64u reverses the character swap and re-pads to a
    /// multiple of 4 before decoding.
    /// </summary>
    public static string B64u(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    public static byte[] UnB64u(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        while (s.Length % 4 != 0) s += "=";
        return Convert.FromBase64String(s);
    }

    /// <summary>Gövdeyi çözer ve imzayı doğrular. Anahtar boş veya hatalıysa null döner.</summary>
    public static Info Parse(string key, out string error)
    {
        error = null;
        try
        {
            // Whitespace is removed so a key wrapped across lines still parses, and the "ECZA-"
            // prefix is optional in any case. i <= 0 rejects a key with no dot or with an empty
            // body.
            key = new string((key ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray());
            if (key.StartsWith("ECZA-", StringComparison.OrdinalIgnoreCase)) key = key.Substring(5);
            int i = key.IndexOf('.');
            if (i <= 0) { error = "Anahtar eksik ya da hatalı kopyalanmış."; return null; }
            byte[] payload = UnB64u(key.Substring(0, i));
            byte[] sig     = UnB64u(key.Substring(i + 1));
            // The signature is checked on the raw body bytes before any field is trusted.
            if (!VerifyAny(payload, sig)) { error = "Anahtar geçersiz (imza tutmuyor)."; return null; }

            var p = Encoding.UTF8.GetString(payload).Split('|');
            // Fewer than seven fields or a version other than "1" is rejected, and fields past the
            // seventh are ignored. A bad date in ParseExact or bad base64 throws and ends in the
            // catch below.
            if (p.Length < 7 || p[0] != "1") { error = "Anahtar biçimi tanınmadı."; return null; }
            var inf = new Info { Pharmacy = p[1], Plan = p[2], Serial = p[6] };
            inf.Exp    = DateTime.ParseExact(p[3], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            inf.Issued = DateTime.ParseExact(p[5], "yyyyMMdd", System.Globalization.CultureInfo.InvariantCulture);
            // NormCode keeps "*", so a wildcard entry survives, and empty entries are dropped.
            inf.Codes  = p[4].Split(',').Select(NormCode).Where(x => x.Length > 0).ToList();
            return inf;
        }
        catch (Exception ex) { Log.Info("Lisans anahtarı okunamadı: " + ex.Message); error = "Anahtar okunamadı – eksik ya da hatalı kopyalanmış olabilir. Size gönderilen anahtarın tamamını kopyalayın."; return null; }
    }
    public class Info
    {
        public string Pharmacy; public string Plan; public string Serial;
        public DateTime Exp, Issued;
        public List<string> Codes = new List<string>();
        /// <summary>
        /// Unknown plan values are shown as they stand.
        /// </summary>
        public string PlanText => Plan == "ay" ? "Aylık" : Plan == "yil" ? "Yıllık" : Plan == "omur" ? "Süresiz" : Plan;
    }
    /// <summary>
    /// A "*" code covers every machine; otherwise this machine's normalized code must be listed.
    /// </summary>
    public static bool CoversThisPc(Info i) { return i.Codes.Contains("*") || i.Codes.Contains(Lic.NormCode(MachineCode)); }

    // ---------- deneme + saat tutarlılığı ----------
    const string RegPath = @"Software\ObmeRex";
    /// <summary>
    /// Returns null when the key, the value or a valid unmasked "yyyyMMdd" date is missing, or when
    /// the registry read fails.
    /// </summary>
    static DateTime? RegDate(string name)
    {
        try
        {
            using (var k = Registry.CurrentUser.OpenSubKey(RegPath))
            {
                var s = k == null ? null : k.GetValue(name) as string;
                // deger maskelenmis sekilde yaziliyor
                DateTime d2;
                if (s != null && DateTime.TryParseExact(Unmask(s), "yyyyMMdd", null, System.Globalization.DateTimeStyles.None, out d2)) return d2;
            }
        }
        catch { }
        return null;
    }
    static void SetRegDate(string name, DateTime d)
    {
        // HKCU'da DUZ "yyyyMMdd" yazmak bedava saat geri alma anahtari idi
        try { using (var k = Registry.CurrentUser.CreateSubKey(RegPath)) k.SetValue(name, Mask(d.ToString("yyyyMMdd"))); } catch { }
    }
    // Ters cevirme degil cunku o cok kolay geri cevrilir; sabit bir anahtarla XOR + base64
    static string Mask(string s)
    {
        var b = System.Text.Encoding.ASCII.GetBytes(s);
        // Each byte is XORed with 0x5A + 7·j, truncated to a byte. XOR undoes itself, so Unmask
        // runs the same loop after base64 decoding.
        for (int j = 0; j < b.Length; j++) b[j] = (byte)(b[j] ^ (byte)(0x5A + j * 7));
        return Convert.ToBase64String(b);
    }
    static string Unmask(string s)
    {
        // Invalid base64 yields "", which then fails date parsing in RegDate.
        try { var b = Convert.FromBase64String(s); for (int j = 0; j < b.Length; j++) b[j] = (byte)(b[j] ^ (byte)(0x5A + j * 7)); return Encoding.ASCII.GetString(b); }
        catch { return ""; }
    }

    public enum Mode { Licensed, Trial, Expired }
    public class Status { public Mode Mode; public int DaysLeft; public Info Key; public string Note; public DateTime End; }

    /// <summary>Bugünün tarihi; saat geri alınmışsa kayıtlı en geç tarih kullanılır, değilse bugün kaydedilir.</summary>
    static DateTime Today()
    {
        // Registry value "g" holds the latest date seen. If the clock is now earlier, that stored
        // date is used, so setting the clock back does not add days. It is only rewritten when
        // today is not earlier than it.
        DateTime now = DateTime.Today;
        var r = RegDate("g");
        if (r != null && r.Value > now) now = r.Value; else SetRegDate("g", now);
        return now;
    }

    /// <summary>
    /// Only an expired status outside demo mode makes the program read-only.
    /// </summary>
    public static bool ReadOnly { get { return !AppInfo.Demo && Current.Mode == Mode.Expired; } }

    /// <summary>Lisans durumu + deneme süresi. Başlangıç tarihi Settings'e yazılır.</summary>
    public static Status Current = new Status { Mode = Mode.Trial, DaysLeft = TrialDays };

    /// <summary>
    /// An unreadable key, or one that does not cover this PC, only sets Note and falls through to
    /// the trial. A covering key returns at once, even when expired. DaysLeft is truncated, so a
    /// key expiring today gives 0 days and still counts as Licensed.
    /// </summary>
    public static Status Evaluate(Settings s, out bool settingsChanged)
    {
        settingsChanged = false;
        DateTime today = Today();
        var st = new Status();

        // önce kayıtlı anahtarı dene (deneme süresi geçmiş olsa bile)
        if (!string.IsNullOrEmpty(s.license))
        {
            string err;
            Info i = Parse(s.license, out err);
            if (i == null) { st.Note = "Kayıtlı lisans anahtarı geçersiz: " + err; }
            else if (!CoversThisPc(i)) { st.Note = "Lisans (" + i.Pharmacy + ") bu bilgisayarı kapsamıyor. Bu bilgisayarın kodunu gönderin: " + MachineCode; st.Key = i; }
            else
            {
                st.Key = i; st.End = i.Exp; st.DaysLeft = (int)(i.Exp - today).TotalDays;
                st.Mode = i.Exp >= today ? Mode.Licensed : Mode.Expired;
                Current = st; return st;
            }
        }

        // deneme
        DateTime start = today;
        DateTime sd;
        // The start only ever moves earlier. If either the settings value or the registry copy is
        // removed, the other restores the old start, and both are rewritten when they differ.
        if (!string.IsNullOrEmpty(s.trialStart) && DateTime.TryParseExact(s.trialStart, "yyyy-MM-dd", null, System.Globalization.DateTimeStyles.None, out sd) && sd < start) start = sd;
        var regStart = RegDate("t");
        if (regStart != null && regStart.Value < start) start = regStart.Value;
        string sstart = start.ToString("yyyy-MM-dd");
        if (s.trialStart != sstart) { s.trialStart = sstart; settingsChanged = true; }
        if (regStart == null || regStart.Value != start) SetRegDate("t", start);

        // With TrialDays = 30, the day start+30 gives DaysLeft 0 and is still Trial, while
        // start+31 gives -1 and Expired.
        st.End = start.AddDays(TrialDays);
        st.DaysLeft = (int)(st.End - today).TotalDays;
        st.Mode = st.DaysLeft >= 0 ? Mode.Trial : Mode.Expired;
        // Current is replaced for ReadOnly, and settingsChanged tells the caller that trialStart
        // must be saved.
        Current = st; return st;
    }
}
