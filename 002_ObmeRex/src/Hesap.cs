/*
 * Keeps the pharmacy account session for the current Windows user and exchanges JSON POST requests
 * with the account server. Load decrypts the saved session file into the static Session, Login and
 * Check rebuild or refresh it from server replies, and SaveSession writes it back after each
 * change, while SignOut clears both. When the server is unreachable, Login and Check fall back on
 * the time of the last online confirmation and a PBKDF2 verifier of the password, allowing work
 * for OfflineDays. Feedback, messaging, feature and learning calls all go through Post with the
 * session's user, machine code and token, and read replies through the S, B and N helpers. When
 * TestPost is set, every request goes to it instead of the network.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>Hesaba bağlı giriş ve abonelik.</summary>
static class Hesap
{
    /// <summary>
    /// Base address of the server, taken from the OBMEREX_SUNUCU environment variable when it is
    /// set and otherwise the built-in default; Post appends each API path to it.
    /// </summary>
    public static string Server = Environment.GetEnvironmentVariable("OBMEREX_SUNUCU") ?? "https://obmerex.example";
    /// <summary>
    /// Number of days after the last successful online confirmation during which offline login and
    /// Check still succeed.
    /// </summary>
    public const int OfflineDays = 3;
    /// <summary>
    /// Sent as "s" with every Check request; a null value is sent as empty text.
    /// </summary>
    public static string HealthText = "";

    /// <summary>Testler için: reply = Post(yol, gövde). Dolu ise sunucuya bağlanmaz.</summary>
    public static Func<string, Dictionary<string, object>, Dictionary<string, object>> TestPost;

    /// <summary>
    /// The current session, or null when nobody is signed in on this PC. Every member shares it,
    /// and Login, Load and SignOut replace it as a whole.
    /// </summary>
    public static Saved Session;

    /// <summary>
    /// JavaScriptSerializer stores this as JSON, so the property names are the keys in the saved
    /// file; renaming one makes existing files lose that value.
    /// </summary>
    public class Saved
    {
        public string user { get; set; }
        public string eczane { get; set; }
        /// <summary>
        /// Server-issued jeton; Check, messaging and authenticated feedback need it to be
        /// non-empty.
        /// </summary>
        public string token { get; set; }
        /// <summary>
        /// UTC time of the last online confirmation in round-trip "o" format; LastOk parses it
        /// back.
        /// </summary>
        public string lastOk { get; set; }
        /// <summary>
        /// The random 16-byte salt (base64) and the PBKDF2 verifier of the password, which Login
        /// compares against when the server is unreachable.
        /// </summary>
        public string vSalt { get; set; }
        public string vHash { get; set; }
        public string license { get; set; }
        /// <summary>Bu eczanenin davet (tavsiye) kodu — sunucudan gelir.</summary>
        public string invite { get; set; }
        /// <summary>
        /// Set by TakeInvite from davetSayisi; a missing or non-numeric value becomes 0.
        /// </summary>
        public int inviteCount { get; set; }
        public bool trial { get; set; }
        /// <summary>Sunucunun bildirdiği yeni bağlantı bayrağı.</summary>
        public bool yeniBag { get; set; }
        /// <summary>Dükkân şifresinin Windows'un veri koruması (DPAPI) ile şifreli hali — yalnız bu Windows kullanıcısı geri alabilir.</summary>
        public string pwSaved { get; set; }
    }

    /// <summary>Şifre hatırlama gizlemesi — yazılıma gömülü, değiştirilirse eski hatırlanan şifre açılamaz.</summary>
    private static readonly byte[] PwEntropy = Encoding.UTF8.GetBytes("ObmeRex-sifre");

    /// <summary>
    /// Encrypts the text with DPAPI for the current Windows user plus PwEntropy and returns it as
    /// base64, the form kept in pwSaved. It throws if DPAPI fails, and its callers catch that.
    /// </summary>
    private static string ProtectPw(string pw)
    {
        return Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(pw), PwEntropy, DataProtectionScope.CurrentUser));
    }

    /// <summary>Hatırlanan şifre — yoksa/okunamazsa null.</summary>
    public static string RememberedPassword
    {
        get
        {
            if (Session == null || String.IsNullOrEmpty(Session.pwSaved)) return null;
            try
            {
                // Bad base64, data from another Windows user or a changed entropy all end in the
                // catch and yield null.
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(Session.pwSaved), PwEntropy, DataProtectionScope.CurrentUser));
            }
            catch { return null; }
        }
    }

    /// <summary>Şifreyi bu PC'de hatırla — başarılı giriş sonrası, "Beni hatırla" işaretliyse çağrılır.</summary>
    public static void RememberPassword(string pw)
    {
        // Nothing is stored for an empty password or when no one is signed in; a DPAPI failure is
        // logged and the file is left unchanged.
        if (Session == null || String.IsNullOrEmpty(pw)) return;
        try { Session.pwSaved = ProtectPw(pw); } catch (Exception ex) { Log.Error("Şifre hatırlanamadı", ex); return; }
        SaveSession();
    }

    /// <summary>Hatırlanan şifreyi sil — "Şifreyi hatırla" kutucuğu işaretsiz kayıt yapıldığında.</summary>
    public static void ForgetPassword()
    {
        // Skips the disk write when no password is remembered.
        if (Session == null || Session.pwSaved == null) return;
        Session.pwSaved = null;
        SaveSession();
    }
    /// <summary>Demo sürümde hesap gerekmez.</summary>
    public static bool Required { get { return !AppInfo.Demo; } }

    /// <summary>Bu ilk giriş miydi — Login/Check'in döndüğü YENİ bağlantı bayrağından okur.</summary>
    public static bool YeniBaglanti { get { return Session != null && Session.yeniBag; } }

    /// <summary>Davet mesajı düz metin olarak.</summary>
    public static string InviteMessage(string code)
    {
        // The code is inserted as is; ShareInvite escapes the whole message afterwards.
        return "Eczanemde ObmeRex kullanıyorum: veresiye, ilaç hatırlatma ve WhatsApp bilgilendirme tek yerde. 30 gün ücretsiz deneyin: obmerex.example/kayit?davet=" + code + "  (tavsiye kodu: " + code + ")";
    }

    /// <summary>Davet mesajını WhatsApp paylaşım bağlantısıyla açar.</summary>
    public static void ShareInvite(string code)
    {
        // Opens the share URL with the system's default handler; a failure is only logged.
        try { System.Diagnostics.Process.Start("https://wa.me/?text=" + Uri.EscapeDataString(InviteMessage(code))); }
        catch (Exception ex) { Log.Error("Davet paylaşımı", ex); }
    }

    public static string InviteCode
    {
        // An empty invite code is reported as null, the same as having no session.
        get { return Session != null && !string.IsNullOrEmpty(Session.invite) ? Session.invite : null; }
    }
    private static string AppDir
    {
        get { return AppDomain.CurrentDomain.BaseDirectory; }
    }

    private static string FilePath
    {
        // Location of the session file, resolved by AppFiles.
        get { return AppFiles.Get("hesap.dat"); }
    }

    /// <summary>
    /// Session is cleared first, so a missing, unreadable or corrupt file leaves nobody signed in.
    /// The entropy used here differs from PwEntropy and must match the one in SaveSession.
    /// </summary>
    public static void Load()
    {
        Session = null;
        try
        {
            if (!File.Exists(FilePath)) return;
            byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Encoding.UTF8.GetBytes("ObmeRex-hesap"), DataProtectionScope.CurrentUser);
            JavaScriptSerializer json = new JavaScriptSerializer();
            Session = json.Deserialize<Saved>(Encoding.UTF8.GetString(plain));
        }
        catch (Exception ex) { Log.Error("Hesap bilgisi okunamadı", ex); Session = null; }
    }

    private static void SaveSession()
    {
        try
        {
            // A null session deletes the file instead of writing one; this is how SignOut makes
            // the sign-out persistent.
            if (Session == null) { if (File.Exists(FilePath)) File.Delete(FilePath); return; }
            JavaScriptSerializer json = new JavaScriptSerializer();
            byte[] plain = Encoding.UTF8.GetBytes(json.Serialize(Session));
            // The whole file is rewritten each time. Errors are only logged, so the in-memory
            // session and the file can differ after a failure.
            File.WriteAllBytes(FilePath, ProtectedData.Protect(plain, Encoding.UTF8.GetBytes("ObmeRex-hesap"), DataProtectionScope.CurrentUser));
        }
        catch (Exception ex) { Log.Error("Hesap bilgisi kaydedilemedi", ex); }
    }

    public static void SignOut()
    {
        Session = null;
        SaveSession();
    }

    /// <summary>
    /// Returns null when there is no session or lastOk does not parse. RoundtripKind keeps the UTC
    /// marker from the "o" format, so ToUniversalTime leaves the value unchanged.
    /// </summary>
    public static DateTime? LastOk
    {
        get
        {
            DateTime parsed;
            return (Session == null || !DateTime.TryParse(Session.lastOk, null,
                System.Globalization.DateTimeStyles.RoundtripKind, out parsed)) ? (DateTime?)null : parsed.ToUniversalTime();
        }
    }

    /// <summary>Son çevrimiçi onaydan sonra 3 gün içindemiyiz.</summary>
    public static bool WithinGrace
    {
        get
        {
            // Example: a confirmation 2.9 days ago gives true and one 3.1 days ago gives false. A
            // value more than 10 minutes in the future also gives false.
            DateTime? last = LastOk;
            // Son onay 10 dakikadan fazla ilerideyse saat geri alınmıştır — süre geçmiş sayılır.
            return last != null && (DateTime.UtcNow - last.Value).TotalDays <= OfflineDays
                && last.Value <= DateTime.UtcNow.AddMinutes(10);
        }
    }

    public static int GraceHoursLeft
    {
        get
        {
            DateTime? last = LastOk;
            if (last == null) return 0;
            // The cast truncates, so 30.7 hours left reports 30, and Math.Max turns an expired
            // window into 0.
            return Math.Max(0, (int)(last.Value.AddDays(OfflineDays) - DateTime.UtcNow).TotalHours);
        }
    }

    // ---------------- sunucu ----------------

    public class Result
    {
        /// <summary>
        /// When Ok and Offline are both set, the session was accepted from cached data (the
        /// verifier or the grace window) rather than by the server.
        /// </summary>
        public bool Ok;
        public bool Offline;
        public bool NetError;      // sunucuya hiç bağlanılamadı
        public bool MustChange;    // şifre değiştirilmeli
        /// <summary>
        /// The server's kod value; Login and Check sign out on some values, such as pasif, cihaz or
        /// oturum.
        /// </summary>
        public string Code;
        public string Error;
        public string Eczane;
        public string License;     // sunucudan gelen lisans türü
        public string Invite;      // eczanenin kendi davet (tavsiye) kodu
        public int InviteCount;    // tavsiyeyle gelenlerin sayısı
        public bool Trial;         // deneme dönemi açılmış mı

    }

    /// <summary>Çevrimdışı giriş için şifre doğrulayıcı (PBKDF2).</summary>
    private static string Verifier(string pw, string salt)
    {
        // 100000 iterations with this constructor's default HMAC-SHA1, producing 32 bytes as
        // base64. A null password is hashed as empty text, and the salt must be valid base64.
        using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(pw ?? "", Convert.FromBase64String(salt), 100000))
            return Convert.ToBase64String(pbkdf2.GetBytes(32));
    }

    // ---------- Mesajlaşma (eczacı ↔ yönetici, hesap üzerinden) ----------

    public class Yazisma
    {
        /// <summary>Her mesaj: kim · metin · t · gorsel (görsel kimliği, yoksa boş).</summary>
        public List<string[]> mesajlar = new List<string[]>();
        /// <summary>
        /// FetchConversations drops conversations that have no id.
        /// </summary>
        public string id;
        public string t;
        public string tur;
        public string durum;
        public string metin;
        public bool okunmamis;
    }

    /// <summary>
    /// Login normalizes the user before storing it, so later comparisons with Session.user match
    /// across different spellings of the same phone number.
    /// </summary>
    public static string NormUser(string u)
    {
        string t = (u ?? "").Trim();
        // Telefon numarasıysa her yazımda AYNI sonuca düşsün: 05321234567 · 5321234567 · 905321234567 · 0532 123 45 67.
        if (t.Length > 0 && Regex.IsMatch(t, @"^[\d\s+()\-]+$"))
        {
            string rakam = Regex.Replace(t, @"\D", "");
            // Example: "+90 532 123 45 67" gives the digits 905321234567, which are 12 long and
            // start with 90, so the result is 05321234567. "5321234567" gets a leading 0.
            if (rakam.StartsWith("90") && rakam.Length == 12) rakam = "0" + rakam.Substring(2);
            else if (rakam.Length == 10 && rakam.StartsWith("5")) rakam = "0" + rakam;
            // Digit strings that do not end up as 05 followed by nine digits fall through and
            // return the trimmed, lowercased original rather than the digits.
            if (Regex.IsMatch(rakam, @"^05\d{9}$")) return rakam;
        }
        return t.ToLowerInvariant();
    }

    /// <summary>
    /// Returns the reply parsed into a dictionary, or null. netError is set for a failed
    /// connection, a timeout or a body that is not JSON.
    /// </summary>
    private static Dictionary<string, object> Post(string path, Dictionary<string, object> body, out bool netError)
    {
        netError = false;
        // With TestPost set, a null reply counts as a network error, just like a real connection
        // failure.
        if (TestPost != null) { Dictionary<string, object> r = TestPost(path, body); netError = (r == null); return r; }
        try
        {
            // The OR adds TLS 1.2 without disabling any protocols that are already enabled.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server + path);
            req.Method = "POST";
            req.ContentType = "application/json; charset=utf-8";
            req.Timeout = 12000;
            req.ReadWriteTimeout = 12000;
            req.UserAgent = "ObmeRex/9.46";
            byte[] data = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(body));
            using (Stream rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
            HttpWebResponse resp;
            try { resp = (HttpWebResponse)req.GetResponse(); }
            catch (WebException wex) { resp = wex.Response as HttpWebResponse; if (resp == null) throw; }
            using (resp)
            using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
            {
                string text = sr.ReadToEnd();
                try { return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(text); }
                catch { netError = true; return null; }
            }
        }
        catch (Exception ex) { Log.Info("Hesap sunucusuna ulaşılamadı: " + ex.Message); netError = true; return null; }
    }

    /// <summary>
    /// On success, returns the server's "no" value, or empty text if it is absent; otherwise
    /// returns null and sets error.
    /// </summary>
    public static string SendFeedback(string tur, string metin, string iletisim, out string error)
    {
        error = null;
        Saved s = Session;
        var body = new Dictionary<string, object>
        {
            { "tur", tur },
            { "metin", metin ?? "" },
            { "iletisim", iletisim ?? "" },
            { "kullanici", s != null ? (s.user ?? "") : "" },
            { "eczane", s != null ? (s.eczane ?? "") : "" },
            { "surum", AppInfo.Version }
        };
        // Giriş yapılmamışsa bile geri bildirim gönderilir.
        if (s != null && !string.IsNullOrEmpty(s.token)) { body["u"] = s.user ?? ""; body["m"] = Lic.MachineCode; body["t"] = s.token; }
        bool net;
        Dictionary<string, object> d = Post("/api/geribildirim", body, out net);
        if (net || d == null) { error = "İnternete bağlanılamadı. Bağlantı gelince tekrar deneyin ya da destek@obmerex.example adresine yazın."; return null; }
        if (B(d, "ok")) return S(d, "no") ?? "";
        error = S(d, "hata") ?? "Sunucu geri bildirimi kabul etmedi."; return null;
    }
    // ---------- Mesajlaşma ----------

    /// <summary>Giriş yapılmış mı — jetonsuz mesaj veri çekilmez.</summary>
    private static bool CanMsg { get { return (Session != null && !string.IsNullOrEmpty(Session.token)) || TestPost != null; } }

    /// <summary>
    /// Builds the common body with user, machine code, token and version; keys in extra overwrite
    /// base keys that have the same name.
    /// </summary>
    private static Dictionary<string, object> Msg(string op, Dictionary<string, object> extra, out bool net)
    {
        Saved s = Session;
        var body = new Dictionary<string, object> { { "op", op }, { "u", s != null ? (s.user ?? "") : "" },
            { "m", s != null ? Lic.MachineCode : "" }, { "t", s != null ? (s.token ?? "") : "" }, { "v", AppInfo.Version } };
        if (extra != null) foreach (KeyValuePair<string, object> kv in extra) body[kv.Key] = kv.Value;
        return Post("/api/mesajlar", body, out net);
    }

    /// <summary>
    /// Yields only the dictionary elements of an array value. Strings are excluded because they are
    /// enumerable too, and a missing key yields nothing.
    /// </summary>
    private static IEnumerable<Dictionary<string, object>> Items(Dictionary<string, object> d, string k)
    {
        if (d != null && d.TryGetValue(k, out object v) && v is System.Collections.IEnumerable && !(v is string))
            foreach (object o in (System.Collections.IEnumerable)v) if (o is Dictionary<string, object> x) yield return x;
    }

    /// <summary>Okunmamış ve toplam mesaj sayısı, güncelleme bayrağı.</summary>
    public static bool PollMessages(out int unread, out int total, out bool update)
    {
        // The out values are reset first, so every false return leaves them at 0 and false.
        unread = total = 0; update = false;
        if (!CanMsg) return false;
        bool net; Dictionary<string, object> d = Msg("durum", null, out net);
        if (net || !B(d, "ok")) return false;
        // N turns missing or non-numeric counts into 0.
        unread = N(d, "okunmamis"); total = N(d, "toplam"); update = B(d, "guncelle");
        return true;
    }

    public static List<Yazisma> FetchConversations(out string error)
    {
        error = null;
        if (!CanMsg) { error = "Bu bilgisayarda eczane hesabıyla giriş yapılmamış."; return null; }
        bool net; Dictionary<string, object> d = Msg("liste", null, out net);
        if (net || d == null) { error = "İnternete bağlanılamadı. Bağlantı gelince tekrar deneyin."; return null; }
        if (!B(d, "ok")) { error = S(d, "hata") ?? "Yazışmalar alınamadı."; return null; }
        List<Yazisma> kl = new List<Yazisma>();
        foreach (Dictionary<string, object> x in Items(d, "liste"))
        {
            Yazisma y = new Yazisma { id = S(x, "id"), t = S(x, "t"), tur = S(x, "tur"), durum = S(x, "durum"), metin = S(x, "metin") ?? "", okunmamis = B(x, "okunmamis") };
            // Each message becomes a four-item array in the order kim, metin, t, gorsel, with
            // missing values as empty text.
            foreach (Dictionary<string, object> m in Items(x, "mesajlar")) y.mesajlar.Add(new[] { S(m, "kim") ?? "", S(m, "metin") ?? "", S(m, "t") ?? "", S(m, "gorsel") ?? "" });
            if (!String.IsNullOrEmpty(y.id)) kl.Add(y);
        }
        return kl;
    }

    public static bool MarkMessagesRead()
    {
        if (!CanMsg) return false;
        bool net; Dictionary<string, object> d = Msg("okundu", null, out net);
        return !net && B(d, "ok");
    }

    public static bool ReplyMessage(string id, string metin, out string error) { return ReplyMessage(id, metin, null, out error); }

    /// <summary>Cevap yaz — görsel isteğe bağlı, base64 olarak gönderilir.</summary>
    public static bool ReplyMessage(string id, string metin, byte[] image, out string error)
    {
        error = null;
        if (!CanMsg) { error = "Bu bilgisayarda eczane hesabıyla giriş yapılmamış."; return false; }
        var ek = new Dictionary<string, object> { { "id", id ?? "" }, { "metin", metin ?? "" } };
        // The image key is sent only when an image is given.
        if (image != null) { ek["gorsel"] = Convert.ToBase64String(image); }
        bool net; Dictionary<string, object> d = Msg("yaz", ek, out net);
        if (net || d == null) { error = "İnternete bağlanılamadı. Bağlantı gelince tekrar deneyin."; return false; }
        if (!B(d, "ok")) { error = S(d, "hata") ?? "Cevap gönderilemedi."; return false; }
        return true;
    }

    /// <summary>Mesajdaki görseli indirir — alınamazsa/bozuksa null.</summary>
    public static byte[] FetchImage(string gorselId, out string error)
    {
        error = null;
        if (!CanMsg) { error = "Bu bilgisayarda eczane hesabıyla giriş yapılmamış."; return null; }
        bool net; Dictionary<string, object> d = Msg("gorsel", new Dictionary<string, object> { { "id", gorselId ?? "" } }, out net);
        if (net || d == null) { error = "İnternete bağlanılamadı."; return null; }
        if (!B(d, "ok")) { error = S(d, "hata") ?? "Görsel alınamadı."; return null; }
        // A missing veri decodes from empty text to an empty array rather than null; invalid
        // base64 sets error instead.
        try { return Convert.FromBase64String(S(d, "veri") ?? ""); } catch { error = "Görsel bozuk."; return null; }
    }

    /// <summary>Öğrenme ayarları (tek istek) → { ogrenmeKapali, kapalı otomasyonlar, öğrenilenler [otomasyon,tur,yer] }. Alınamazsa null.</summary>
    public static object[] FetchFeatures()
    {
        // No credentials are sent, so this call also works when nobody is signed in.
        bool net; var d = Post("/api/ozellikler", new Dictionary<string, object>(), out net);
        if (net || d == null || !B(d, "ok")) return null;
        var kapali = new List<string>();
        object o;
        if (d.TryGetValue("ogrenmeKapaliOtomasyon", out o) && o is System.Collections.IEnumerable && !(o is string))
            foreach (object x in (System.Collections.IEnumerable)o) if (x != null) kapali.Add(x.ToString());
        // Yalnız tam üçlüler (otomasyon·tur·yer) alınır
        var ogren = new List<string[]>();
        if (d.TryGetValue("ogrenilenler", out o) && o is System.Collections.IEnumerable && !(o is string))
            foreach (object x in (System.Collections.IEnumerable)o)
            {
                // Entries that are not dictionaries become null; S then returns null for them, so
                // they are skipped.
                var xd = x as Dictionary<string, object>;
                string otm = S(xd, "otomasyon"), tur = S(xd, "tur"), yer = S(xd, "yer");
                if (!String.IsNullOrEmpty(otm) && !String.IsNullOrEmpty(tur) && !String.IsNullOrEmpty(yer)) ogren.Add(new[] { otm, tur, yer });
            }
        // Callers rely on this order: a bool, then a List<string>, then a List<string[]>.
        return new object[] { B(d, "ogrenmeKapali"), kapali, ogren };
    }

    /// <summary>Öğrenilen (otomasyon, tur, yer, durum) bilgisini sunucuya bildirir.</summary>
    public static bool SendLearned(string otomasyon, string tur, string yer, string durum)
    {
        Saved s = Session;
        // A token is required unless TestPost is set.
        if (s == null || string.IsNullOrEmpty(s.token)) if (TestPost == null) return false;
        bool net;
        Dictionary<string, object> d = Post("/api/ogrenilen", new Dictionary<string, object> {
            { "u", s != null ? (s.user ?? "") : "" }, { "m", s != null ? Lic.MachineCode : "" }, { "t", s != null ? (s.token ?? "") : "" },
            { "otomasyon", otomasyon ?? "" }, { "tur", tur ?? "" }, { "yer", yer ?? "" }, { "durum", durum ?? "" } }, out net);
        return !net && B(d, "ok");
    }

    public static bool SendReadingIssue(string otomasyon, string kod, string neden, string ayrinti)
    {
        Saved s = Session;
        // Only a session object is needed here, not a token.
        if (s == null && TestPost == null) return false;
        bool net; Dictionary<string, object> d = Post("/api/okuma",
            new Dictionary<string, object> { { "otomasyon", otomasyon ?? "" }, { "kod", kod ?? "" },
                { "neden", neden ?? "" }, { "ayrinti", ayrinti ?? "" },
                { "kullanici", s != null ? (s.user ?? "") : "" }, { "eczane", s != null ? (s.eczane ?? "") : "" }, { "surum", AppInfo.Version } }, out net);
        return !net && B(d, "ok");
    }

    /// <summary>
    /// S returns null for a missing key or a null value, and otherwise the value's text.
    /// </summary>
    private static string S(Dictionary<string, object> d, string k)
    { object v; return (d != null && d.TryGetValue(k, out v) && v != null) ? v.ToString() : null; }
    /// <summary>
    /// Only a real JSON boolean true counts; the string "true" gives false.
    /// </summary>
    private static bool B(Dictionary<string, object> d, string k)
    { object v; return d != null && d.TryGetValue(k, out v) && v is bool && (bool)v; }
    /// <summary>
    /// Parses the value's text, so both 5 and "5" give 5; anything else gives 0.
    /// </summary>
    private static int N(Dictionary<string, object> d, string k)
    { object v; int x; return (d != null && d.TryGetValue(k, out v) && v != null && int.TryParse(v.ToString(), out x)) ? x : 0; }

    private static void TakeInvite(Dictionary<string, object> d)
    {
        // When the reply has no davetKodu, the stored invite fields are left as they are.
        if (Session == null || d == null || !d.ContainsKey("davetKodu")) return;
        Session.invite = S(d, "davetKodu");
        Session.inviteCount = N(d, "davetSayisi");
        Session.trial = B(d, "deneme");
    }

    private static Result Ok_(Dictionary<string, object> d)
    {
        // Reads from Session, so it is called only after Session has been set or refreshed.
        return new Result { Ok = true, Eczane = Session.eczane, License = Session.license,
            MustChange = B(d, "degistir"), Invite = Session.invite, InviteCount = Session.inviteCount, Trial = Session.trial };
    }

    public static Result Login(string user, string pw)
    {
        // Normalized first, so the server and the offline comparison with Session.user both see
        // the same form.
        user = NormUser(user);
        bool net;
        Dictionary<string, object> d = Post("/api/giris", new Dictionary<string, object> {
            { "u", user }, { "p", pw }, { "m", Lic.MachineCode }, { "n", Environment.MachineName }, { "v", "9.46" } }, out net);
        if (net)
        {
            // Offline entry needs all of these: the same user, a grace window that is still valid,
            // and a PBKDF2 result for the typed password that matches the stored verifier.
            if (Session != null && Session.user == user && WithinGrace && Session.vHash != null
                && Verifier(pw, Session.vSalt) == Session.vHash)
                return new Result { Ok = true, Offline = true, Eczane = Session.eczane, License = Session.license };
            if (Session != null && Session.user == user && !WithinGrace)
                return new Result { NetError = true, Error = "İnternete bağlanılamadı ve internetsiz çalışma süresi (" + OfflineDays + " gün) doldu.\nİnternet bağlantısını kontrol edip tekrar deneyin." };
            return new Result { NetError = true, Error = "ObmeRex sunucusuna bağlanılamadı. İnternet bağlantısını kontrol edip tekrar deneyin." + (Session == null ? "\n(Bu bilgisayarda ilk giriş için internet gerekir.)" : "") };
        }
        if (!B(d, "ok"))
        {
            string code = S(d, "kod");
            // pasif or cihaz signs out only when the saved session belongs to this same user.
            if (code == "pasif" || code == "cihaz")
                if (Session != null && Session.user == user) SignOut();
            return new Result { Code = code, Error = S(d, "hata") ?? "Giriş yapılamadı." };
        }
        // Each online login makes a new salt and verifier. The new Saved has no pwSaved, so
        // RememberPassword must be called afterwards to keep a remembered password.
        string salt = Convert.ToBase64String(Crypto.Rand(16));
        Session = new Saved { user = user, eczane = S(d, "eczane"), token = S(d, "jeton"),
            lastOk = DateTime.UtcNow.ToString("o"), vSalt = salt, vHash = Verifier(pw, salt),
            license = S(d, "lisans"), yeniBag = B(d, "yeniBaglanti") };
        TakeInvite(d);
        SaveSession();
        return Ok_(d);
    }

    public static Result Check()
    {
        if (Session == null || string.IsNullOrEmpty(Session.token))
            return new Result { Code = "oturum", Error = "Bu bilgisayarda giriş yapılmamış." };
        bool net;
        Dictionary<string, object> d = Post("/api/kontrol", new Dictionary<string, object> {
            { "u", Session.user }, { "m", Lic.MachineCode }, { "t", Session.token }, { "v", "9.46" }, { "s", HealthText ?? "" } }, out net);
        if (net)
            return new Result { NetError = true, Ok = WithinGrace, Offline = true, Eczane = Session.eczane, License = Session.license };
        if (!B(d, "ok"))
        {
            Result fail = new Result { Code = S(d, "kod"), Error = S(d, "hata") ?? "Oturum geçersiz." };
            // Only oturum and pasif clear the session; other refusal codes keep it.
            if (fail.Code == "oturum" || fail.Code == "pasif") SignOut();
            return fail;
        }
        Session.lastOk = DateTime.UtcNow.ToString("o");
        // Values missing from the reply keep their previous stored values.
        Session.eczane = S(d, "eczane") ?? Session.eczane;
        Session.license = S(d, "lisans") ?? Session.license;
        Session.yeniBag = B(d, "yeniBaglanti");
        TakeInvite(d);
        SaveSession();
        return Ok_(d);
    }

    public static Result ChangePassword(string oldPw, string newPw)
    {
        if (Session == null) return new Result { Error = "Giriş yapılmamış." };
        bool net;
        Dictionary<string, object> d = Post("/api/sifre", new Dictionary<string, object> {
            { "u", Session.user }, { "p", oldPw }, { "yeni", newPw }, { "m", Lic.MachineCode } }, out net);
        if (net) return new Result { NetError = true, Error = "Şifre değiştirmek için internet gerekir. Bağlantıyı kontrol edip tekrar deneyin." };
        if (!B(d, "ok")) return new Result { Code = S(d, "kod"), Error = S(d, "hata") ?? "Şifre değiştirilemedi." };
        // The verifier gets a new salt for the new password, so offline login accepts only the new
        // password.
        Session.vSalt = Convert.ToBase64String(Crypto.Rand(16));
        Session.vHash = Verifier(newPw, Session.vSalt);
        // Çevrimiçi onay yenilenir; hatırlanan şifre varsa yenisiyle güncellenir.
        Session.lastOk = DateTime.UtcNow.ToString("o");
        if (!string.IsNullOrEmpty(Session.pwSaved))
        {
            // The remembered password is re-encrypted as the new one; if that fails, it is cleared
            // rather than keeping the old password.
            try { Session.pwSaved = ProtectPw(newPw); } catch { Session.pwSaved = null; }
        }
        SaveSession();
        return new Result { Ok = true };
    }
}
