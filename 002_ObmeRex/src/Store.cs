/*
 * Stores the program's Db as a JSON file, either plain or inside an encrypted EVD2 envelope, and
 * keeps it in step with the copies other machines write into a shared folder. Static setup picks
 * the data folder, from a pointer file or the program folder, and the per-machine file name. Load
 * decodes that file and records BaseJson as the baseline. Save stamps changes against BaseJson,
 * seals the chain and writes through a temp file, either at once or on a writer thread. When the
 * shared folder cannot be written, changes go to a local outage file and Pending is set until
 * FlushPending or AbsorbOutage handles them. SyncOku and SyncUygula merge changed peer files with
 * Lww.Merge, and the remaining methods make backups and recover half-written saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using WinForms = System.Windows.Forms;

static class Store {
  public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

  /* Eski ad yalnız yeni ad bulunamadığında denenir ve yeni ada taşınır. */
  const string DataName = "ObmeRex-Veri";
  const string OldDataName = "veresiye-veri";
  public const string DataPattern = "ObmeRex-Veri*.json";
  public const string OldDataPattern = "veresiye-veri*.json";
  /// <summary>
  /// Returns the path under the current name, e.g. suffix "-PC1" gives "ObmeRex-Veri-PC1.json". If
  /// only the old-named file exists it is moved to the new name first. If that move throws, the old
  /// path is returned while it is still the only one present.
  /// </summary>
  static string Named(string dir, string suffix) {
    string f = Path.Combine(dir, DataName + suffix + ".json");
    string old = Path.Combine(dir, OldDataName + suffix + ".json");
    try { if (!File.Exists(f) && File.Exists(old)) File.Move(old, f); }
    catch { return File.Exists(old) && !File.Exists(f) ? old : f; }
    return f;
  }

  public static readonly string PointerFile = AppFiles.Get("veri-yeri.txt");
  public static readonly string DataDir = ResolveDataDir();
  public static readonly string MachineId = MachineIdOf();
  static string MachineIdOf() {
    // The environment variable wins, then Bag.KayitliAd, then the machine name. Any character
    // other than an ASCII letter, digit, '_' or '-' becomes '_', so "ECZ PC.1" gives "ECZ_PC_1"
    // and the id is safe inside a file name.
    string m = Environment.GetEnvironmentVariable("OBMEREX_MAKINE") ?? Bag.KayitliAd ?? Environment.MachineName;
    return System.Text.RegularExpressions.Regex.Replace(m, @"[^A-Za-z0-9_-]", "_");
  }
  /// <summary>
  /// Recomputes the id on every call rather than using the cached MachineId field.
  /// </summary>
  public static string SharedFileFor(string folder) { return Named(folder, "-" + MachineIdOf()); }

  /* Bu bilgisayar kendi kopyasıyla çalışır; aynı Ortak klasör altındaki diğer bilgisayarların
     kopyaları ayrı dosyalardır ve buradan birleştirilir. */
  static string ResolveDataDir() {
    try {
      // In LocalOnly mode a pointer is honoured only if it names another folder and
      // LanPath.Allowed accepts it. Otherwise this machine's copy from the pointed folder is
      // pulled into the local file when newer, the local one is first kept as a backup, and the
      // pointer is renamed so this runs once.
      if (AppInfo.LocalOnly) {
        if (File.Exists(PointerFile)) {
          string p2 = File.ReadAllText(PointerFile).Trim();
          if (p2.Length > 0 && !(p2.TrimEnd('\\')).Equals(Dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)
              && LanPath.Allowed(p2, out _)) return Secilen(p2);
          string legacy = null;
          if (p2.Length > 0) { try { legacy = SharedFileFor(p2); } catch { legacy = null; } }
          string local = Named(Dir, "");
          if (legacy != null && File.Exists(legacy)
              && (!File.Exists(local) || File.GetLastWriteTimeUtc(legacy) > File.GetLastWriteTimeUtc(local))) {
            if (File.Exists(local)) File.Copy(local, Path.Combine(Dir, "ObmeRex-Veri.ortak-oncesi.json"), true);
            File.Copy(legacy, local, true);
          }
          File.Move(PointerFile, PointerFile + ".kapali");
        }
        return Dir;
      }
      if (File.Exists(PointerFile)) {
        string p = File.ReadAllText(PointerFile).Trim();
        // Outside LocalOnly, any non-empty pointer naming a folder other than the program folder
        // is used. Trailing backslashes and letter case are ignored in the comparison.
        if (p.Length > 0 && !p.TrimEnd('\\').Equals(Dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase)) return Secilen(p);
      }
    } catch { }
    // Any exception while reading the pointer or copying also ends here, so a failure leaves the
    // data in the program folder.
    return Dir;
  }

  static string Secilen(string p) {
    try {
      // Only UNC paths are checked, and only when IkinciPc has an address stored. If
      // IkinciPc.Ulasilir accepts p it is kept, otherwise IkinciPc.Ulasilan's answer is used,
      // falling back to p when that is null or anything throws.
      if (p.StartsWith(@"\\") && IkinciPc.AdresOku(IkinciPc.AdresDosyasi) != null) {
        if (IkinciPc.Ulasilir(p, 1500)) return p;
        return IkinciPc.Ulasilan(p, 1500) ?? p;
      }
      return p;
    } catch { return p; }
  }

  /// <summary>
  /// Compares the strings by value, so any chosen folder other than Dir counts as shared mode.
  /// </summary>
  public static bool Shared { get { return DataDir != Dir; } }

  static System.Web.Script.Serialization.JavaScriptSerializer Ser() {
    return new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
  }

  public static Db Parse(string json) {
    // A null from the serializer becomes an empty Db. Each null collection below is then replaced
    // with an empty one so callers can iterate without null checks.
    var o = Ser().Deserialize<Db>(json) ?? new Db();
    if (o.customers == null) o.customers = new List<Customer>();
    if (o.tx == null) o.tx = new List<Tx>();
    if (o.reminders == null) o.reminders = new List<Reminder>();
    if (o.trash == null) o.trash = new List<TrashItem>();
    if (o.autoLog == null) o.autoLog = new List<AutoLog>();
    if (o.pending == null) o.pending = new List<Pending>();
    if (o.calls == null) o.calls = new List<CallLog>();
    if (o.barcodes == null) o.barcodes = new Dictionary<string, string>();
    if (o.shortage == null) o.shortage = new List<Shortage>();
    if (o.audit == null) o.audit = new List<AuditEntry>();
    if (o.autoSent == null) o.autoSent = new List<string>();
    if (o.expiry == null) o.expiry = new List<Expiry>();
    if (o.staff == null) o.staff = new List<Staff>();
    if (o.stamps == null) o.stamps = new Dictionary<string, string>();
    if (o.notices == null) o.notices = new List<Notice>();
    if (o.drugPrices == null) o.drugPrices = new Dictionary<string, string>();
    if (o.notes == null) o.notes = new List<Note>();
    if (o.plans == null) o.plans = new List<Plan>();
    if (o.sozler == null) o.sozler = new List<Soz>();
    if (o.gorevler == null) o.gorevler = new List<Gorev>();
    if (o.emanetKodlar == null) o.emanetKodlar = new List<EmanetKod>();
    foreach (var pl in o.plans) if (pl.items == null) pl.items = new List<PlanItem>();
    // Keeps only the newest 3000 entries by dropping from the front, e.g. 3200 entries lose the
    // first 200.
    if (o.autoSent.Count > 3000) o.autoSent.RemoveRange(0, o.autoSent.Count - 3000);
    if (o.auditGone == null) o.auditGone = new List<string>();
    // Take is lazy, so Chain.Forget must get the oldest entries before RemoveRange drops them.
    // With 5200 entries the first 200 are forgotten, then removed.
    if (o.audit.Count > 5000) { Chain.Forget(o, o.audit.Take(o.audit.Count - 5000)); o.audit.RemoveRange(0, o.audit.Count - 5000); }
    foreach (var r in o.reminders) if (r.history == null) r.history = new List<string>();
    var cut = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd HH:mm");
    // Times use the sortable "yyyy-MM-dd HH:mm" form, so an ordinal compare orders them by date.
    // An item from 31 days ago sorts before cut and is removed, and a null time counts as "" and
    // is always removed.
    o.trash.RemoveAll(delegate(TrashItem t) { return string.CompareOrdinal(t.time ?? "", cut) < 0; });
    if (o.autoLog.Count > 300) o.autoLog.RemoveRange(0, o.autoLog.Count - 300);
    if (o.settings == null) o.settings = new Settings();
    if (o.settings.overdueDays <= 0) o.settings.overdueDays = 30;
    // Empty strings replace nulls so later string handling of these transaction fields does not
    // need null checks.
    foreach (var t in o.tx) { if (t.created == null) t.created = ""; if (t.desc == null) t.desc = ""; if (t.rxNo == null) t.rxNo = ""; if (t.payMethod == null) t.payMethod = ""; }
    foreach (var r in o.reminders) {
      if (r.intervalDays <= 0) r.intervalDays = 30;
      if (r.reportEnd == null) r.reportEnd = "";
      if (r.note == null) r.note = "";
      // A reminder with no last date is treated as if done today, so its interval counts from the
      // day of loading.
      if (string.IsNullOrEmpty(r.lastDate)) r.lastDate = DateTime.Today.ToString("yyyy-MM-dd");
    }
    return o;
  }
  /// <summary>
  /// Output goes through Kanon.J, while Parse reads with JavaScriptSerializer. BaseJson and sonJson
  /// hold text in this form.
  /// </summary>
  public static string Serialize(Db d) { return Kanon.J(d); }

  /* EVD2: veri tek bir rastgele anahtarla şifrelenir; şifre ve kurtarma anahtarı yalnız bu anahtarı
     saran kabuklardır, ayrıca her bilgisayar anahtarı kendi DPAPI kabuğunda saklar. */
  const int Iter = 100000;
  /// <summary>
  /// 64 random bytes that encrypt the data itself; null means saves are plain JSON. The password
  /// and recovery key only wrap this key.
  /// </summary>
  public static byte[] Key;
  /// <summary>
  /// Salt and wrapped copy of Key for the password; recSalt and recWrapped below do the same for
  /// the recovery key.
  /// </summary>
  static byte[] pwSalt;
  static byte[] pwWrapped;
  static byte[] recSalt;
  static byte[] recWrapped;
  /// <summary>
  /// Set whenever the wrappers or key change, and cleared by Write after a successful save.
  /// </summary>
  static bool pwDirty;
  public static bool OpenedWithRecovery;
  /// <summary>
  /// The JSON last produced by Encode on this thread. Save's completion step uses it as the new
  /// BaseJson instead of serializing again, and clears it first so a stale value is never used.
  /// </summary>
  [ThreadStatic] static string sonJson;
  /// <summary>
  /// The Lww baseline taken from BaseJson. It is reused while its Kimlik is the very same string
  /// object as BaseJson.
  /// </summary>
  static Lww.Taban taban;

  public static bool HasRecovery { get { return recWrapped != null; } }
  /// <summary>
  /// Unlike MachineId, this ignores OBMEREX_MAKINE and includes the user name.
  /// </summary>
  static string MachineKey { get { return (Bag.KayitliAd ?? Environment.MachineName) + "|" + Environment.UserName; } }

  public static bool Encrypted { get { return Key != null; } }

  public static void SetPassword(string pw) {
    // An existing Key is kept, so only the password wrapper changes. Data and recovery/DPAPI
    // wrappers stay valid, and each call draws a fresh salt.
    if (Key == null) Key = Crypto.Rand(64);
    pwSalt = Crypto.Rand(16);
    pwWrapped = Crypto.Seal(Crypto.PwKey(pw, pwSalt, Iter), Key);
    pwDirty = true;
  }

  public static void ClearEncryption() {
    // With Key null the next Encode writes plain JSON, and all wrappers are discarded along with
    // it.
    Key = null;
    pwSalt = null; pwWrapped = null; recSalt = null; recWrapped = null;
    pwDirty = true;
  }

  /* Kurtarma anahtarı: harf-rakam, benzeyenler ayıklı; şifreyle aynı yineleme sayısıyla türetilir. */
  public static string NormRecovery(string s) {
    // Uppercases, strips everything but A–Z and 0–9, and requires exactly 24 characters. Then it
    // groups them, so "abcd efgh ijkl mnop qrst uvwx" becomes "ABCD-EFGH-IJKL-MNOP-QRST-UVWX".
    // Decode and Join use this to tell a recovery key from a password.
    string t = System.Text.RegularExpressions.Regex.Replace((s ?? "").ToUpperInvariant(), "[^A-Z0-9]", "");
    if (t.Length != 24) return null;                 /* 24 × 5 bit = 120 bit */
    return string.Join("-", Enumerable.Range(0, 6).Select(i => t.Substring(i * 4, 4)));
  }
  const string AnahtarKarakter = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";   /* 0/1/I/O yok */
  public static string CreateRecovery() {                            /* şifre kapalıysa null */
    if (Key == null) return null;
    var rs = Crypto.Rand(24);                                    /* kriptografik — Random değil */
    // The alphabet has 32 characters and 256 is a multiple of 32, so byte % 32 picks each
    // character with equal chance.
    string raw = new string(rs.Select(x => AnahtarKarakter[x % AnahtarKarakter.Length]).ToArray());
    string gosterilen = NormRecovery(raw);                       /* normalleştirme tek yerde */
    recSalt = Crypto.Rand(16);
    // The wrapper's key is derived from the hyphenated form, so typed input must pass through
    // NormRecovery before it can open kr.
    recWrapped = Crypto.Seal(Crypto.PwKey(gosterilen, recSalt, Iter), Key);
    pwDirty = true;
    return gosterilen;
  }

  public static bool IsEncryptedText(string text) {
    // Only the first 60 characters are searched, so a text counts as encrypted only if the enc
    // member appears at its very start. Texts of 200,000,000 characters or more are always treated
    // as plain.
    return text != null && text.Length < 200000000 && System.Text.RegularExpressions.Regex.IsMatch(text.Substring(0, Math.Min(60, text.Length)), "\"enc\"\\s*:\\s*\"EVD2\"");
  }

  /* Şifreleme kapalıysa düz JSON döner; açıksa EVD2 zarfı. */
  public static string Encode(Db d) {
    string json = Serialize(d);
    sonJson = json;
    if (Key == null) return json;
    // Key is re-protected with DPAPI for the current user on every save and filed under
    // MachineKey. The kds map thus collects one blob per machine and user that has saved, while kd
    // holds the writer's own blob.
    string kd = Convert.ToBase64String(ProtectedData.Protect(Key, null, DataProtectionScope.CurrentUser));
    machineKds[MachineKey] = kd;
    var e = new Envelope {
      enc = "EVD2", iter = Iter,
      salt = Convert.ToBase64String(pwSalt), kp = Convert.ToBase64String(pwWrapped), kd = kd,
      kds = new Dictionary<string, string>(machineKds),
      rsalt = recSalt == null ? null : Convert.ToBase64String(recSalt),
      kr = recWrapped == null ? null : Convert.ToBase64String(recWrapped),
      data = Convert.ToBase64String(Crypto.Seal(Key, Encoding.UTF8.GetBytes(json)))
    };
    return Ser().Serialize(e);
  }
  /// <summary>
  /// Plain text is just parsed. For an envelope the key is sought in this order: this machine's kds
  /// entry, then kd, then the password prompt.
  /// </summary>
  public static Db Decode(string text, Func<string> askPw, bool adopt) {
    if (!IsEncryptedText(text)) return Parse(text);
    var e = Ser().Deserialize<Envelope>(text);
    byte[] salt = Convert.FromBase64String(e.salt), wrapped = Convert.FromBase64String(e.kp);
    byte[] key = null;
    bool recUnlock = false;
    string mine;
    if (e.kds != null && e.kds.TryGetValue(MachineKey, out mine)) {
      try { key = ProtectedData.Unprotect(Convert.FromBase64String(mine), null, DataProtectionScope.CurrentUser); }
      catch { }
    }
    if (key == null) {
      try { key = ProtectedData.Unprotect(Convert.FromBase64String(e.kd), null, DataProtectionScope.CurrentUser); }
      catch { }
    }
    if (key == null) {
      // Up to five attempts; a null from askPw cancels at once. Input that normalizes to a
      // recovery key is tried against kr first, and on success continue ends the loop because key
      // is set. If it fails, the same input is tried as a password.
      for (int i = 0; i < 5 && key == null; i++) {
        string pw = askPw == null ? null : askPw();
        if (pw == null) throw new OperationCanceledException("Şifre girilmedi.");
        string rec = NormRecovery(pw);
        if (rec != null && !string.IsNullOrEmpty(e.kr)) {
          try {
            // A zero or missing iter in the file falls back to the current Iter so older envelopes
            // still open.
            key = Crypto.Open(Crypto.PwKey(rec, Convert.FromBase64String(e.rsalt), e.iter > 0 ? e.iter : Iter), Convert.FromBase64String(e.kr));
            recUnlock = true;
            continue;
          } catch (System.Security.Cryptography.CryptographicException) { }
        }
        try { key = Crypto.Open(Crypto.PwKey(pw, salt, e.iter > 0 ? e.iter : Iter), wrapped); }
        catch (System.Security.Cryptography.CryptographicException) {
          WinForms.MessageBox.Show("Şifre yanlış." + (string.IsNullOrEmpty(e.kr) ? "" : "\n\nŞifrenizi unuttuysanız kasadaki kâğıtta yazan KURTARMA ANAHTARINI şifre yerine yazabilirsiniz."), "ObmeRex", WinForms.MessageBoxButtons.OK, WinForms.MessageBoxIcon.Exclamation);
        }
      }
      if (key == null) throw new OperationCanceledException("Şifre doğrulanamadı.");
    }
    // The data is opened with whichever key was found, so a wrong key surfaces here rather than in
    // the lookup above.
    Db d = Parse(Encoding.UTF8.GetString(Crypto.Open(key, Convert.FromBase64String(e.data))));
    // Only with adopt does the file's key material replace the store's, so later Encode writes
    // with the same wrappers. Peer reads pass false and leave it alone.
    if (adopt) { Key = key; pwSalt = salt; pwWrapped = wrapped;
      recSalt = string.IsNullOrEmpty(e.rsalt) ? null : Convert.FromBase64String(e.rsalt);
      recWrapped = string.IsNullOrEmpty(e.kr) ? null : Convert.FromBase64String(e.kr);
      machineKds = e.kds != null ? new Dictionary<string, string>(e.kds) : new Dictionary<string, string>();
      if (recUnlock) OpenedWithRecovery = true;
    }
    return d;
  }

  public static readonly string LocalDataFile = Named(Dir, "");
  /// <summary>
  /// In shared mode each machine writes its own file, e.g. folder S:\Ortak and id PC1 give
  /// S:\Ortak\ObmeRex-Veri-PC1.json.
  /// </summary>
  public static readonly string DataFile = DataDir == Dir ? LocalDataFile : SharedFileFor(DataDir);
  public static readonly string BackupDir = Path.Combine(Dir, "Yedekler");
  public static string BaseJson;            /* diskten son okunan */
  static DateTime syncUtc;   /* son yazışta kaydedilen zaman + dosya boyu */
  /// <summary>
  /// -1 can never equal a real length, so ChangedOnDisk reports a change until MarkSynced has run
  /// once.
  /// </summary>
  static long syncLen = -1;
  /* Birleştirilen dosyaların son işlendiğindeki hali (dosya zamanı+boyu): dosya değişmediyse atla. */
  static readonly System.Collections.Generic.Dictionary<string, string> peerSeen = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  /* Farklı anahtarla şifreli dosyaların, şifre girilince öğrenilen anahtarları. */
  static readonly Dictionary<string, byte[]> foreignKeys = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Signature plus KeyTag for peer files that could not be decrypted. Such a file is retried only
  /// when the file or the current key changes.
  /// </summary>
  static readonly System.Collections.Generic.Dictionary<string, string> foreignSeen = new System.Collections.Generic.Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
  /// <summary>
  /// Peer files waiting for JoinKnown to merge them with a password.
  /// </summary>
  public static readonly System.Collections.Generic.HashSet<string> ForeignPeers = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);

  public static Db Load(Func<string> askPw) {
    string file = DataFile;
    // A sound temp file from an interrupted write is restored before anything is read.
    KurtarYarim(file);
    if (Shared && !File.Exists(file)) {
      // In shared mode with no own file yet, the newest peer file by write time becomes the
      // starting data.
      string enYeni = PeerFiles().OrderByDescending(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault();
      if (enYeni != null) file = enYeni;
    }
    if (!File.Exists(file)) {
      var bos = new Db();
      BaseJson = Serialize(bos);
      return bos;
    }
    Db d = Decode(File.ReadAllText(file, Encoding.UTF8), askPw, true);
    // A peer file used as the start is recorded, so the first sync does not merge it a second
    // time.
    if (file != DataFile) peerSeen[file] = Sig(file);
    // Records this machine's own file even when the data came from a peer; a missing file just
    // leaves the old values.
    MarkSynced();
    BaseJson = Serialize(d);
    return d;
  }

  static void MarkSynced() {
    try {
      var fi = new FileInfo(DataFile);
      syncUtc = fi.LastWriteTimeUtc;
      syncLen = fi.Length;
    } catch { }
  }

  public static bool ChangedOnDisk() {
    try {
      if (!File.Exists(DataFile)) return false;
      var fi = new FileInfo(DataFile);
      // Any difference in either write time or length counts as a change made outside this
      // process.
      return fi.LastWriteTimeUtc != syncUtc || fi.Length != syncLen;
    } catch { return false; }
  }

  static string Sig(string f) {
    try {
      var fi = new FileInfo(f);
      // Write-time ticks and length joined with '|'; an empty string when the file cannot be read.
      return fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
    } catch { return ""; }
  }

  public static List<string> PeerFiles() {
    var list = new List<string>();
    if (!Shared) return list;
    try {
      // Files of both name patterns are listed, duplicates are dropped case-insensitively, and
      // this machine's own file is excluded by full path. Any error yields the list gathered so
      // far.
      foreach (var f in Directory.GetFiles(DataDir, DataPattern).Concat(Directory.GetFiles(DataDir, OldDataPattern)).Distinct(StringComparer.OrdinalIgnoreCase))
        if (!string.Equals(Path.GetFullPath(f), Path.GetFullPath(DataFile), StringComparison.OrdinalIgnoreCase)) list.Add(f);
    } catch { }
    return list;
  }

  /// <summary>
  /// The identity hash of the Key array object, not of its bytes. It changes whenever Key is
  /// replaced, which makes foreignSeen retry files after a new key arrives; "-" means unencrypted.
  /// </summary>
  static string KeyTag { get { return Key == null ? "-" : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Key).ToString(); } }

  /// <summary>
  /// dosyaKilit serializes the actual file writes. kuyrukKilit guards siradaki and yaziyor and is
  /// also the monitor Bekle waits on.
  /// </summary>
  static readonly object dosyaKilit = new object();
  static readonly object kuyrukKilit = new object();

  /// <summary>
  /// Kept in the program folder, not the shared one, so it can be written while the share is down.
  /// </summary>
  public static readonly string OutageFile = Path.Combine(Dir, "ObmeRex-Veri.ag-kesintisi.json");

  /// <summary>
  /// Snapshots copy the live collections, so SyncOku reads only copies and only SyncUygula updates
  /// peerSeen, foreignSeen and ForeignPeers.
  /// </summary>
  public class SyncDurum { public Dictionary<string, string> Seen; public Dictionary<string, string> ForeignSeen; public HashSet<string> Foreign; public string KeyTag; }
  public class Okunan { public string File, Sig, Ftag; public Db Theirs; public Dictionary<string, string> Kds; public Exception Hata; }

  public static SyncDurum SyncDurumu() {
    return new SyncDurum { Seen = new Dictionary<string, string>(peerSeen, StringComparer.OrdinalIgnoreCase),
      ForeignSeen = new Dictionary<string, string>(foreignSeen, StringComparer.OrdinalIgnoreCase),
      Foreign = new HashSet<string>(ForeignPeers, StringComparer.OrdinalIgnoreCase), KeyTag = KeyTag };
  }

  /* Diğer bilgisayarların değişen dosyalarını okur. Okunurken boyu değişen dosya atlanır;
     bir sonraki taramada işlenir. */
  public static List<Okunan> SyncOku(SyncDurum s) {
    var sonuc = new List<Okunan>();
    if (!Shared) return sonuc;
    foreach (var file in PeerFiles()) {
      string sig = Sig(file);
      // Skip a file whose signature matches the one recorded when it was last merged.
      string eski; if (s.Seen.TryGetValue(file, out eski) && eski == sig) continue;
      string ftag = sig + "|" + s.KeyTag;        /* anahtar da imzaya eklenir */
      // A file already known to be under another key is skipped until its contents or the current
      // key change.
      if (s.Foreign.Contains(file) && s.ForeignSeen.TryGetValue(file, out eski) && eski == ftag) continue;
      var o = new Okunan { File = file, Sig = sig, Ftag = ftag };
      try {
        // The length is read twice 150 ms apart. A file still growing is left out of the result
        // entirely, so the next scan picks it up.
        long l1 = new FileInfo(file).Length; System.Threading.Thread.Sleep(150);
        if (new FileInfo(file).Length != l1) continue;
        // Exceptions are stored in the result rather than thrown, so one bad peer does not stop
        // the others.
        o.Theirs = ReadOtherKds(file, out o.Kds);
      } catch (Exception ex) { o.Hata = ex; }
      sonuc.Add(o);
    }
    return sonuc;
  }

  /* Okunanları kümeye uygular; kümeyi değiştirdiyse true döner. */
  public static bool SyncUygula(Db d, List<Okunan> okunan) {
    if (!Shared || okunan == null) return false;
    bool changed = false;
    foreach (var o in okunan) {
      string file = o.File;
      if (o.Hata == null) {
        // On success the peer's DPAPI blobs are adopted, its data merged and its signature
        // recorded.
        BenimseKds(o.Kds);            /* diğer bilgisayarın sözlüğüyle genişlet */
        if (Lww.Merge(d, o.Theirs)) changed = true;
        peerSeen[file] = o.Sig;
        ForeignPeers.Remove(file);
      } else if (o.Hata is System.Security.Cryptography.CryptographicException || o.Hata is OperationCanceledException) {
        /* Farklı anahtarla şifreli: şifre girilince ayrıca birleştirilir. */
        foreignSeen[file] = o.Ftag;
        if (ForeignPeers.Add(file)) Log.Info("Diğer bilgisayarın verisi farklı anahtarla şifreli, şifre ile birleştirilecek: " + Path.GetFileName(file));
      } else if (!(o.Hata is IOException) || DataDir.StartsWith(@"\\")) {
        Log.Error("Diğer bilgisayarın verisi okunamadı: " + Path.GetFileName(file), o.Hata);
      }
    }
    // A merge is written with arka true, so it goes to the writer thread when ArkaYaz is set.
    if (changed) { MergeCount++; WriteSealed(d, true); BaseJson = Serialize(d); }
    return changed;
  }
  public static int MergeCount;

  public static bool ArkaYaz;
  public static int TestYazmaMs;
  public static event Action<Exception> ArkaHata;
  public static event Action ArkaKesinti;   /* ortak klasöre yazılamadı, değişiklik bu bilgisayarda saklandı */

  /// <summary>
  /// Retention counts, applied with floors of 7, 3 and 7 copies in the backup methods.
  /// </summary>
  public static int DailyKeep = 90;
  public static int HourlyKeep = 24;
  public static int SecondKeep = 60;
  public static readonly string HourlyDir = Path.Combine(BackupDir, "saatlik");

  /// <summary>
  /// Pre-encoded text plus the chain head and count taken when it was prepared, so Chain.Anchor
  /// records the state actually written.
  /// </summary>
  class YazIs { public string Metin; public string Head; public int Count; }
  static YazIs siradaki;
  static bool yaziyor;
  public static volatile bool Pending;   /* ortak klasöre ulaşılamıyor: kayıtlar bu bilgisayarda tutuluyor */

  static YazIs Hazirla(Db d) {
    return new YazIs { Metin = Encode(d), Head = d.sealHead, Count = d.sealCount };
  }

  static void WriteSealed(Db d) { WriteSealed(d, false); }
  static void WriteSealed(Db d, bool arka) {
    try { Chain.Seal(d); } catch (Exception ex) { Log.Error("Zincir mührü", ex); }
    var y = Hazirla(d);
    if (arka && ArkaYaz) { Kuyruk(y); return; }
    Bekle();
    DosyayaYaz(y);
  }

  /* Kuyruğa verilen sonuncusu arka iş parçacığında yazılır. */
  static void Kuyruk(YazIs y) {
    // A newer job replaces any job not yet written, so only the latest snapshot reaches disk. A
    // thread starts only when none is running. It is not a background thread, so the process stays
    // alive until the queue is empty.
    lock (kuyrukKilit) { siradaki = y; if (yaziyor) return; yaziyor = true; }
    new System.Threading.Thread(Yazici) { IsBackground = false, Name = "kayit-yazici" }.Start();
  }
  static void Yazici() {
    while (true) {
      YazIs y;
      // With nothing queued the flag is cleared under the lock and PulseAll wakes every Bekle
      // caller.
      lock (kuyrukKilit) { y = siradaki; siradaki = null; if (y == null) { yaziyor = false; System.Threading.Monitor.PulseAll(kuyrukKilit); return; } }
      try { DosyayaYaz(y); if (Pending) ClearOutage(); }
      catch (Exception ex) {
        // Only IO or access errors in shared mode go to the outage file and raise ArkaKesinti. If
        // writing that file fails too, its exception is reported through ArkaHata instead.
        if (Shared && YazmaSorunu(ex)) {
          Log.Error("Ortak klasöre yazılamadı, değişiklik bu bilgisayarda saklandı", ex);
          ShareGate.MarkDown(DataDir);
          try { WriteOutageMetin(y.Metin); var k = ArkaKesinti; if (k != null) k(); continue; }
          catch (Exception ex2) { ex = ex2; }
        }
        Log.Error("Kayıt (arka planda)", ex);
        var a = ArkaHata;
        // Handler exceptions are swallowed so the writer loop keeps running.
        if (a != null) { try { a(ex); } catch { } }
      }
    }
  }
  /* Arka planda süren yazma bitene dek bekler. */
  public static void Bekle() {
    // Monitor.Wait releases kuyrukKilit while waiting, so the writer can take it and signal.
    lock (kuyrukKilit) { while (yaziyor) System.Threading.Monitor.Wait(kuyrukKilit); }
  }

  static void DosyayaYaz(YazIs y) {
    lock (dosyaKilit) {
      if (TestYazmaMs > 0) System.Threading.Thread.Sleep(TestYazmaMs);
      int deneme = 0;
      while (true) {
        try { Write(y.Metin); break; }
        catch (IOException) {
          // Retries happen only for a shared folder that is not a UNC path. The counter rethrows
          // on the fifth failure, giving five attempts 80 ms apart; local or UNC failures rethrow
          // at once.
          if (!Shared || DataDir.StartsWith(@"\\") || deneme >= 4) throw;
          System.Threading.Thread.Sleep(80);
        }
        deneme++;
      }
      // The chain anchor moves only after a successful write, inside the same lock.
      Chain.Anchor(y.Head, y.Count);
    }
  }

  public static bool SyncFromDisk(Db d) {
    return SyncUygula(d, SyncOku(SyncDurumu()));
  }

  /// <summary>
  /// Base64 DPAPI blobs of Key keyed by MachineKey. Encode adds this machine's entry and BenimseKds
  /// adds peers' entries.
  /// </summary>
  static Dictionary<string, string> machineKds = new Dictionary<string, string>();

  static Db ReadOther(string file) {
    Dictionary<string, string> kds;
    Db d = ReadOtherKds(file, out kds);
    BenimseKds(kds);
    return d;
  }

  /* Diğer bilgisayarların DPAPI kabuklarını sözlüğe katar; bu bilgisayarınki korunur. */
  static void BenimseKds(Dictionary<string, string> kds) {
    if (kds == null) return;
    foreach (var kv in kds) if (kv.Key != MachineKey) machineKds[kv.Key] = kv.Value;
  }

  static Db ReadOtherKds(string file, out Dictionary<string, string> kds) {
    kds = null;
    string text = File.ReadAllText(file, Encoding.UTF8);
    if (!IsEncryptedText(text)) return Parse(text);
    // Without a key the envelope can only open through a DPAPI blob; with no prompt, failure
    // throws OperationCanceledException.
    if (Key == null) return Decode(text, null, false);
    var e = Ser().Deserialize<Envelope>(text);
    var data = Convert.FromBase64String(e.data);
    byte[] other;
    string pt;
    try { pt = Encoding.UTF8.GetString(Crypto.Open(Key, data)); }
    catch (System.Security.Cryptography.CryptographicException) {
      // If the own key fails, a key that Join learned for this file is tried. Without one the
      // CryptographicException is rethrown so the caller marks the file foreign.
      lock (foreignKeys) { if (!foreignKeys.TryGetValue(file, out other)) throw; }
      return Parse(Encoding.UTF8.GetString(Crypto.Open(other, data)));
    }
    // Peer blobs are passed on only when the file opened with the own key.
    if (e.kds != null) kds = new Dictionary<string, string>(e.kds);
    return Parse(pt);
  }

  public static void JoinPeer(Db d, string file, string pw) {
    // kural false makes Join always adopt the other file's key.
    Join(d, file, pw, false);
  }

  /* Farklı anahtarla şifreli dosyaları girilen şifreyle birleştirir. */
  public static int JoinKnown(Db d, string pw) {
    if (string.IsNullOrEmpty(pw)) return 0;
    int ok = 0;
    foreach (var file in ForeignPeers.ToList()) {
      try {
        if (!File.Exists(file)) { ForeignPeers.Remove(file); continue; }
        // A wrong password throws CryptographicException and is skipped quietly; other errors are
        // logged and the loop continues.
        Join(d, file, pw, true);
        ok++;
      } catch (System.Security.Cryptography.CryptographicException) {
      } catch (Exception ex) { Log.Error("İki bilgisayarı birleştirme", ex); }
    }
    if (ok > 0) Log.Info("Diğer bilgisayarla eczane şifresiyle birleştirildi (" + ok + ")");
    return ok;
  }

  static void Join(Db d, string file, string pw, bool kural) {
    string text = File.ReadAllText(file, Encoding.UTF8);
    var e = Ser().Deserialize<Envelope>(text);
    byte[] salt = Convert.FromBase64String(e.salt), wrapped = Convert.FromBase64String(e.kp), otherKey;
    // Input shaped like a recovery key opens kr when the file has one; otherwise it is used as the
    // password.
    string rec = NormRecovery(pw);
    if (rec != null && !string.IsNullOrEmpty(e.kr)) {
      otherKey = Crypto.Open(Crypto.PwKey(rec, Convert.FromBase64String(e.rsalt), e.iter > 0 ? e.iter : Iter), Convert.FromBase64String(e.kr));
    } else {
      otherKey = Crypto.Open(Crypto.PwKey(pw, salt, e.iter > 0 ? e.iter : Iter), wrapped);
    }
    Db o = Parse(Encoding.UTF8.GetString(Crypto.Open(otherKey, Convert.FromBase64String(e.data))));
    // The kp strings decide which key survives: each side keeps its own when the other's kp sorts
    // equal or later. So if A's kp sorts before B's, A keeps its key and B adopts A's, and both
    // end on one key.
    if (kural && Key != null && string.CompareOrdinal(e.kp, Convert.ToBase64String(pwWrapped)) >= 0) {
      /* Kendi anahtarımız kalır; diğer dosyanın anahtarı yalnız okumak için saklanır. */
      lock (foreignKeys) { foreignKeys[file] = otherKey; }
      Lww.Merge(d, o); peerSeen[file] = Sig(file); ForeignPeers.Remove(file); MergeCount++;
      WriteSealed(d);
      BaseJson = Serialize(d);
      MarkSynced();
      return;
    }
    /* Diğer dosyanın anahtarı benimsenir. */
    Key = otherKey; pwSalt = salt; pwWrapped = wrapped;
    recSalt = string.IsNullOrEmpty(e.rsalt) ? null : Convert.FromBase64String(e.rsalt);
    recWrapped = string.IsNullOrEmpty(e.kr) ? null : Convert.FromBase64String(e.kr);
    machineKds = e.kds != null ? new Dictionary<string, string>(e.kds) : new Dictionary<string, string>();
    // The own entry held a blob of the old key, so it is dropped; the next Encode adds a fresh
    // one.
    machineKds.Remove(MachineKey);
    pwDirty = true;
    /* Bu bilgisayarın verisi boşsa diğer dosya olduğu gibi alınır. */
    bool bosDosya = d.customers.Count == 0 && d.tx.Count == 0 && d.reminders.Count == 0 && d.pending.Count == 0;
    // When this machine has no customers, transactions, reminders or pending items, every readable
    // and writable Db property is copied from the other file instead of merged.
    if (bosDosya) { foreach (var pr in typeof(Db).GetProperties()) if (pr.CanRead && pr.CanWrite) pr.SetValue(d, pr.GetValue(o, null), null); }
    else Lww.Merge(d, o);
    peerSeen[file] = Sig(file); ForeignPeers.Remove(file);
    MergeCount++;
    WriteSealed(d);
    BaseJson = Serialize(d);
    MarkSynced();
  }

  public static void Save(Db d) {
    // In demo mode nothing is written and BaseJson stays unchanged.
    if (AppInfo.Demo) return;
    Lww.Taban yeniTaban = null;
    sonJson = null;
    // Changes are stamped against the last disk baseline, reusing taban when it belongs to the
    // current BaseJson string. A stamping failure is logged and the save still goes ahead.
    try { yeniTaban = Lww.Damgala(d, BaseJson == null ? null : (taban != null && object.ReferenceEquals(taban.Kimlik, BaseJson) ? taban : Lww.Cikar(Parse(BaseJson)))); }
    catch (Exception ex) { Log.Error("Değişiklik damgası", ex); }
    // Runs after a write, queueing or outage save, making the written JSON the new baseline and
    // keeping the taban that belongs to it.
    Action sonra = () => { BaseJson = sonJson ?? Serialize(d); if (yeniTaban != null) yeniTaban.Kimlik = BaseJson; taban = yeniTaban; sonJson = null; };
    try { Chain.Seal(d); } catch (Exception ex) { Log.Error("Zincir mührü", ex); }
    // With the share already marked down, any queued write finishes first, then the data goes
    // straight to the outage file.
    if (Shared && !ShareGate.Up(DataDir)) {
      Store.Bekle();
      WriteOutage(d);
      sonra();
      return;
    }
    var y = Hazirla(d);
    // In background mode BaseJson moves forward before the file is actually written.
    if (ArkaYaz) { Kuyruk(y); sonra(); return; }
    try { Store.Bekle(); DosyayaYaz(y); }
    catch (Exception ex) {
      /* Ortak klasöre yazılamazsa değişiklik bu bilgisayarda saklanır. */
      if (!Shared || !YazmaSorunu(ex)) throw;
      Log.Error("Ortak klasöre yazılamadı, değişiklik bu bilgisayarda saklandı", ex);
      ShareGate.MarkDown(DataDir);
      WriteOutage(d);
      sonra();
      return;
    }
    sonra();
    if (Pending) ClearOutage();
  }

  static void WriteOutage(Db d) { WriteOutageMetin(Encode(d)); }
  static void WriteOutageMetin(string metin) {
    string tmp = OutageFile + ".tmp";
    // Writes to a temp file, deletes the old file, then moves the temp into place, so Pending is
    // set only once the new outage file exists.
    File.WriteAllText(tmp, metin, new UTF8Encoding(false));
    if (File.Exists(OutageFile)) File.Delete(OutageFile);
    File.Move(tmp, OutageFile);
    Pending = true;
  }
  static void ClearOutage() { Pending = false; try { if (File.Exists(OutageFile)) File.Delete(OutageFile); } catch (Exception ex) { Log.Error("Kesinti dosyası", ex); } }

  public static bool FlushPending(Db d) {
    // Works only while changes are pending, in shared mode, with the share reported up. It writes
    // the full current Db, which already holds the outage changes.
    if (!Pending || !Shared || !ShareGate.Up(DataDir)) return false;
    try { WriteSealed(d); }
    catch (Exception ex) {
      if (!YazmaSorunu(ex)) throw;
      Log.Error("Bekleyen değişiklik ortak klasöre yazılamadı", ex);
      ShareGate.MarkDown(DataDir);
      return false;
    }
    BaseJson = Serialize(d);
    ClearOutage();
    Log.Info("Ortak klasöre ulaşıldı, bekleyen değişiklikler aktarıldı");
    return true;
  }

  public static bool AbsorbOutage(Db d) {
    if (!Shared || !File.Exists(OutageFile)) return false;
    Db o;
    try { o = ReadOther(OutageFile); }
    catch (System.Security.Cryptography.CryptographicException) { o = Decode(File.ReadAllText(OutageFile, Encoding.UTF8), null, false); }
    Lww.Merge(d, o);
    WriteSealed(d);
    BaseJson = Serialize(d);
    // The renamed file keeps a timestamp and is never found as OutageFile again, so it is absorbed
    // only once.
    File.Move(OutageFile, OutageFile + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".alindi");
    Pending = false;
    Log.Info("Ağ kesintisi sırasında saklanan değişiklikler ortak veriye katıldı");
    return true;
  }

  static bool YazmaSorunu(Exception ex) { return ex is IOException || ex is UnauthorizedAccessException; }

  public static int EncryptOldBackups(string dir2) {
    // Without a key nothing is encrypted and 0 is returned.
    if (Key == null) return 0;
    int n = 0;
    var dirs = new List<string> { BackupDir };
    if (!string.IsNullOrEmpty(dir2)) dirs.Add(System.IO.Path.Combine(dir2, "EczaneVeresiyeYedek"));
    foreach (var dir in dirs) {
      if (!Directory.Exists(dir)) continue;
      // Searches subfolders too, so hourly copies are included. Encrypted files are skipped and
      // per-file errors ignored; Encode also refreshes this machine's kds entry.
      foreach (var f in Directory.GetFiles(dir, "*.json", SearchOption.AllDirectories)) {
        try {
          string txt = File.ReadAllText(f, Encoding.UTF8);
          if (IsEncryptedText(txt)) continue;
          Db d = Parse(txt);
          DateTime keep = File.GetLastWriteTime(f);
          File.WriteAllText(f, Encode(d), new UTF8Encoding(false));
          File.SetLastWriteTime(f, keep);      /* yedeğin tarihi korunur */
          n++;
        } catch { }
      }
    }
    return n;
  }

  public static void DailyBackup() {
    if (AppInfo.Demo) return;
    if (!File.Exists(DataFile)) return;
    Directory.CreateDirectory(BackupDir);
    string stamp = DateTime.Now.ToString("yyyy-MM-dd");
    string dst = Path.Combine(BackupDir, "otomatik-" + stamp + ".json");
    // At most one copy per calendar day, and an existing copy for the day is never overwritten.
    if (!File.Exists(dst)) File.Copy(DataFile, dst);
    /* Dosya adı tarihleri YYYY-AA-GG: ad sırası = tarih sırası. */
    foreach (string f in Directory.GetFiles(BackupDir, "otomatik-*.json").OrderByDescending(x => x).Skip(Math.Max(7, DailyKeep)))
      try { File.Delete(f); } catch { }
  }

  public static string HourlyBackup() {
    if (!File.Exists(DataFile)) return null;
    Directory.CreateDirectory(HourlyDir);
    string son = Directory.GetFiles(HourlyDir, "saatlik-*.json").OrderByDescending(x => x).FirstOrDefault();
    // A copy is made only when the data file is newer than the latest hourly copy; null means
    // nothing was copied.
    if (son != null && File.GetLastWriteTimeUtc(DataFile) <= File.GetLastWriteTimeUtc(son)) return null;
    string dst = Path.Combine(HourlyDir, "saatlik-" + DateTime.Now.ToString("yyyy-MM-dd_HH-mm") + ".json");
    File.Copy(DataFile, dst, true);
    foreach (string f in Directory.GetFiles(HourlyDir, "saatlik-*.json").OrderByDescending(x => x).Skip(Math.Max(3, HourlyKeep)))
      try { File.Delete(f); } catch { }
    return dst;
  }

  /* İkinci hedef (USB bellek ya da başka disk); hata metni döner, başarıda null. */
  public static string SecondaryCopy(string dir2) {
    try {
      if (!File.Exists(DataFile)) return null;
      // A missing drive root, e.g. a removed USB stick, returns a message instead of throwing.
      if (!Directory.Exists(Path.GetPathRoot(dir2) ?? dir2)) return "Sürücü bulunamadı (USB bellek takılı mı?)";
      string dir = Path.Combine(dir2, "EczaneVeresiyeYedek");
      Directory.CreateDirectory(dir);
      string dst = Path.Combine(dir, "veresiye-" + DateTime.Now.ToString("yyyy-MM-dd") + ".json");
      string tmp = dst + ".tmp";
      // The copy goes to a temp name and replaces the day's file only once complete, so a failed
      // copy leaves the old one intact.
      File.Copy(DataFile, tmp, true);
      if (File.Exists(dst)) File.Delete(dst);
      File.Move(tmp, dst);
      foreach (string f in Directory.GetFiles(dir, "veresiye-*.json").OrderByDescending(x => x).Skip(Math.Max(7, SecondKeep)))
        try { File.Delete(f); } catch { }
      return null;
    } catch (Exception ex) { return ex.Message; }
  }

  /* Yarıda kalmış bir yazmanın geçici dosyasından sağlam olanı geri alır. */
  public static string KurtarYarim(string file) {
    try {
      string dir = Path.GetDirectoryName(file), name = Path.GetFileName(file);
      if (!Directory.Exists(dir)) return null;
      var kal = Directory.GetFiles(dir, name + "~RF*.TMP").Concat(new[] { file + ".tmp" }.Where(File.Exists)).ToList();
      if (kal.Count == 0) return null;
      if (File.Exists(file) && Saglam(file)) return null;   /* orijinal sağlam */
      // The newest sound candidate wins. A broken original is kept under a timestamped ".bozuk"
      // name, and every candidate is renamed with a timestamped ".alindi" suffix.
      foreach (string c in kal.OrderByDescending(x => File.GetLastWriteTimeUtc(x)))
        if (Saglam(c)) {
          if (File.Exists(file)) File.Move(file, file + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".bozuk");
          File.Copy(c, file);
          foreach (var e in kal) try { File.Move(e, e + "." + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".alindi"); } catch { }
          Log.Info("Yarıda kalan kayıt kurtarıldı (" + Path.GetFileName(c) + ")");
          return Path.GetFileName(c);
        }
    } catch (Exception ex) { Log.Error("Yarıda kalan kaydı kurtarma", ex); }
    return null;
  }

  static bool Saglam(string f) {
    try {
      string txt = File.ReadAllText(f, Encoding.UTF8);
      if (txt.Trim().Length < 2) return false;
      // Plain text must deserialize with a non-null customer list. Raw deserialization is used
      // because Parse would fill a missing list and hide the damage.
      if (!IsEncryptedText(txt)) { var d = Ser().Deserialize<Db>(txt); return d != null && d.customers != null; }
      var e = Ser().Deserialize<Envelope>(txt);
      // For envelopes only the structure is checked: data and kp present and data longer than 32
      // bytes. Nothing is decrypted.
      return e != null && !string.IsNullOrEmpty(e.data) && !string.IsNullOrEmpty(e.kp) && Convert.FromBase64String(e.data).Length > 32;
    } catch { return false; }
  }

  [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
  static extern bool MoveFileEx(string from, string to, int flags);

  static void Write(string metin) {
    string tmp = DataFile + ".tmp";
    // FileShare.None and Flush(true) put the full bytes on disk before the rename, so a crash
    // leaves either the old file or a complete temp file.
    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) {
      byte[] bytes = new UTF8Encoding(false).GetBytes(metin);
      fs.Write(bytes, 0, bytes.Length);
      fs.Flush(true);   /* FlushFileBuffers */
    }
    if (File.Exists(DataFile)) {
      // Flags 1 and 8 replace the target and wait until the move is written. If MoveFileEx fails,
      // File.Replace is tried; if that throws an IO or access error, copy and delete are used.
      if (!MoveFileEx(tmp, DataFile, /*MOVEFILE_REPLACE_EXISTING*/ 1 | /*MOVEFILE_WRITE_THROUGH*/ 8)) {
        try { File.Replace(tmp, DataFile, null); }
        catch (Exception ex) { if (!YazmaSorunu(ex)) throw; File.Copy(tmp, DataFile, true); File.Delete(tmp); }
      }
    } else File.Move(tmp, DataFile);
    pwDirty = false;
    // Recording the new time and length keeps this process's own write from showing up in
    // ChangedOnDisk.
    MarkSynced();
  }

  public static bool VerifyFile(string path, out string info) {
    try {
      string txt = File.ReadAllText(path, Encoding.UTF8);
      Db d;
      if (IsEncryptedText(txt)) {
        // Only the current Key is tried, with no prompt or DPAPI lookup.
        if (Key == null) { info = "şifreli ama anahtar yok"; return false; }
        var e = Ser().Deserialize<Envelope>(txt);
        d = Parse(Encoding.UTF8.GetString(Crypto.Open(Key, Convert.FromBase64String(e.data))));
      } else d = Parse(txt);
      // On success info gives patient, transaction and reminder counts; on failure it names the
      // kind of error.
      info = d.customers.Count + " hasta, " + d.tx.Count + " işlem, " + d.reminders.Count + " hatırlatma";
      return true;
    } catch (Exception ex) {
      info = ex is System.Security.Cryptography.CryptographicException ? "anahtar uymuyor ya da dosya bozuk"
           : ex is IOException ? "dosya okunamadı" : "dosya bozuk (" + ex.GetType().Name + ")";
      return false;
    }
  }
}
