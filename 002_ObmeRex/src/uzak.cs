/*
 * Builds the list of patients to call. From each existing patient's reminders it gathers past
 * visit days, takes the latest activity across visits, transactions and pending records, and
 * measures how many days the next expected visit is late. Patients with fewer than two visit days,
 * an open pending record, a delay below enAz or activity older than EnCok days are dropped.
 * Follow-up calls since that activity put a patient in the normal or the hidden list, and rows
 * come back ordered by delay, smallest first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// v9.3 – “arayalım mı” listesi. Hastayla konuşmanın tetiklendiği yer: mesaj
// değil, hastayı aramaya hatıra çıkaran şey.

internal static class Uzak
{
    public const int EnCok = 365;     // bir yıldan eskiye bakılmıyor
    public const string Birak = "Takip etme", Donus = "Yeniden takip";

    /// <summary>
    /// One row per patient: Son is the last activity day, Gecikme the days past the expected visit,
    /// and Gelis the count of distinct visit days.
    /// </summary>
    public class Satir
    {
        public string Cid;
        public DateTime Son;
        public int Gecikme;
        public int Gelis;
        public CallLog Gorusme;            // son takip görüşmesi ("Yeniden takip" hariç)
        public List<string> Ilaclar = new List<string>();
    }

    /// <summary>v9.2: tarih kutularının biçimi her yerde aynı – çözülemiyorsa null döner.</summary>
    static DateTime? Gun(string s)
    {
        if (string.IsNullOrEmpty(s) || s.Length < 10) return null;
        DateTime t;
        return DateTime.TryParseExact(s.Substring(0, 10), "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : (DateTime?)null;
    }

    public static List<Satir> Liste(Db db, DateTime bugun, int enAz, bool gizli)
    {
        var sonuc = new List<Satir>();
        // Lookups give an empty sequence for patients without records, so no existence checks are
        // needed.
        var txOf = db.tx.ToLookup(x => x.customerId ?? "");
        var penOf = db.pending.ToLookup(x => x.customerId ?? "");
        var callsOf = db.calls.Where(x => x.reason == "takip")
                              .ToLookup(x => x.customerId ?? "");
        HashSet<string> hasta = new HashSet<string>(db.customers.Select(c => c.id));

        foreach (var g in db.reminders.Where(r => r.customerId != null && hasta.Contains(r.customerId))
                                      .GroupBy(r => r.customerId))
        {
            var h = g.Select(r => new { r, son = Gun(r.lastDate) })
                     .Where(x => x.son.HasValue && x.son.Value <= bugun)
                     .ToList();
            if (h.Count == 0) continue;

            HashSet<DateTime> gelisGunleri = new HashSet<DateTime>();
            foreach (var j in h)
            {
                gelisGunleri.Add(j.son.Value);
                if (j.r.history != null) foreach (string d in j.r.history) { var d2 = Gun(d); if (d2.HasValue && d2.Value <= bugun) gelisGunleri.Add(d2.Value); }
            }
            if (gelisGunleri.Count < 2) continue;           // bir kere uyarıldı: henüz uyarı değil
            if (penOf[g.Key].Any(p => p.status == "bekliyor" || p.status == "geldi")) continue;

            DateTime son = gelisGunleri.Max();
            // A later transaction or pending date moves son forward, which pushes the expected day
            // back.
            foreach (Tx t in txOf[g.Key]) { var d = Gun(t.date); if (d.HasValue && d.Value <= bugun && d.Value > son) son = d.Value; }
            foreach (Pending p in penOf[g.Key]) foreach (string s in new[] { p.created, p.done }) { var d = Gun(s); if (d.HasValue && d.Value <= bugun && d.Value > son) son = d.Value; }

            // Example: 30-day interval, last visit 40 days ago, a transaction 5 days ago. lastDate
            // + 30 is not after son, so son + 30 is used and gecikme is -25.
            var sonrakiTarihler = h.Select(x => x.son.Value.AddDays(Math.Max(1, x.r.intervalDays))).Where(d => d > son).ToList();
            DateTime beklenenGun = sonrakiTarihler.Count > 0 ? sonrakiTarihler.Min() : son.AddDays(h.Min(x => Math.Max(1, x.r.intervalDays)));

            int gecikme = (int)(bugun.Date - beklenenGun).TotalDays;
            if (gecikme < enAz) continue;
            if ((bugun.Date - son).TotalDays > EnCok) continue;   // son hareket bir yıldan eski
            List<CallLog> gorusmeler = callsOf[g.Key].Where(x => { var d = Gun(x.time); return d.HasValue && d.Value >= son; })
                                                .OrderByDescending(x => x.time, StringComparer.Ordinal).ToList();
            // Calls are sorted newest first, so a later 'Yeniden takip' overrides an earlier
            // 'Takip etme'.
            CallLog ilk = gorusmeler.FirstOrDefault(x => x.result == Birak || x.result == Donus);
            if ((ilk != null && ilk.result == Birak) != gizli) continue;   // takibi bırakılanlar yalnız gizli listede

            var s2 = new Satir
            {
                Cid = g.Key, Son = son, Gecikme = gecikme, Gelis = gelisGunleri.Count,
                Gorusme = gorusmeler.FirstOrDefault(x => x.result != Donus)
            };
            // Only drugs whose own next date is already past, sorted with duplicates removed and
            // null as empty.
            s2.Ilaclar.AddRange(h.Where(x => x.son.Value.AddDays(Math.Max(1, x.r.intervalDays)) < bugun)
                                 .OrderBy(x => x.r.drug).Select(x => x.r.drug ?? "").Distinct());
            sonuc.Add(s2);
        }
        return sonuc.OrderBy(x => x.Gecikme).ToList();
    }
}
