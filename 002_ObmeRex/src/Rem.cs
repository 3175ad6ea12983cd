using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

//
// Hatırlatma hesapları.
//
static class Rem {
    public static Settings Cfg = new Settings();

    public static int EarlyDays {
        get { return Cfg.reportEarly ?? 15; }
    }

    /// Rapor var mı?
    public static bool IsRaporlu(Reminder r) {
        // An explicit flag overrides the date and note checks.
        if (r.raporlu != null) return r.raporlu.Value;
        if (!string.IsNullOrEmpty(r.reportEnd)) return true;
        return (r.note ?? "").StartsWith("Rapor:");
    }

    /// Bu ilaç için öne alma kaç gün (raporsuzsa 0)
    public static int Early(Reminder r) {
        return IsRaporlu(r) ? EarlyDays : 0;
    }

    /// Son alma tarihini güncelle (eski tarih geçmişe)
    public static void SetLast(Reminder r, string date) {
        if (r.history == null) r.history = new List<string>();
        string prev = r.lastDate;
        r.lastDate = date;
        if (!string.IsNullOrEmpty(prev) && prev != date)
            AddHistory(r, prev);
    }

    public static void AddHistory(Reminder r, string date) {
        if (r.history == null) r.history = new List<string>();
        // Empty values, the current last date and duplicates are skipped.
        if (string.IsNullOrEmpty(date) || date == r.lastDate) return;
        if (r.history.Contains(date)) return;
        r.history.Add(date);
        // geçmiş sıralı tutulur ve en fazla 24 kayıtla sınırlanır
        r.history.Sort(StringComparer.Ordinal);
        // Beyond 24, entries at the front of the ordinal order are removed.
        if (r.history.Count > 24)
            r.history.RemoveRange(0, r.history.Count - 24);
    }

    public static List<DateTime> Purchases(Reminder r) {
        var all = new List<string>(r.history ?? new List<string>());
        if (!string.IsNullOrEmpty(r.lastDate) && !all.Contains(r.lastDate))
            all.Add(r.lastDate);
        return all.OrderBy(x => x, StringComparer.Ordinal)
                  .Select(U.ToDate).ToList();
    }

    /// Ortalama gecikme (gün): >0 aksıyor, <0 önceden alınıyor
    public static double? AvgDelay(Reminder r) {
        var ps = Purchases(r);
        if (ps.Count < 2) return null;
        var delays = new List<double>();
        for (int i = 1; i < ps.Count; i++)
            delays.Add((ps[i] - ps[i-1]).TotalDays - r.intervalDays);
        return delays.Average();
    }
    /// Gerçek bitiş (erken alma dahil değil): son alma + aralık.
    public static DateTime BaseNext(Reminder r) {
        // Zero or negative intervals count as one day, so the end date always moves past the last
        // purchase.
        return U.ToDate(r.lastDate).AddDays(Math.Max(1, r.intervalDays));
    }

    /// Önerilen alma = bitiş - N gün
    public static DateTime Next(Reminder r) {
        return BaseNext(r).AddDays(-Early(r));
    }

    public static int DaysLeft(Reminder r) {
        return (int)(Next(r) - DateTime.Today).TotalDays;
    }

    public static int? ReportDays(Reminder r) {
        if (string.IsNullOrEmpty(r.reportEnd)) return null;
        return (int)(U.ToDate(r.reportEnd) - DateTime.Today).TotalDays;
    }

    public static bool Stale(Reminder r, Settings s) {
        int lim = StaleLimit(IsRaporlu(r), s);
        // Measured from the real end, ignoring the early offset; a limit of 0 turns it off.
        return lim > 0 && (DateTime.Today - BaseNext(r)).TotalDays > lim;
    }

    /// Eskime eşiği: raporlu ilaçta ayrı eşik verilmezse en az 90.
    public static int StaleLimit(bool raporlu, Settings s) {
        int def = s.staleDays ?? 30;
        if (!raporlu) return def;
        if (s.staleReport != null) return s.staleReport.Value;
        // Without a separate report threshold, defaults of 30 or more rise to at least 90: 30
        // gives 90, 120 stays 120, 20 stays 20.
        return def >= 30 ? Math.Max(90, def) : def;
    }

    /// Gerçekten bitmiş (takip dışı): bitimden sonraki N gün. 0 = kapalı
    public static bool AutoStale(Reminder r, Settings s) {
        int lim = s.staleDays ?? 30;
        // Uses DaysLeft, so the early offset shifts this point too.
        return lim > 0 && DaysLeft(r) < -lim;
    }
    public static bool DrugDue(Reminder r, Settings s) {
        return DaysLeft(r) <= (s.remindBefore ?? 3) && !Stale(r, s);
    }
    public static bool ReportDue(Reminder r, Settings s) {
        int? rd = ReportDays(r);
        int lim = s.staleDays ?? 30;
        // A report expired more than lim days ago stops warning, unless lim is 0 or less.
        return rd != null && rd <= (s.reportWarn ?? 30) && !Stale(r, s) && (lim <= 0 || rd >= -lim);
    }
    public static bool Attention(Reminder r, Settings s) {
        return DrugDue(r, s) || ReportDue(r, s);
    }
    public static bool Urgent(Reminder r) {
        int? rd = ReportDays(r);
        return DaysLeft(r) <= 0 || (rd != null && rd.Value < 0);
    }

    public static string DrugText(Reminder r) {
        int d = DaysLeft(r);
        return d >= 0 ? (d == 0 ? "Bugün" : d + " gün kaldı") : (-d + " gün gecikti");
    }
    public static string ReportText(Reminder r) {
        int? rd = ReportDays(r);
        if (rd == null) return "";
        return rd.Value >= 0 ? (rd.Value == 0 ? "Rapor bugün bitiyor"
                                              : "Rapor " + rd.Value + " gün sonra bitiyor")
                             : "Rapor bitti!";
    }
    public static string StatusText(Reminder r, Settings s) {
        string t = DrugText(r);
        if (ReportDue(r, s)) t += "  ·  " + ReportText(r);
        return t;
    }
    public static Color RowColor(Reminder r, Settings s) {
        // Checked in order, so urgency wins over drug and report warnings.
        if (Urgent(r)) return U.RedBg;
        if (DrugDue(r, s)) return U.OverdueBg;
        if (ReportDue(r, s)) return Color.FromArgb(255, 248, 205);
        return Color.Empty;
    }
}
