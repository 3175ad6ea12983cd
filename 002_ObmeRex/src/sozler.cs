using System;
using System.Globalization;

/// <summary>Ödeme sözü. Sözün kendisi hatırlatma üretmez; anlamı, söz günü gelene kadar
/// borç hatırlatmasının susması.</summary>
public class Soz
{
    public string id { get; set; }
    public string customerId { get; set; }
    public string created { get; set; }       // yyyy-MM-dd
    public string due { get; set; }           // yyyy-MM-dd
    public decimal amount { get; set; }
    public string note { get; set; }
    public bool closed { get; set; }
    public string closedTime { get; set; }    // kapanış zamanı
}

/// <summary>Ödeme sözü – yalnız sözün kendisi; toplamaya dokunmaz, hatırlatma kurmaz.</summary>
internal static class Sozler
{
    public const int EnUzakGun = 180;

    static string Iso(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

    // borç pozitif, ödeme negatif
    static decimal Bakiye(Db db, string cid)
    {
        decimal b = 0;
        // The customer id is checked here because TxDizin.Al returns every transaction when no
        // scope is open.
        foreach (Tx x in TxDizin.Al(db, cid))
            if (x.customerId == cid) b += (x.type == "borc" ? x.amount : -x.amount);
        return b;
    }

    static decimal Odenen(Db db, Soz s, string sonGun)
    {
        decimal o = 0;
        foreach (Tx x in TxDizin.Al(db, s.customerId))
            if (x.customerId == s.customerId && x.type == "odeme"
                && !string.IsNullOrEmpty(x.created) && string.CompareOrdinal(x.created, s.created) > 0   // sadece söz VERİLDİKTEN SONRA girilen ödemeler sayılır
                && (sonGun == null || string.CompareOrdinal(x.date, sonGun) <= 0))
                o += x.amount;
        return o;
    }

    public static decimal Kalan(Db db, Soz s)
    {
        // Example: promised 500, paid 200 since, balance 250 gives min(300, 250) = 250. The result
        // never drops below zero.
        return Math.Max(0, Math.Min(s.amount - Odenen(db, s, null), Bakiye(db, s.customerId)));
    }

    // en son oluşturulan; son yaratılan açık duruyorsa o aktif
    static Soz Son(Db db, string cid)
    {
        Soz son = null;
        if (db.sozler == null) return null;
        foreach (Soz s in db.sozler)
        {
            if (s.customerId != cid) continue;
            // Ties on creation date go to the larger id.
            if (son == null || string.CompareOrdinal(s.created, son.created) > 0
                || (s.created == son.created && string.CompareOrdinal(s.id, son.id) > 0)) son = s;
        }
        return son;
    }

    public static Soz Aktif(Db db, string cid, DateTime bugun)
    {
        Soz s = Son(db, cid);
        // Only the newest promise is considered. If it is closed or paid off, older open promises
        // stay inactive.
        return s == null || s.closed || Kalan(db, s) <= 0 ? null : s;
    }

    /// <summary>Söz günü henüz geçmemiş aktif bir söz var mı?</summary>
    public static bool Bekliyor(Db db, string cid, DateTime bugun)
    {
        Soz s = Aktif(db, cid, bugun);
        // A promise due today still counts as waiting.
        return s != null && string.CompareOrdinal(s.due, Iso(bugun)) >= 0;
    }

    /// <summary>Bugünkü görünüm için tek cümle.</summary>
    public static string Bugunku(Db db, string cid, DateTime bugun)
    {
        Soz s = Aktif(db, cid, bugun);
        if (s == null) return null;
        int d = (int)(bugun.Date - U.ToDate(s.due)).TotalDays;
        // Future due dates give no line, and zero means due today.
        if (d < 0) return null;
        return d == 0 ? "Bugün ödeyeceğini söyledi – " + U.Money(Kalan(db, s))
                      : "Ödeme sözünden " + d + " gün geçti – " + U.Money(Kalan(db, s));
    }

    /// <summary>Karne: [tutan, tutmayan]. Söz gününe kadar ödenen söz tutulmuş sayılır;
    /// günü geçmiş, gününden önce kapatılmamış ve borç kapanmadan kalmış söz tutulmamış sayılır.</summary>
    public static int[] Karne(Db db, string cid, DateTime bugun)
    {
        int[] k = new int[2];
        if (db.sozler == null) return k;
        string sonGun = Iso(bugun);
        decimal borc = Bakiye(db, cid);
        foreach (Soz s in db.sozler)
        {
            if (s.customerId != cid) continue;
            // Payments dated up to and including the due day keep the promise. One due today or
            // later and still unpaid counts in neither column.
            if (Odenen(db, s, s.due) >= s.amount) k[0]++;
            else if (string.CompareOrdinal(s.due, sonGun) < 0   // sadece geçmiş tarih sayılır: due < bugun
                && !(s.closed && string.CompareOrdinal((s.closedTime ?? "").PadRight(10).Substring(0, 10), s.due) <= 0)
                && !(borc <= 0 && Odenen(db, s, null) < s.amount)) k[1]++;
        }
        return k;
    }

    /// <summary>Dialog denetimi; null dönerse kayıt edilebilir.</summary>
    public static string Denetle(decimal tutar, decimal borc, DateTime gun, DateTime bugun)
    {
        // Checks run in this order, so only the first failing message shows. Today and exactly 180
        // days ahead are both accepted.
        if (tutar <= 0) return "Ödeyeceği tutarı yazın.";
        if (tutar > borc) return "Tutar borçtan (" + U.Money(borc) + ") fazla olamaz.";
        if (gun.Date < bugun.Date) return "Söz günü geçmiş bir gün olamaz.";
        if ((gun.Date - bugun.Date).TotalDays > EnUzakGun) return "Söz günü en fazla " + EnUzakGun + " gün sonrası olabilir.";
        return null;
    }

    /// <summary>Birleştirme: sözler de hedef hastaya taşınır.</summary>
    public static void Tasi(Db db, string kaynak, string hedef)
    {
        if (db.sozler == null) return;
        // Promise ids stay the same; only the owner changes.
        foreach (Soz s in db.sozler) if (s.customerId == kaynak) s.customerId = hedef;
    }
}
