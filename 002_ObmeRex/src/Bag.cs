/*
 * Manages the link between a main computer and the other computers that share its data. It picks
 * this machine's role, keeps a device id and a machine name, and stores both the list of linked
 * machines and the main-computer record encrypted with DPAPI. It builds and parses the five-part
 * BAG1 pairing code and sets up the Windows firewall rule through netsh. Reads and writes of
 * records go through GizliOku and GizliYaz, and read-modify-write steps on them run inside the
 * shared kilit lock. Uygula runs a join in order: IlkIndir, then Yerlestir, then AnaYaz, then
 * repointing Store.PointerFile. The class also finds duplicate patient cards and duplicate Medula
 * reminders, and builds warning texts for clock skew, long disconnection and firewall blocks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Security.Cryptography;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Web.Script.Serialization;

static class Bag
{
    /// <summary>
    /// Role values returned by RolBul: Tek when data isn't shared, Diger when the data folder is
    /// the mirror folder itself, and Ana or Eski otherwise, depending on the sabitDisk flag.
    /// </summary>
    public const string Tek = "tek", Ana = "ana", Diger = "diger", Eski = "eski";
    public const int UdpPort = 47813;
    public const string Sor = "EZN-BAG-ARA|1";
    public const string Burada = "EZN-BAG-BURADA|1|";
    public const string DuvarAdi = "ObmeRex baglanti";
    /// <summary>
    /// Extra entropy passed to ProtectedData on both protect and unprotect. Changing it makes every
    /// existing record file unreadable, and GizliOku then returns null.
    /// </summary>
    static readonly byte[] Tuz = Encoding.UTF8.GetBytes("ObmeRex-baglanti");
    /// <summary>
    /// Held by every read-modify-write of the records file and by AnaYaz. C# lock is re-entrant, so
    /// the nested lock inside Kayitlar does not deadlock.
    /// </summary>
    static readonly object kilit = new object();
    const string SonBicim = "yyyy-MM-dd HH:mm:ss";
    /// <summary>
    /// rol is computed once by RolSimdi and cached. kayitliAd is read once by KayitliAd. sonKaynak
    /// and sonHedef hold the last local data file and its mirror copy for SonKopya.
    /// </summary>
    static string rol, kayitliAd, sonKaynak, sonHedef;
    static bool kayitliAdOkundu;

    public static string AnaDosya { get { return AppFiles.Get("bag.dat"); } }
    public static string KayitDosya { get { return AppFiles.Get("bagli.dat"); } }
    public static string KimlikDosya { get { return AppFiles.Get("cihaz-kimlik.txt"); } }
    public static string AdDosya { get { return AppFiles.Get("makine-adi.txt"); } }

    /// <summary>
    /// Uses the mirror folder under sysDir when LanPath.Allowed accepts it; otherwise it falls back
    /// to ObmeRex\ortak-ayna under the given programData folder.
    /// </summary>
    public static string AynaSec(string sysDir, string programData)
    {
        var ayna = Path.Combine(sysDir, "ortak-ayna");
        string r;
        return LanPath.Allowed(ayna, out r) ? ayna : Path.Combine(programData, "ObmeRex", "ortak-ayna");
    }
    public static string AynaKlasoru
    {
        get { return AynaSec(AppFiles.SysDir, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)); }
    }

    /// <summary>
    /// Case-insensitive, and ignores trailing backslashes, so C:\x\ and c:\X match; null counts as
    /// empty. It does not resolve relative segments.
    /// </summary>
    static bool AyniYol(string a, string b)
    {
        return string.Equals((a ?? "").TrimEnd('\\'), (b ?? "").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The same-path check runs before sabitDisk is looked at. Example: shared with dataDir equal
    /// to ayna gives Diger; shared, a different folder and sabitDisk false gives Eski.
    /// </summary>
    public static string RolBul(bool shared, string dataDir, string ayna, bool sabitDisk)
    {
        if (!shared) return Tek;
        if (AyniYol(dataDir, ayna)) return Diger;
        return sabitDisk ? Ana : Eski;
    }
    public static string RolSimdi
    {
        // Cached after the first read, so later changes to Store.Shared or Store.DataDir in the
        // same process leave the role unchanged.
        get { return rol ?? (rol = RolBul(Store.Shared, Store.DataDir, AynaKlasoru, IkinciPc.UyanikGerekli(Store.Shared, Store.DataDir))); }
    }

    public static string DenemeDosya { get { return AppFiles.Get("yeni-baglanti-dene.txt"); } }
    /// <summary>
    /// True when hesap is set; otherwise true only if the file exists and its trimmed text is
    /// exactly 1. A read error counts as off.
    /// </summary>
    public static bool YeniAcik(bool hesap, string denemeDosya)
    {
        if (hesap) return true;
        try { return File.Exists(denemeDosya) && File.ReadAllText(denemeDosya).Trim() == "1"; }
        catch { return false; }
    }

    public static bool KimlikOk(string s)
    {
        // Accepts 16 to 64 ASCII letters, digits or hyphens. \z anchors the true end, so a
        // trailing newline fails where $ would pass.
        return s != null && Regex.IsMatch(s, @"^[A-Za-z0-9-]{16,64}\z");
    }
    /// <summary>
    /// Returns the stored id if the file holds a valid one. Otherwise it writes a new 32-hex-digit
    /// Guid, which passes KimlikOk, without a BOM. A write failure is not caught.
    /// </summary>
    public static string Kimlik(string dosya)
    {
        try { if (File.Exists(dosya)) { var m = File.ReadAllText(dosya).Trim(); if (KimlikOk(m)) return m; } }
        catch { }
        var k = Guid.NewGuid().ToString("N");
        File.WriteAllText(dosya, k, new UTF8Encoding(false));
        return k;
    }
    public static string AdTemiz(string ad)
    {
        // Example: "Ali's PC" becomes "Ali_s_PC", and null or empty becomes PC. Results longer
        // than 56 characters are cut to 56.
        var t = Regex.Replace(ad ?? "", @"[^A-Za-z0-9_-]", "_");
        if (t.Length == 0) t = "PC";
        return t.Length > 56 ? t.Substring(0, 56) : t;
    }
    public static string KayitliAd
    {
        get
        {
            if (kayitliAdOkundu) return kayitliAd;
            // The flag is set before reading, so a missing, invalid or unreadable file leaves
            // kayitliAd null and is not retried in this process.
            kayitliAdOkundu = true;
            try { if (File.Exists(AdDosya)) { var a = File.ReadAllText(AdDosya).Trim(); if (BagOturum.MakineOk(a)) kayitliAd = a; } }
            catch { }
            return kayitliAd;
        }
    }

    /// <summary>
    /// Serializes to JSON, encrypts with LocalMachine scope, writes a .yeni temp file, then swaps
    /// it in with File.Replace or File.Move. A failure during the write leaves the previous file in
    /// place.
    /// </summary>
    static void GizliYaz(string dosya, object o)
    {
        var baytlar = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(o));
        var gecici = dosya + ".yeni";
        File.WriteAllBytes(gecici, ProtectedData.Protect(baytlar, Tuz, DataProtectionScope.LocalMachine));
        if (File.Exists(dosya)) File.Replace(gecici, dosya, null);
        else File.Move(gecici, dosya);
    }
    /// <summary>
    /// Any failure (wrong machine, corrupt bytes, bad JSON) is logged with the exception type only
    /// and returns null, the same as a missing file, so callers cannot tell these cases apart.
    /// </summary>
    static T GizliOku<T>(string dosya) where T : class
    {
        try
        {
            if (!File.Exists(dosya)) return null;
            return new JavaScriptSerializer().Deserialize<T>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(dosya), Tuz, DataProtectionScope.LocalMachine)));
        }
        catch (Exception e) { Log.Info("Bağlantı bilgisi okunamadı (" + Path.GetFileName(dosya) + "): " + e.GetType().Name); return null; }
    }
    public static List<BagKayit> Kayitlar(string dosya)
    {
        // Drops null entries and entries whose makine fails BagOturum.MakineOk. Callers write this
        // filtered list back, so such entries disappear from the file on the next save.
        lock (kilit) return (GizliOku<List<BagKayit>>(dosya) ?? new List<BagKayit>()).Where(k => k != null && BagOturum.MakineOk(k.makine)).ToList();
    }
    public static byte[] AnahtarBul(string dosya, string makine)
    {
        // The machine match here is ordinal and case-sensitive, unlike the name collision check in
        // YeniBilgisayar. Returns null unless the stored key decodes to exactly 32 bytes.
        var k = Kayitlar(dosya).FirstOrDefault(x => string.Equals(x.makine, makine, StringComparison.Ordinal));
        try { var d = k == null ? null : Convert.FromBase64String(k.anahtar); return d != null && d.Length == 32 ? d : null; }
        catch { return null; }
    }
    public static void Kaldir(string dosya, string makine)
    {
        // Removing a machine that isn't listed still rewrites the file.
        lock (kilit) { var l = Kayitlar(dosya); l.RemoveAll(x => x.makine == makine); GizliYaz(dosya, l); }
    }
    public static void SonYaz(string dosya, string makine, DateTime zaman, string surum)
    {
        // For an unknown machine it returns without writing. The time uses SonBicim with invariant
        // culture so Oku can parse it back, and an empty surum keeps the stored version.
        lock (kilit) { var l = Kayitlar(dosya); var k = l.FirstOrDefault(x => x.makine == makine); if (k == null) return; k.son = zaman.ToString(SonBicim, CultureInfo.InvariantCulture); if (!string.IsNullOrEmpty(surum)) k.surum = surum; GizliYaz(dosya, l); }
    }

    static DateTime? Oku(string s)
    {
        DateTime d;
        // Exact format only; null or any other text gives null.
        return DateTime.TryParseExact(s, SonBicim, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ? (DateTime?)d : null;
    }
    public static DateTime? SonOku(BagAna a) { return a == null ? (DateTime?)null : Oku(a.son); }
    public static string SonBicimle(DateTime d) { return d.ToString(SonBicim, CultureInfo.InvariantCulture); }
    public static string SonYazi(DateTime son, DateTime simdi)
    {
        // Same calendar day as simdi gives "bugün HH:mm", the previous day gives "dün HH:mm", and
        // anything else gives dd.MM.yyyy HH:mm.
        var gun = son.Date == simdi.Date ? "bugün" : son.Date == simdi.Date.AddDays(-1) ? "dün" : son.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture);
        return gun + " " + son.ToString("HH:mm", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// Builds rows of name, status and version. Status is connected if makine is in bagli;
    /// otherwise never-connected when son won't parse; otherwise closed plus SonYazi. A live
    /// BagDurum.Surum wins over the stored version. Rows starting with ● sort first, then by name
    /// ignoring case.
    /// </summary>
    public static List<string[]> Satirlar(List<BagKayit> kayitlar, List<BagDurum> bagli, DateTime simdi)
    {
        return kayitlar.Select(k =>
        {
            var d = bagli.FirstOrDefault(x => x.Makine == k.makine);
            var s = Oku(k.son);
            return new[] { k.makine, d != null ? "● bağlı" : !s.HasValue ? "○ henüz bağlanmadı" : "○ kapalı – " + SonYazi(s.Value, simdi), d != null && !string.IsNullOrEmpty(d.Surum) ? d.Surum : k.surum ?? "" };
        }).OrderBy(x => x[1].StartsWith("●") ? 0 : 1).ThenBy(x => x[0], StringComparer.OrdinalIgnoreCase).ToList();
    }
    public static string SaatUyarisi(TimeSpan fark)
    {
        // A gap of 2 minutes or less either way gives null. Example: fark = +5.4 minutes gives d =
        // 5.4, shown as 5, and positive Ticks picks geri; -5.4 minutes picks ileri.
        var d = Math.Abs(fark.TotalMinutes);
        return d <= 2 ? null : "Bu bilgisayarın saati diğerinden " + Math.Round(d) + " dakika " + (fark.Ticks > 0 ? "geri" : "ileri") + ". Windows saatini düzeltin; yoksa aynı bilgi iki bilgisayarda değişince hangisinin yeni olduğu karışabilir.";
    }
    public static string UzunKopuk(DateTime? son, DateTime simdi)
    {
        // Null son or less than one full day gives null. Days are truncated, so 1.9 days reads as
        // 1.
        return !son.HasValue || (simdi - son.Value).TotalDays < 1 ? null : "Bu bilgisayar " + (int)(simdi - son.Value).TotalDays + " gündür ana bilgisayarla eşitlenmedi. Ana bilgisayarda ObmeRex açık mı, iki bilgisayar aynı ağda mı kontrol edin. Kayıtlarınız bu bilgisayarda duruyor.";
    }

    public static string AdresDuzelt(string s)
    {
        IPAddress a;
        return string.IsNullOrWhiteSpace(s) || !IPAddress.TryParse(s.Trim(), out a) || a.AddressFamily != AddressFamily.InterNetwork || IPAddress.IsLoopback(a) || !Eslestirme.IsLan(a) ? null : a.ToString();
    }
    public static string DuvarEngeli(string sayi)
    {
        int n;
        // Takes the text printed by DuvarEngelSayisi. A positive count gives the message; null,
        // non-numeric text or 0 gives null.
        return int.TryParse((sayi ?? "").Trim(), out n) && n > 0
            ? "Windows güvenlik duvarında ObmeRex için engel var; diğer bilgisayar bağlanamayabilir. Windows Güvenliği → Güvenlik duvarı → \"Bir uygulamanın güvenlik duvarını geçmesine izin ver\" → ObmeRex'u işaretleyin."
            : null;
    }
    public static string DuvarEngelSayisi(string exe)
    {
        try
        {
            // Single quotes in the path are doubled so it stays inside the PowerShell
            // single-quoted string. @(...).Count counts the enabled inbound block rules tied to
            // this program.
            var p = new ProcessStartInfo("powershell", "-NoProfile -NonInteractive -Command \"@(Get-NetFirewallApplicationFilter -Program '" + exe.Replace("'", "''") + "' -ErrorAction SilentlyContinue | Get-NetFirewallRule | Where-Object { $_.Direction -eq 'Inbound' -and $_.Action -eq 'Block' -and $_.Enabled -eq 'True' }).Count\"") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
            // Output is read before waiting. On a 20 s timeout the process is killed, but the text
            // already read is still returned. A start failure gives null.
            using (var s = Process.Start(p)) { var c = s.StandardOutput.ReadToEnd(); if (!s.WaitForExit(20000)) { try { s.Kill(); } catch { } } return c; }
        }
        catch { return null; }
    }

    public static List<Customer[]> CiftKart(Db db)
    {
        // Groups patients by trimmed medulaTc and keeps groups of two or more. Each group is
        // sorted by id ordinally, so g[0] is the same on every run.
        return db.customers.Where(c => !string.IsNullOrWhiteSpace(c.medulaTc)).GroupBy(c => c.medulaTc.Trim())
            .Where(g => g.Count() > 1).Select(g => g.OrderBy(c => c.id, StringComparer.Ordinal).ToArray()).ToList();
    }
    public static string[] CiftKartBildirimi(Db db)
    {
        // Returns the first group whose exact title and text are not already in db.notices, so
        // repeated calls don't raise the same notice twice. Returns null when every group is
        // already noticed or there are none.
        foreach (var g in CiftKart(db))
        {
            var yazi = "\"" + g[0].name + "\" için aynı TC ile " + g.Length + " hasta kartı var (iki bilgisayarda ayrı ayrı açılmış olabilir). Kartlardan birini seçip Diğer → \"Başka hastayla birleştir\" ile birleştirin; borçlar ve hatırlatmalar taşınır.";
            if (db.notices == null || !db.notices.Any(n => n.title == "Aynı hastanın iki kartı var" && n.text == yazi))
                return new[] { "Aynı hastanın iki kartı var", yazi };
        }
        return null;
    }
    static bool MedulaNotu(Reminder r) { return r.note != null && (r.note == "Medula" || r.note.StartsWith("Rapor:", StringComparison.Ordinal)); }
    public static List<Reminder> CiftHatirlatma(Db db)
    {
        var silinen = new List<Reminder>();
        // Groups by customer and normalized drug. ToList is needed because the loop removes items
        // from db.reminders while it runs.
        foreach (var g in db.reminders.Where(MedulaNotu).GroupBy(r => r.customerId + "|" + U.Norm(r.drug)).Where(g => g.Count() > 1).ToList())
        {
            // Keeps the reminder with the greatest lastDate by ordinal string order, breaking ties
            // by id. Each removed duplicate's history and lastDate are merged into the keeper's
            // history, skipping empties, repeats and the keeper's own lastDate.
            var sira = g.OrderByDescending(r => r.lastDate, StringComparer.Ordinal).ThenBy(r => r.id, StringComparer.Ordinal).ToList();
            var tut = sira[0];
            foreach (var gider in sira.Skip(1))
            {
                foreach (var t in (gider.history ?? new List<string>()).Concat(new[] { gider.lastDate }))
                    { if (tut.history == null) tut.history = new List<string>(); if (!string.IsNullOrEmpty(t) && t != tut.lastDate && !tut.history.Contains(t)) tut.history.Add(t); }
                db.reminders.Remove(gider); silinen.Add(gider);
            }
        }
        return silinen;
    }

    /// <summary>
    /// A known device id keeps its machine name, but its entry is replaced with a new key,
    /// discarding the old one. A new device gets AdTemiz(ad), with -2, -3 and so on appended until
    /// it differs, ignoring case, from anaMakine and every listed name. Example: PC is taken, so
    /// the new device gets PC-2.
    /// </summary>
    public static string[] YeniBilgisayar(string dosya, string anaMakine, string ad, string kimlik, int port)
    {
        lock (kilit)
        {
            var l = Kayitlar(dosya);
            var eski = l.FirstOrDefault(x => x.kimlik == kimlik);
            string makine;
            if (eski != null) { makine = eski.makine; l.Remove(eski); }
            else
            {
                var temel = AdTemiz(ad);
                makine = temel;
                for (var n = 2; string.Equals(makine, anaMakine, StringComparison.OrdinalIgnoreCase) || l.Any(x => string.Equals(x.makine, makine, StringComparison.OrdinalIgnoreCase)); n++)
                    makine = temel + "-" + n;
            }
            var anahtar = Convert.ToBase64String(Crypto.Rand(32));
            l.Add(new BagKayit { makine = makine, kimlik = kimlik, anahtar = anahtar, eklendi = DateTime.Now.ToString("yyyy-MM-dd HH:mm") });
            GizliYaz(dosya, l);
            // Field order is tag, main machine, this machine, base64 key, port, which is the
            // layout Coz checks.
            return new[] { "BAG1", anaMakine, makine, anahtar, port.ToString(CultureInfo.InvariantCulture) };
        }
    }
    public static BagAna Coz(string[] p)
    {
        int port;
        // Requires exactly five fields: tag BAG1, a valid machine name, a port from 1 to 65535,
        // and a key decoding to 32 bytes.
        if (p == null || p.Length != 5 || p[0] != "BAG1" || !BagOturum.MakineOk(p[2]) || !int.TryParse(p[4], out port) || port < 1 || port > 65535) return null;
        try { if (Convert.FromBase64String(p[3]).Length != 32) return null; }
        catch { return null; }
        return new BagAna { ana = p[1], makine = p[2], anahtar = p[3], port = port };
    }
    public static BagAna AnaOku(string dosya)
    {
        var a = GizliOku<BagAna>(dosya);
        // Runs the stored record back through Coz, so an incomplete or altered file is treated as
        // absent.
        return a == null || Coz(new[] { "BAG1", a.ana, a.makine, a.anahtar, a.port.ToString(CultureInfo.InvariantCulture) }) == null ? null : a;
    }
    public static void AnaYaz(string dosya, BagAna a) { lock (kilit) { GizliYaz(dosya, a); } }

    public static string DuvarKomutu(string exe)
    {
        // Inbound allow rule limited to the local subnet, the three private IPv4 ranges and
        // link-local addresses.
        return "advfirewall firewall add rule name=\"ObmeRex baglanti\" dir=in action=allow program=\"" + exe + "\" enable=yes profile=any remoteip=localsubnet,10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16";
    }
    public static bool DuvarEksik(string netshCikti, string exe)
    {
        // The rule counts as missing when netsh printed nothing or its output doesn't mention this
        // exe path.
        return string.IsNullOrEmpty(netshCikti) || netshCikti.IndexOf(exe, StringComparison.OrdinalIgnoreCase) < 0;
    }
    public static string DuvarHazirla(string exe)
    {
        try
        {
            string cikti;
            // Returns null if the rule already names this exe. Otherwise any rule with that name
            // is deleted first, so re-adding can't leave a duplicate with an old path. The add's
            // exit code 0 means success, and -1 means Netsh timed out.
            Netsh("advfirewall firewall show rule name=\"ObmeRex baglanti\" verbose", out cikti);
            if (!DuvarEksik(cikti, exe)) return null;
            Netsh("advfirewall firewall delete rule name=\"ObmeRex baglanti\"", out cikti);
            var kod = Netsh(DuvarKomutu(exe), out cikti);
            if (kod == 0) { Log.Info("Bağlantı için güvenlik duvarı kuralı eklendi"); return null; }
            return "Windows güvenlik duvarı izni verilemedi (kod " + kod + "). Diğer bilgisayar bağlanamazsa güvenlik duvarında ObmeRex'a izin verin.";
        }
        catch (Exception e) { Log.Error("Güvenlik duvarı", e); return "Windows güvenlik duvarı izni verilemedi: " + e.Message; }
    }
    static int Netsh(string args, out string cikti)
    {
        var p = new ProcessStartInfo("netsh", args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
        using (var s = Process.Start(p))
        {
            cikti = s.StandardOutput.ReadToEnd();
            // Reads the output before waiting so a full pipe can't block the child. After 30 s the
            // process is killed and -1 is returned.
            if (!s.WaitForExit(30000)) { try { s.Kill(); } catch { } return -1; }
            return s.ExitCode;
        }
    }

    public static string IlkIndir(string ayna, BagAna a, IPEndPoint ep, string surum, int ms)
    {
        Directory.CreateDirectory(ayna);
        // The endpoint never changes: the client is given a lambda that always returns ep.
        using (var istemci = new BagIstemci(ayna, a.makine, Convert.FromBase64String(a.anahtar), () => ep, surum) { IlkAlim = true, TaramaMs = 200, DenemeMs = 700, DenemeEnCokMs = 1500 })
        {
            istemci.Baslat();
            var son = DateTime.UtcNow.AddMilliseconds(ms);
            // Polls every 100 ms until ms runs out. Tamam returns success; statuses red and surum
            // end early with their messages. At timeout, Bagli chooses between the slow-network
            // and unreachable messages, and using disposes the client on every path.
            while (DateTime.UtcNow < son)
            {
                if (istemci.Tamam) return null;
                if (istemci.Durum == "red") return "Ana bilgisayar bu bilgisayarı tanımıyor. Ana bilgisayarda yeni kod alıp tekrar deneyin.";
                if (istemci.Durum == "surum") return "İki bilgisayarda farklı ObmeRex sürümü var. İkisini de güncelleyip tekrar deneyin.";
                Thread.Sleep(100);
            }
            return istemci.Bagli ? "Veriler zamanında indirilemedi (ağ çok yavaş olabilir). Tekrar deneyin." : "Ana bilgisayara bağlanılamadı. Ana bilgisayarda ObmeRex açık mı? İki bilgisayar aynı modeme / Wi-Fi'ye bağlı mı? Virüs programının güvenlik duvarı ObmeRex'u engelliyor olabilir.";
        }
    }

    public static void Yerlestir(string ayna, string makine, string kaynak)
    {
        // Does nothing without a source. An existing target with the same SHA is left alone; a
        // different one is moved to -eski, -eski2 and so on, so existing data is never
        // overwritten. Copy without overwrite then throws if the target reappeared.
        if (string.IsNullOrEmpty(kaynak) || !File.Exists(kaynak)) return;
        var hedef = Path.Combine(ayna, BagDosya.Ad(makine));
        if (File.Exists(hedef))
        {
            string a, b;
            using (var f = BagDosya.Ac(hedef)) a = BagDosya.Sha(f);
            using (var f = BagDosya.Ac(kaynak)) b = BagDosya.Sha(f);
            if (a == b) return;
            var eski = Path.Combine(ayna, BagDosya.Ad(makine + "-eski"));
            for (var n = 2; File.Exists(eski); n++) eski = Path.Combine(ayna, BagDosya.Ad(makine + "-eski" + n));
            File.Move(hedef, eski);
        }
        File.Copy(kaynak, hedef, false);
    }

    public static void SonKopyaAyarla(string kaynak, string hedef) { sonKaynak = kaynak; sonHedef = hedef; }
    public static void SonKopya()
    {
        // Does nothing until SonKopyaAyarla or Uygula sets a source. Copy errors are logged, not
        // thrown.
        if (sonKaynak == null) return;
        try { if (File.Exists(sonKaynak)) File.Copy(sonKaynak, sonHedef, true); }
        catch (Exception e) { Log.Error("Bağlantı son kopya", e); }
    }

    public static bool EskiVar(string isaret) { return File.Exists(isaret + ".paylasim"); }
    /// <summary>
    /// isaret is the pointer file, and its .paylasim copy holds the previous shared folder saved by
    /// Uygula. Own data is copied there through a .tmp file, with any existing target backed up to
    /// .onceki. Then the pointer is restored, .paylasim is deleted and bagDosya is renamed to
    /// .kapali.
    /// </summary>
    public static string EskiyeDon(string isaret, string kendiDosya, string bagDosya)
    {
        try
        {
            var kayit = isaret + ".paylasim";
            if (!File.Exists(kayit)) return "Bu bilgisayarda dönülecek eski bağlantı yok.";
            var eski = File.ReadAllText(kayit).Trim();
            // An empty path, or a folder not reachable within 5 s, stops before anything is
            // changed.
            if (eski.Length == 0 || !IkinciPc.Ulasilir(eski, 5000)) return "Eski ortak klasöre şu an ulaşılamıyor (" + eski + "). Ana bilgisayar açıkken tekrar deneyin.";
            if (File.Exists(kendiDosya))
            {
                var hedef = Path.Combine(eski, Path.GetFileName(kendiDosya));
                var gecici = hedef + ".tmp";
                File.Copy(kendiDosya, gecici, true);
                if (File.Exists(hedef)) File.Copy(hedef, hedef + ".onceki", true);
                File.Copy(gecici, hedef, true);
                File.Delete(gecici);
            }
            File.WriteAllText(isaret, eski, new UTF8Encoding(false));
            File.Delete(kayit);
            if (File.Exists(bagDosya)) { if (File.Exists(bagDosya + ".kapali")) File.Delete(bagDosya + ".kapali"); File.Move(bagDosya, bagDosya + ".kapali"); }
            return null;
        }
        catch (Exception e) { Log.Error("Eski bağlantıya dönme", e); return e.Message; }
    }

    public static string Uygula(BagAna a)
    {
        try
        {
            var ayna = AynaKlasoru; bool ayni = AyniYol(Store.DataDir, ayna);
            // A mirror that is not the data folder and already holds files is renamed with a
            // timestamp suffix, so the download starts empty.
            if (!ayni && Directory.Exists(ayna) && Directory.GetFiles(ayna).Length > 0) Directory.Move(ayna, ayna + "-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"));
            // a.adres must parse as an IP address; a bad value throws and comes back as the
            // message. 120000 ms is the overall two-minute limit.
            var hata = IlkIndir(ayna, a, new IPEndPoint(IPAddress.Parse(a.adres), a.port), AppInfo.Version, 120000);
            if (hata != null) return hata;
            Store.Bekle();
            // Local data is placed only outside mirror mode and only when reachable: always when
            // not shared, otherwise if the shared folder answers within 3 s.
            string kaynak = ayni ? null : (!Store.Shared || IkinciPc.Ulasilir(Store.DataDir, 3000) ? Store.DataFile : null);
            if (kaynak != null) { Yerlestir(ayna, a.makine, kaynak); sonKaynak = kaynak; sonHedef = Path.Combine(ayna, BagDosya.Ad(a.makine)); }
            AnaYaz(AnaDosya, a);
            // The name file is written when the assigned name differs from the cleaned machine
            // name, or when the file already exists and must be kept current.
            if (a.makine != AdTemiz(Environment.MachineName) || File.Exists(AdDosya))
                File.WriteAllText(AdDosya, a.makine, new UTF8Encoding(false));
            if (!ayni)
            {
                // The previous pointer is saved as .paylasim so EskiyeDon can switch back to it.
                if (File.Exists(Store.PointerFile)) File.Copy(Store.PointerFile, Store.PointerFile + ".paylasim", true);
                File.WriteAllText(Store.PointerFile, ayna, new UTF8Encoding(false));
            }
            Program.JoinDefaults(true);
            return null;
        }
        catch (Exception e) { Log.Error("Yeni bağlantı kurulumu", e); return e.Message; }
    }
}
