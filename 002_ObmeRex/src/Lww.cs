/*
 * Tracks per-item last-writer-wins stamps in Db.stamps and uses them to merge another copy of the
 * data into this one. Cikar takes a Taban snapshot of canonical JSON strings. Damgala compares the
 * current Db with such a snapshot, stamps each new, changed or deleted item, shared setting and
 * barcode, and returns a fresh snapshot for the next call. Merge walks the same keys, taking the
 * other side's value when its stamp compares higher ordinally, and unions the audit, auditGone and
 * autoSent lists.
 */
using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Media;

// Alan-düzeyi LWW: Db'deki her id'li listenin her öğesi ayrı damga alır
// ("<liste>:<id>"); settings alanlarının her biri ("settings.<anahtar>") ve
// barkodlar ("barcodes:<anahtar>") da. Yalnız tabandan farklı olanlar damgalanır;
// silinen öğeler "|D" ile biten silme damgası alır.
static class Lww {
    static readonly JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
    static string J(object o) { return Kanon.J(o); }
    // Bilgisayar-başına ayarlar (Local): paylaşımlıya HİÇ eklenmez, damga almaz.
    static readonly HashSet<string> LocalSettings = new HashSet<string> {
        "backupDir2","backup2LastOk","usbLastOk","hMedulaOk","hBotanikOk","hBotanikSeen",
        "hMedulaSeen","backupTestLast","backupTestResult","backupTestOk","syncOff","syncSeconds" };
    // Id'li diziler (Db alan adıyla anahtarlanır).
    static IEnumerable<PropertyInfo> IdLists() {
        // Yields only Db properties of type List<T> whose T has an "id" property; these are the
        // lists stamped per item.
        foreach (var pr in typeof(Db).GetProperties())
            if (pr.PropertyType.IsGenericType && pr.PropertyType.GetGenericTypeDefinition() == typeof(List<>)
                && Kanon.Id(pr.PropertyType.GetGenericArguments()[0]) != null) yield return pr;
    }
    /// <summary>
    /// Returns null for items without an id or with a non-string id, and such items are skipped
    /// everywhere.
    /// </summary>
    static string IdOf(object o) { var id = Kanon.Id(o.GetType()); return id == null ? null : id.GetValue(o, null) as string; }
    /// <summary>
    /// Snapshot keyed by list name, then by id, holding each item's canonical JSON so that later
    /// diffs are plain string comparisons.
    /// </summary>
    public class Taban {
        public string Kimlik;
        public Dictionary<string, Dictionary<string, string>> Kayit = new Dictionary<string, Dictionary<string, string>>();
        public Dictionary<string, string> Ayar;     // paylaşılan settings alanlarının kanonik hâli
        public Dictionary<string, string> Barkod;   // barkodların kopyası
    }
    /// <summary>
    /// Builds a snapshot without touching stamps; Stamp passes it to Damgala as the base.
    /// </summary>
    public static Taban Cikar(Db b) {
        var t = new Taban();
        foreach (var pr in IdLists()) {
            var l = (IList)pr.GetValue(b, null);
            if (l == null) continue;
            var map = t.Kayit[pr.Name] = new Dictionary<string, string>();
            foreach (var o in l) { var id = IdOf(o); if (id != null) map[id] = J(o); }
        }
        AyarBarkod(b, t);
        return t;
    }
    /// <summary>
    /// Local settings are left out of Ayar, so they never receive a settings.* stamp. Each
    /// remaining value is stored as JSON, so any property type compares by string.
    /// </summary>
    static void AyarBarkod(Db b, Taban t) {   // dosyanın şu anki ayar/barkodu
        if (b.settings != null) {
            t.Ayar = new Dictionary<string, string>();
            foreach (var pr in typeof(Settings).GetProperties())
                if (!LocalSettings.Contains(pr.Name)) t.Ayar[pr.Name] = J(pr.GetValue(b.settings, null));
        }
        // Copied, so later edits to b.barcodes do not change the snapshot.
        if (b.barcodes != null) t.Barkod = new Dictionary<string, string>(b.barcodes);
    }
    // diff + damga, tabanı döndürmez.
    public static void Stamp(Db d, Db bas) { Damgala(d, bas == null ? null : Cikar(bas)); }
    // Diff + damga; şimdiki görüntüyü taban olarak döndürür, 180 günden eski silme damgalarını atar.
    public static Taban Damgala(Db d, Taban bas) {
        var yeniTaban = new Taban();
        // Creates the stamp map on first use; stamps live inside the Db itself.
        var stamps = d.stamps ?? (d.stamps = new Dictionary<string, string>());
        var now = NowStamp();
        foreach (var pr in IdLists()) {
            var l = (IList)pr.GetValue(d, null); if (l == null) continue;
            Dictionary<string, string> baseMap;
            // A list absent from the base counts as empty, so every item in it is stamped as new.
            if (bas == null || !bas.Kayit.TryGetValue(pr.Name, out baseMap)) baseMap = new Dictionary<string, string>();
            var nowMap = yeniTaban.Kayit[pr.Name] = new Dictionary<string, string>();
            var present = new HashSet<string>();
            foreach (var o in l) {
                var id = IdOf(o); if (id == null) continue;
                present.Add(id);
                var j = J(o);
                nowMap[id] = j;
                // An item is stamped when it is new or its JSON differs from the base; unchanged
                // items keep their older stamp.
                string bv; if (!baseMap.TryGetValue(id, out bv) || bv != j) stamps[pr.Name + ":" + id] = now;
            }
            // Ids in the base but no longer in the list get the current stamp with a "|D" suffix.
            // A later re-add overwrites it with a live stamp.
            foreach (var id in baseMap.Keys) if (!present.Contains(id)) stamps[pr.Name + ":" + id] = now + "|D";   // silme damgası
        }
        AyarBarkod(d, yeniTaban);
        // Settings are stamped only when both snapshots hold them, so a call with no base stamps
        // no setting.
        if (bas != null && yeniTaban.Ayar != null && bas.Ayar != null)
            foreach (var kv in yeniTaban.Ayar) { string bj; if (!bas.Ayar.TryGetValue(kv.Key, out bj) || bj != kv.Value) stamps["settings." + kv.Key] = now; }
        // With no base, every barcode is stamped.
        if (d.barcodes != null) foreach (var kv in d.barcodes) { string bb; if (bas == null || bas.Barkod == null || !bas.Barkod.TryGetValue(kv.Key, out bb) || bb != kv.Value) stamps["barcodes:" + kv.Key] = now; }
        // Stamps begin with the same 17-digit time format, so ordinal comparison against this
        // limit compares times. Only deletion stamps older than 180 days are dropped.
        var limit = DateTime.UtcNow.AddDays(-180).ToString("yyyyMMddHHmmssfff");
        foreach (var eski in stamps.Where(kv => Dead(kv.Value) && string.CompareOrdinal(kv.Value, limit) < 0).Select(kv => kv.Key).ToList()) stamps.Remove(eski);
        return yeniTaban;
    }
    /// <summary>
    /// Time first, then machine id, so a stamp taken at 12:00:00.000 sorts before one taken at
    /// 12:00:00.001 whatever the machine; equal times fall back to machine id order.
    /// </summary>
    static string NowStamp() { return DateTime.UtcNow.ToString("yyyyMMddHHmmssfff") + "|" + Store.MachineId; }
    static bool Dead(string s) { return s != null && s.EndsWith("|D"); }

    // Damgası daha yeni olan taraf kazanır; mine değiştiyse true döner.
    public static bool Merge(Db mine, Db theirs) {
        var dokundu = false;
        // Created if missing because winning stamps are copied into it.
        if (mine.stamps == null) mine.stamps = new Dictionary<string, string>();
        var ms = mine.stamps; var ts = theirs.stamps ?? new Dictionary<string, string>();
        // stA looks up our stamp with a caller-chosen default; stT returns null when theirs has no
        // stamp.
        Func<string, string, string> stA = (k, d) => ms.TryGetValue(k, out var s) ? s : d;
        Func<string, string> stT = k => ts.TryGetValue(k, out var s) ? s : null;
        foreach (var pr in IdLists()) {
            var lm = (IList)pr.GetValue(mine, null); var lt = (IList)pr.GetValue(theirs, null);
            if (lm == null || lt == null) continue;
            var idx = new Dictionary<string, int>();
            // Maps each id to its position in mine, so matching and in-place replacement need no
            // search.
            for (int i = 0; i < lm.Count; i++) { var id = IdOf(lm[i]); if (id != null) idx[id] = i; }
            var sil = new HashSet<string>();
            var ekle = new List<object>();
            var tids = new HashSet<string>();
            foreach (var o in lt) {
                var id = IdOf(o); if (id == null) continue;
                tids.Add(id);
                var key = pr.Name + ":" + id;
                // If we hold the item but have no stamp, ours counts as "0", the lowest value. If
                // we have neither the item nor a stamp, ours is null and theirs wins outright. A
                // deletion stamp for an item we no longer hold is still found here.
                var ourStamp = stA(key, idx.ContainsKey(id) ? "0" : null);
                var theirStamp = stT(key) ?? "0";
                // Example: ours "…100|A" against theirs "…200|B" compares '2' above '1', so theirs
                // wins. Equal stamps keep ours.
                var theirsWon = ourStamp == null || string.CompareOrdinal(theirStamp, ourStamp) > 0;
                // Our equal or newer deletion stamp keeps the item deleted.
                if (ourStamp != null && Dead(ourStamp) && !theirsWon) continue;
                if (theirsWon) {
                    // Replaces only when the JSON differs, so an identical copy does not report
                    // mine as changed.
                    if (idx.ContainsKey(id)) { if (J(lm[idx[id]]) != J(o)) { lm[idx[id]] = o; dokundu = true; } }
                    else { ekle.Add(o); dokundu = true; }
                    // An unstamped theirs ("0") leaves our stamp map as it is.
                    if (theirStamp != "0") ms[key] = theirStamp;
                }
            }
            foreach (var kv in idx) {   // karşı tarafta daha yeni silme damgası olan öğeler silinir
                var key = pr.Name + ":" + kv.Key; var ts2 = stT(key);
                // Removes only items absent from theirs whose deletion stamp there is newer than
                // ours, and adopts that deletion stamp.
                if (ts2 != null && Dead(ts2) && !tids.Contains(kv.Key) && string.CompareOrdinal(ts2, stA(key, "0")) > 0) { sil.Add(kv.Key); ms[key] = ts2; }
            }
            if (sil.Count > 0) {
                // Removing from the end keeps the remaining indexes valid. Appends come after this
                // step, so new items are never removed here.
                for (int i = lm.Count - 1; i >= 0; i--) if (sil.Contains(IdOf(lm[i]))) lm.RemoveAt(i);
                dokundu = true;
            }
            foreach (var o in ekle) lm.Add(o);   // yeni öğeler listenin sonuna
            // Copies newer deletion stamps even for ids neither side holds, so a deletion stays
            // recorded for later merges.
            foreach (var kv in ts) if (kv.Key.StartsWith(pr.Name + ":") && Dead(kv.Value) && string.CompareOrdinal(kv.Value, stA(kv.Key, "0")) > 0) ms[kv.Key] = kv.Value;   // daha yeni silme damgaları da alınır
        }
        if (mine.settings != null && theirs.settings != null) {
            foreach (var pr in typeof(Settings).GetProperties()) {
                // Skips local settings and read-only properties.
                if (LocalSettings.Contains(pr.Name) || !pr.CanWrite) continue;
                var key = "settings." + pr.Name;
                // Theirs is taken only when its stamp is strictly newer. That stamp is adopted
                // even when the values were already equal.
                var ts2 = stT(key); if (ts2 == null || string.CompareOrdinal(ts2, stA(key, "0")) <= 0) continue;
                var v = pr.GetValue(theirs.settings, null);
                if (J(v) != J(pr.GetValue(mine.settings, null))) { pr.SetValue(mine.settings, v, null); dokundu = true; }
                ms[key] = ts2;
            }
        }
        if (theirs.barcodes != null) {
            if (mine.barcodes == null) mine.barcodes = new Dictionary<string, string>();
            foreach (var kv in theirs.barcodes) {
                var key = "barcodes:" + kv.Key;
                var ts2 = stT(key) ?? "0";
                string cur; var hasCur = mine.barcodes.TryGetValue(kv.Key, out cur);
                if (hasCur && cur == kv.Value) continue;
                // A barcode we lack is always taken; one we hold with another value is taken only
                // when their stamp is newer. Keys only in mine are kept.
                if (!hasCur || string.CompareOrdinal(ts2, stA(key, "0")) > 0) { mine.barcodes[kv.Key] = kv.Value; ms[key] = ts2; dokundu = true; }
            }
        }
        if (theirs.audit != null) {   // denetim kayıtları birleşir, zamana göre sıralanır
            Func<AuditEntry, string> key = a => a.h != null ? "h:" + a.h : J(a);   // hash varsa onunla, yoksa kanonik JSON ile eşlenir
            var have = new HashSet<string>(mine.audit.Select(key));
            // have.Add both skips entries we already hold and drops repeats within theirs.
            var yeni = theirs.audit.Where(a => have.Add(key(a))).ToList();
            // Sorted ordinally on time; OrderBy is stable, so entries with equal times keep their
            // order.
            if (yeni.Count > 0) { mine.audit.AddRange(yeni); mine.audit = mine.audit.OrderBy(a => a.time, StringComparer.Ordinal).ToList(); dokundu = true; }
        }
        if (theirs.auditGone != null) {
            if (mine.auditGone == null) mine.auditGone = new List<string>();
            // Union that keeps our order and appends unseen ids from theirs.
            foreach (var id in theirs.auditGone) if (!mine.auditGone.Contains(id)) { mine.auditGone.Add(id); dokundu = true; }
        }
        if (theirs.autoSent != null) {
            var have = new HashSet<string>(mine.autoSent);
            var yeni = theirs.autoSent.Where(k => !have.Contains(k)).ToList();
            if (yeni.Count > 0) { mine.autoSent.AddRange(yeni); dokundu = true; }
        }
        return dokundu;
    }
}
