/*
 * Defines the record types that make up one in-memory store (`Db`), along with `Envelope`, an
 * on-disk wrapper with encryption fields. It also provides a pair of routines that seal and open
 * byte arrays with AES-256-CBC and HMAC-SHA256. `PwKey` derives a 64-byte key from a password;
 * `Seal` and `Open` split that key into a 32-byte cipher half and a 32-byte MAC half. `ShareGate`
 * checks a folder on a background thread with a time limit and remembers a failure, so later
 * checks return at once instead of waiting on the path again. `ShareGate`'s state is static and
 * shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

/// <summary>
/// Hasta kaydı.
/// </summary>
public class Customer
{
    public string id { get; set; }
    public string name { get; set; }
    public string phone { get; set; }
    public string note { get; set; }
    public string created { get; set; }
    public string medulaTc { get; set; }
    public string birthDate { get; set; }
    /// <summary>
    /// Nullable, so a customer with no limit stays null rather than 0.
    /// </summary>
    public decimal? limit { get; set; }      // borç üst sınırı
    public string tags { get; set; }
    public string group { get; set; }
    public bool? waConsent { get; set; }     // WhatsApp izni
    public string alert { get; set; }        // açılışta gösterilen uyarı
    public string relName { get; set; }      // yakının adı
    public string relPhone { get; set; }     // yakının telefonu
    public bool? waToRel { get; set; }       // mesaj yakına gitsin
    public string cardNo { get; set; }
}

/// <summary>
/// Son kullanma takibi.
/// </summary>
public class Expiry
{
    public string id { get; set; }
    public string drug { get; set; }
    public string barcode { get; set; }
    public string expiry { get; set; }
    public int qty { get; set; }
    public string note { get; set; }
    public bool done { get; set; }
    public string created { get; set; }
}

/// <summary>
/// Çalışan.
/// </summary>
public class Staff
{
    public string id { get; set; }
    public string name { get; set; }
    public string salt { get; set; }
    public string hash { get; set; }
    public bool active { get; set; }
    public string deny { get; set; }         // virgülle izin reddedilenler
}

/// <summary>
/// Ciro/tahsilat.
/// </summary>
public class Tx
{
    public string id { get; set; }
    public string customerId { get; set; }
    public string type { get; set; }
    public decimal amount { get; set; }
    public string desc { get; set; }
    public int qty { get; set; }
    public string rxNo { get; set; }
    public string payMethod { get; set; }
    public string date { get; set; }
    public string created { get; set; }
}

/// <summary>
/// Periyodik ilaç takibi.
/// </summary>
public class Reminder
{
    public string id { get; set; }
    public string customerId { get; set; }
    public string drug { get; set; }
    public int intervalDays { get; set; }
    public string lastDate { get; set; }
    public string reportEnd { get; set; }    // rapor bitiş
    public bool? raporlu { get; set; }
    public List<string> history { get; set; } // son alınan tarihler
    public int? qty { get; set; }
    public string note { get; set; }
    public string created { get; set; }
}

/// <summary>
/// Genel ayarlar.
/// </summary>
public class Settings
{
    public string orderDepot { get; set; }
    public string pharmacyName { get; set; }
    public string address { get; set; }
    public string phone { get; set; }
    public string iban { get; set; }
    public string ibanAd { get; set; }     // hesap sahibi
    public int overdueDays { get; set; }
    public int? remindBefore { get; set; }
    public int? reportWarn { get; set; }
    public int? reportEarly { get; set; }
    public bool medulaAutoOff { get; set; }
    public bool bigFont { get; set; }
    public bool msgDrugNames { get; set; }
    public bool autoWa { get; set; }
    public string autoWaTime { get; set; }
    public int? autoWaMax { get; set; }
    public bool autoWaDebt { get; set; }
    public bool autoWaTaksit { get; set; }
    public string autoWaLastRun { get; set; }
    public string backupDir2 { get; set; }
    public string backup2LastOk { get; set; }
    public bool exitOnClose { get; set; }
    public int? idleLockMin { get; set; }
    public string pwSalt { get; set; }
    public string pwHash { get; set; }
    public bool rxBtnOff { get; set; }
    public bool cardOff { get; set; }
    public bool medulaColorOff { get; set; }
    public bool learnOff { get; set; }
    public bool shortageOff { get; set; }
    public int? shortageMax { get; set; }
    public bool tourDone { get; set; }
    public bool guideOpened { get; set; }
    public bool firstStepsHidden { get; set; }
    public bool alertPopupOff { get; set; }
    public int? expiryWarn { get; set; }
    public Dictionary<string, string> templates { get; set; } // özel mesaj şablonları
    public int? fontLevel { get; set; }
    public int? cardSeconds { get; set; }
    public string cardCorner { get; set; }
    public string defaultPay { get; set; }
    public int? dailyKeep { get; set; }
    public int? hourlyKeep { get; set; }
    public int? secondKeep { get; set; }
    public int? offsiteWarnDays { get; set; }
    public int? backupTestDays { get; set; }
    public string backupTestLast { get; set; }
    public string backupTestResult { get; set; }
    public bool backupTestOk { get; set; }
    public string usbLastOk { get; set; }
    public int? healthDays { get; set; }
    public string hMedulaOk { get; set; }
    public string hBotanikOk { get; set; }
    public string hBotanikSeen { get; set; }
    public string hMedulaSeen { get; set; }
    public string recSalt { get; set; }
    public string recHash { get; set; }
    public string recCreated { get; set; }
    public bool syncOff { get; set; }
    public int? syncSeconds { get; set; }
    public bool soundOnRemind { get; set; }
    public bool confirmDebt { get; set; }
    public int? waGapMin { get; set; }
    public int? waGapMax { get; set; }
    public int? waIdleSec { get; set; }
    public bool noBalloons { get; set; }
    public string receiptPrinter { get; set; }
    public bool slipOnDebt { get; set; }
    public bool noStartDash { get; set; }
    public bool openRemOnStart { get; set; }
    public bool alacakGizli { get; set; }
    public bool remOnStart { get; set; }
    public string license { get; set; }
    public string trialStart { get; set; }
    public int? staleReport { get; set; }
    public int? staleDays { get; set; }
    public bool gorevKuruldu { get; set; }
    public bool gorevKuruldu2 { get; set; }
}

/// <summary>
/// Medula yazılamazken defterde bekletilen iş.
/// </summary>
public class Pending
{
    public string id { get; set; }
    public string customerId { get; set; }
    public string drug { get; set; }
    public int qty { get; set; }
    public string kind { get; set; }
    public string due { get; set; }
    public string status { get; set; }
    public string created { get; set; }
    public string arrived { get; set; }
    public string done { get; set; }
    public string note { get; set; }
    public string notifyAt { get; set; }
    public bool notified { get; set; }
}

/// <summary>
/// Güvenlik logu.
/// </summary>
public class AuditEntry
{
    public string time { get; set; }
    public string action { get; set; }
    public string detail { get; set; }
    public string user { get; set; }
    /// <summary>
    /// The class declares no other constructor, so this behaves like the default one and lets a
    /// serializer create empty instances.
    /// </summary>
    public AuditEntry() { }
    public string p { get; set; }
    public string h { get; set; }
    public string m { get; set; }
}

/// <summary>
/// Telefon/WhatsApp arama kaydı.
/// </summary>
public class CallLog
{
    public string id { get; set; }
    public string customerId { get; set; }
    public string time { get; set; }
    public string reason { get; set; }
    public string result { get; set; }
    public string note { get; set; }
}

/// <summary>
/// Biten/stokta olmayan ilaç takibi.
/// </summary>
public class Shortage
{
    public string id { get; set; }
    public string drug { get; set; }
    public string barcode { get; set; }
    public int stock { get; set; }
    public string added { get; set; }
    public string seen { get; set; }
    public string status { get; set; }
    public string done { get; set; }
}

/// <summary>
/// Çöp kutusundaki öğe.
/// </summary>
public class TrashItem
{
    public string id { get; set; }
    public string time { get; set; }
    public string kind { get; set; }
    public string title { get; set; }
    /// <summary>
    /// Bundles a customer together with lists of its `tx`, reminders, plans and `sozler` in one
    /// item.
    /// </summary>
    public Customer customer { get; set; }
    public List<Tx> tx { get; set; }
    public List<Reminder> reminders { get; set; }
    public List<Plan> plans { get; set; }
    public List<Soz> sozler { get; set; }
}

/// <summary>
/// Otomatik eşleştirme hareket defteri.
/// </summary>
public class AutoLog
{
    public string id { get; set; }
    public string time { get; set; }
    public string source { get; set; }
    public string customerId { get; set; }
    public string customerName { get; set; }
    public bool customerCreated { get; set; }
    public List<string> addedIds { get; set; } // bu kez eklenen ilaçlar
    public List<Reminder> before { get; set; } // hareket öncesi hali
    public bool undone { get; set; }
}

/// <summary>
/// Ana veritabanı.
/// </summary>
public class Db
{
    /// <summary>
    /// The store's collections; each one is typed to the record classes above, and entries link to
    /// customers through their `customerId` strings.
    /// </summary>
    public List<Customer> customers { get; set; }
    public List<Tx> tx { get; set; }
    public List<Reminder> reminders { get; set; }
    public List<TrashItem> trash { get; set; }
    public List<AutoLog> autoLog { get; set; }
    public List<Pending> pending { get; set; }
    public List<CallLog> calls { get; set; }
    public List<Expiry> expiry { get; set; }
    public List<Shortage> shortage { get; set; }
    public List<Staff> staff { get; set; }
    public Dictionary<string, string> stamps { get; set; }
    public List<Notice> notices { get; set; }
    public Dictionary<string, string> drugPrices { get; set; }
    public Dictionary<string, string> barcodes { get; set; } // barkod -> ilaç adı
    public List<AuditEntry> audit { get; set; }
    public List<string> auditGone { get; set; }
    public List<string> autoSent { get; set; }
    public List<Note> notes { get; set; }
    public List<Plan> plans { get; set; }
    public List<Soz> sozler { get; set; }
    public List<Gorev> gorevler { get; set; }
    public List<EmanetKod> emanetKodlar { get; set; }
    public Dictionary<string, string> zoeWords { get; set; }
    public string sealHead { get; set; }
    public string sealData { get; set; }
    public string sealTime { get; set; }
    public int sealV { get; set; }
    public int sealCount { get; set; }
    public Settings settings { get; set; }

    /// <summary>
    /// Creates most collections empty so a new store can be added to without null checks; `stamps`,
    /// `drugPrices`, `auditGone` and `zoeWords` are not set here and stay null until assigned.
    /// </summary>
    public Db()
    {
        customers = new List<Customer>();
        tx = new List<Tx>();
        reminders = new List<Reminder>();
        trash = new List<TrashItem>();
        autoLog = new List<AutoLog>();
        pending = new List<Pending>();
        calls = new List<CallLog>();
        expiry = new List<Expiry>();
        shortage = new List<Shortage>();
        staff = new List<Staff>();
        barcodes = new Dictionary<string, string>();
        audit = new List<AuditEntry>();
        autoSent = new List<string>();
        notes = new List<Note>();
        notices = new List<Notice>();
        plans = new List<Plan>();
        sozler = new List<Soz>();
        gorevler = new List<Gorev>();
        emanetKodlar = new List<EmanetKod>();
        // `overdueDays` starts at 30; every other setting keeps its type default (false, 0 or
        // null).
        settings = new Settings { overdueDays = 30 };
    }
}

/// <summary>
/// Diskteki şifreli sarmal: {enc,iter,salt,kp,kd,kds,kr,rsalt,data}.
/// </summary>
public class Envelope
{
    public string enc { get; set; }
    public int iter { get; set; }
    public string salt { get; set; }
    public string kp { get; set; }
    public string kd { get; set; }
    public Dictionary<string, string> kds { get; set; }
    public string rsalt { get; set; }
    public string kr { get; set; }
    public string data { get; set; }
}

/// <summary>
/// AES-256-CBC + HMAC-SHA256.
/// </summary>
static class Crypto
{
    /// <summary>
    /// Fills `n` bytes from the platform's cryptographic random generator; `Seal` uses it for a
    /// fresh 16-byte IV.
    /// </summary>
    public static byte[] Rand(int n)
    {
        byte[] b = new byte[n];
        using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(b);
        return b;
    }

    /// <summary>
    /// PBKDF2 through `Rfc2898DeriveBytes`, which uses HMAC-SHA1 with this constructor and throws
    /// if the salt is shorter than 8 bytes. It asks for 64 bytes because `Seal` and `Open` take
    /// bytes 0–31 as the AES key and bytes 32–63 as the HMAC key.
    /// </summary>
    public static byte[] PwKey(string pw, byte[] salt, int iter)
    {
        using (Rfc2898DeriveBytes pbkdf = new Rfc2898DeriveBytes(pw, salt, iter))
            return pbkdf.GetBytes(64);
    }

    // rastgele 16B IV + CBC + PKCS7, ardından HMAC(iv+ciphertext)
    public static byte[] Seal(byte[] key, byte[] plain)
    {
        // A new random IV on every call means sealing the same plaintext twice gives different
        // output. Output is 16 IV bytes, then ciphertext, then a 32-byte MAC. PKCS7 always adds
        // padding, so a 20-byte input becomes 32 cipher bytes and 80 bytes in all, and a 16-byte
        // input also becomes 32 cipher bytes.
        byte[] iv = Rand(16);
        byte[] c;
        using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider
        { KeySize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
        {
            // Takes the first 32 key bytes, so the key should be the 64 bytes `PwKey` returns; a
            // key under 32 bytes would give AES an invalid key length.
            aes.Key = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(key, 32));
            aes.IV = iv;
            using (ICryptoTransform enc = aes.CreateEncryptor())
                c = enc.TransformFinalBlock(plain, 0, plain.Length);
        }

        // The MAC is computed over the IV plus the ciphertext, so a changed IV is detected as
        // well.
        byte[] body = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(iv, c));
        byte[] mac;
        // The HMAC key is bytes 32–63; HMACSHA256 accepts a key of any length, so a short key here
        // raises no error of its own.
        using (HMACSHA256 h = new HMACSHA256(System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(key, 32), 32))))
            mac = h.ComputeHash(body);

        return System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(body, mac));
    }

    /// <summary>
    /// Reverses `Seal`: it checks the trailing MAC first and decrypts only if it matches, so
    /// wrong-key and altered data fail before any decryption.
    /// </summary>
    public static byte[] Open(byte[] key, byte[] blob)
    {
        // 64 is the smallest sealed size: a 16-byte IV, at least one 16-byte cipher block because
        // of PKCS7 padding, and a 32-byte MAC.
        if (blob.Length < 64)
            throw new CryptographicException("Bozuk veri");

        // Splits off the last 32 bytes as the stored MAC; everything before them is IV plus
        // ciphertext, exactly as `Seal` concatenated them.
        byte[] body = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(blob, blob.Length - 32));
        byte[] mac = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Skip(blob, blob.Length - 32));

        byte[] calc;
        using (HMACSHA256 h = new HMACSHA256(System.Linq.Enumerable.ToArray(
            System.Linq.Enumerable.Take(System.Linq.Enumerable.Skip(key, 32), 32))))
            calc = h.ComputeHash(body);

        // ORs together the XOR of every byte pair instead of stopping at the first mismatch, so
        // the loop takes the same time wherever the MACs differ.
        int diff = 0;
        for (int i = 0; i < 32; i++) diff |= calc[i] ^ mac[i];
        // A wrong password-derived key and corrupted data produce the same exception, because both
        // show up only as a MAC mismatch.
        if (diff != 0)
            throw new CryptographicException("Anahtar yanlış ya da veri bozuk");

        using (AesCryptoServiceProvider aes = new AesCryptoServiceProvider
        { KeySize = 256, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
        {
            aes.Key = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(key, 32));
            // The IV is the first 16 bytes of the body; the rest, from offset 16, is the
            // ciphertext passed to the decryptor.
            aes.IV = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(body, 16));
            using (ICryptoTransform dec = aes.CreateDecryptor())
                return dec.TransformFinalBlock(body, 16, body.Length - 16);
        }
    }
}

/// <summary>
/// Ortak klasöre erişimi süre sınırlı dener; ulaşılamazsa klasörü bir süre
/// "düşmüş" sayar ve uygulamayı bekletmez.
/// </summary>
static class ShareGate
{
    /// <summary>Klasör denemesi için en uzun bekleme süresi.</summary>
    public static int TimeoutMs = 1500;

    /// <summary>Düşerse ne kadar sonra yeniden denesin.</summary>
    public static int RetryMs = 120000;

    /// <summary>
    /// `down` is true after a failed or timed-out check. `probing` is true while a background
    /// re-check runs, so at most one re-check runs at a time.
    /// </summary>
    private static volatile bool down;
    private static volatile bool probing;
    /// <summary>
    /// The time of the last failure or of the last re-check start, measured in UTC; `Up` compares
    /// it with `RetryMs`.
    /// </summary>
    private static DateTime downAt;

    public static bool Down { get { return down; } }

    /// <summary>Klasöre şu an ulaşılıyor mu? Düşmüşse hemen cevap verir,
    /// süresi dolunca yeniden denemeye izin verir (tek deneme koşar).</summary>
    public static bool Up(string dir)
    {
        // When the folder is already marked down, the folder is touched only after `RetryMs` has
        // passed, and then only by one background thread.
        if (down)
        {
            // For example, if the folder was marked down at 10:00:00, every call before 10:02:00
            // (120000 ms later) returns false at once. A call also returns false while an earlier
            // re-check is still running.
            if (probing || (DateTime.UtcNow - downAt).TotalMilliseconds < RetryMs) return false;
            probing = true;
            // Moving `downAt` forward before the thread starts keeps the retry window measured
            // from this attempt.
            downAt = DateTime.UtcNow;
            // Copies `Probe` into a local, so the thread uses the delegate as it was when the call
            // began, even if `Probe` is reassigned later.
            Func<string, bool> again = Probe;
            Thread t = new Thread(delegate()
            {
                try
                {
                    // A successful re-check clears `down` for all callers and logs the recovery
                    // once. A failed or throwing one restarts the `RetryMs` window.
                    if (again(dir)) { down = false; Log.Info("Ortak klasöre yeniden ulaşıldı"); }
                    else downAt = DateTime.UtcNow;
                }
                catch { downAt = DateTime.UtcNow; }
                finally { probing = false; }
            }) { IsBackground = true, Name = "ortak-klasor-denemesi" };
            t.Start();
            // Waits only 150 ms. True means the re-check finished in time and cleared `down`. A
            // slower success still clears `down` for later calls, but this call returns false.
            return t.Join(150) && !down;
        }

        // Normal path: the check runs on a background thread, so a hung network path cannot block
        // the caller past `TimeoutMs` or keep the process alive.
        bool ok = false;
        Func<string, bool> probe = Probe;
        Thread th = new Thread(delegate()
        {
            // An exception thrown by a replaced `Probe` counts as unreachable instead of escaping
            // the thread.
            try { ok = probe(dir); }
            catch { ok = false; }
        }) { IsBackground = true, Name = "ortak-klasor-denemesi" };
        th.Start();
        // `ok` is read only together with `done`, so a check that has not finished within 1500 ms
        // counts as a failure whatever it later sets.
        bool done = th.Join(TimeoutMs);
        // Marking down here is what makes later calls take the fast path above instead of waiting
        // up to 1500 ms each time.
        if (!done || !ok) MarkDown(dir);
        return done && ok;
    }

    /// <summary>Dışarıdan işaretle — ör. klasöre okuma/yazma sırasında düşmüşse.</summary>
    public static void MarkDown(string dir)
    {
        // Logs only on the change from reachable to down, so repeated failures while down add no
        // further log lines.
        if (!down)
            Log.Info("Ortak klasöre ulaşılamıyor, " + RetryMs / 1000 + " sn sonra yeniden denenecek: " + dir);
        down = true;
        // Every call, even while already down, restarts the `RetryMs` window from now.
        downAt = DateTime.UtcNow;
    }

    /// <summary>
    /// A public static field so the check can be swapped out. The default `Directory.Exists`
    /// returns false for a missing or inaccessible path instead of throwing; a slow path is what
    /// the timeout in `Up` guards against.
    /// </summary>
    public static Func<string, bool> Probe = delegate(string p) { return Directory.Exists(p); };
}
