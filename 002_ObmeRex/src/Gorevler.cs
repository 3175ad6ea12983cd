/*
 * Manages recurring daily, weekly and monthly tasks. Static helpers work out when each task's
 * current period started, decide whether it is still waiting, and sort waiting tasks by delay for
 * the alerts list. Marking a task done saves its previous completion date and doer so one step can
 * be undone, and timed tasks are reported at most once per day through a set of keys that the
 * caller keeps. Kur adds sample tasks once, guarded by two settings flags. GorevDialog collects
 * the name, frequency, day and optional time, and checks them with Denetle before it lets the form
 * close.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

// Günlük/haftalık/aylık tekrarlı görevler — Bugün panosundaki "Uyarılar" kutusunda gösterilir.
static class Gorevler
{
    static readonly CultureInfo TR = new CultureInfo("tr-TR");
    static readonly string[] Gunler = { "pazartesi", "salı", "çarşamba", "perşembe", "cuma", "cumartesi", "pazar" };

    /// <summary>
    /// Dates are kept as yyyy-MM-dd text; null or malformed text returns false, so a missing date
    /// counts as never set.
    /// </summary>
    static bool Tarih(string s, out DateTime d)
    {
        return DateTime.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out d);
    }
    static string Yaz(DateTime d) { return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }

    // Şu anki "dönemin başlangıcı": hafta → son gelen o gün (örn. cuma girilmişse ve bugün çarşamba
    // ise geçen hafta cuma), ay → son gelen o gün (yoksa o ayın son günü), gün → bugün.
    // Böylece hafta sonu ya da tatile denk gelen görev kaçmaz: yapılana kadar ekranda kalır.
    public static DateTime Baslangic(Gorev g, DateTime bugun)
    {
        DateTime b = bugun.Date;
        if (g.siklik == "hafta")
        {
            // A weekday outside 1..7 falls back to Monday.
            int hedef = g.gun >= 1 && g.gun <= 7 ? g.gun : 1;
            // DayOfWeek counts Sunday as 0; adding 6, taking mod 7 and adding 1 gives Monday 1
            // through Sunday 7.
            int bugunG = ((int)b.DayOfWeek + 6) % 7 + 1;   // pazartesi=1 … pazar=7
            // Example: target Friday (5) and today Wednesday (3) give (3-5+7)%7 = 5, so the period
            // began five days ago; on the target day itself the offset is 0.
            return b.AddDays(-((bugunG - hedef + 7) % 7));
        }
        if (g.siklik == "ay")
        {
            int hedef = Math.Max(1, g.gun);
            // The day is clamped to the month's length, so day 31 in February lands on the 28th or
            // 29th.
            Func<int, int, DateTime> gun = (y, m) => new DateTime(y, m, Math.Min(hedef, DateTime.DaysInMonth(y, m)));
            DateTime dd = gun(b.Year, b.Month);
            // If this month's day is still ahead, the period began last month; for day 15 on 10
            // March the start is 15 February.
            if (dd > b) { DateTime one = b.AddMonths(-1); dd = gun(one.Year, one.Month); }
            return dd;
        }
        // Daily tasks, and any unrecognised frequency, start their period today.
        return b;
    }

    // Görünsün mü: açık, dönem başladıktan sonra eklenmemiş ve bu dönemin başlangıcından beri yapılmamış.
    public static bool Bekliyor(Gorev g, DateTime bugun)
    {
        if (g == null || g.kapali) return false;
        DateTime b = Baslangic(g, bugun);
        DateTime t;
        // A task added after the period began stays hidden until the next period; one added on the
        // start day still shows.
        if (Tarih(g.eklendi, out t) && t > b) return false;
        // Any completion on or after the period start closes the period.
        if (Tarih(g.son, out t) && t >= b) return false;
        return true;
    }

    // Kaç gün gecikmiş (0 = bugünkü dönemde): hafta gecikmesi ≤6, ay gecikmesi ≤30.
    public static int Gecikme(Gorev g, DateTime bugun)
    {
        // For daily tasks this is always 0; otherwise it is the number of days since the due day.
        return (bugun.Date - Baslangic(g, bugun)).Days;
    }

    // Bugün'ün "Uyarılar" kutusuna düşenler: önce en gecikmiş.
    public static List<Gorev> Bekleyenler(Db db, DateTime bugun)
    {
        if (db == null || db.gorevler == null) return new List<Gorev>();
        // Tasks are filtered first and then sorted by delay, largest first.
        return db.gorevler.Where(g => Bekliyor(g, bugun)).OrderByDescending(g => Gecikme(g, bugun)).ToList();
    }

    // "Yapıldı": son yapılma tarihi bugüne geçer, yapan kişi kaydedilir.
    public static void Yapildi(Gorev g, DateTime bugun, string yapan)
    {
        // Only one level of undo exists, because a second Yapildi overwrites onceki.
        g.onceki = g.son;            // geri alınacak önceki hal
        g.oncekiYapan = g.yapan;
        g.son = Yaz(bugun.Date);
        g.yapan = String.IsNullOrWhiteSpace(yapan) ? null : yapan.Trim();
    }
    /// <summary>
    /// After restoring, the saved copy is cleared, so nothing remains to restore.
    /// </summary>
    public static void GeriAl(Gorev g)           // "Geri al": bir önceki hale döndür
    {
        g.son = g.onceki;
        g.yapan = g.oncekiYapan;
        g.onceki = null;
        g.oncekiYapan = null;
    }

    /// <summary>
    /// Numbers outside 1..7 show Monday's name.
    /// </summary>
    public static string GunAdi(int g) { return Gunler[(g >= 1 && g <= 7 ? g : 1) - 1]; }
    public static string Ekli(int n)
    {
        string[] e = { "", "'i", "'si", "'ü", "'ü", "'i", "'sı", "'si", "'i", "'u" };
        string[] b = { "", "'u", "'si", "'u" };
        // The suffix depends on the last digit, for example 15 gives "15'i". Multiples of ten use
        // the second table, indexed by tens and capped at 3: 10 gives "10'u", 20 "20'si", 30
        // "30'u".
        return n + (n % 10 != 0 ? e[n % 10] : b[Math.Min(3, n / 10)]);
    }
    public static string SiklikYazi(Gorev g)
    {
        // A monthly day of 31 or more reads as the last day of the month, which matches the
        // dialog's final entry.
        string gun = g.siklik == "hafta" ? "Her " + GunAdi(g.gun)
                   : g.siklik == "ay" ? (g.gun >= 31 ? "Her ayın son günü" : "Her ayın " + Ekli(Math.Max(1, g.gun)))
                   : "Her gün";
        string saat = SaatDuzelt(g.saat);
        return gun + (saat != null ? ", " + saat : "");
    }

    // Saat (HH:mm) isteğe bağlı; geçersizse null.
    public static string SaatDuzelt(string s)
    {
        TimeSpan t; if (!SaatOku(s, out t)) return null;
        // The hh format pads with zeros, so "9:5" is stored as "09:05".
        return t.ToString("hh\\:mm");
    }
    static bool SaatOku(string s, out TimeSpan t)
    {
        t = TimeSpan.Zero;
        // Exactly one colon is required, so empty text, null and values with seconds all fail.
        string[] p = (s ?? "").Trim().Split(':');
        int h, m;
        if (p.Length != 2 || !int.TryParse(p[0], out h) || !int.TryParse(p[1], out m) || h < 0 || h > 23 || m < 0 || m > 59)
            return false;
        t = new TimeSpan(h, m, 0); return true;
    }

    // Şu an (simdi) görev bildirilebilir mi: saati varsa geldi, bu dönem henüz yapılmamış.
    public static bool SaatGeldi(Gorev g, DateTime simdi)
    {
        TimeSpan t; if (!SaatOku(g != null ? g.saat : null, out t)) return false;
        // The period is found from the calendar day, and the time of day is compared separately.
        return Bekliyor(g, simdi.Date) && simdi.TimeOfDay >= t;
    }

    // Saati gelmiş ve bugün henüz bildirilmemiş olanlar (bildirilen = "id|tarih" dizgeleri).
    public static List<Gorev> Bildirilecek(Db db, DateTime simdi, System.Collections.Generic.HashSet<string> bildirilen)
    {
        List<Gorev> liste = new List<Gorev>();
        if (db == null || db.gorevler == null) return liste;
        foreach (Gorev g in db.gorevler)
            if (SaatGeldi(g, simdi) && bildirilen.Add(g.id + "|" + Yaz(simdi.Date))) liste.Add(g);
        return liste;
    }

    public static string DurumYazi(Gorev g, DateTime bugun)
    {
        if (g.kapali) return "kapalı";
        if (Bekliyor(g, bugun))
        {
            int bkl = Gecikme(g, bugun);
            return bkl != 0 ? bkl + " gün gecikti" : "bugün";
        }
        DateTime d;
        // A task that is not waiting shows as done only if its completion falls in the current
        // period; otherwise, for example when it was added after the period began, it waits for
        // the next period.
        return Tarih(g.son, out d) && d >= Baslangic(g, bugun)
            ? "✓ yapıldı (" + d.ToString("dd.MM") + (String.IsNullOrEmpty(g.yapan) ? "" : " – " + g.yapan) + ")"
            : "sonraki dönemde";
    }

    /// <summary>
    /// Returns null when the input is valid and a user message when it is not; monthly days may run
    /// up to 31, which means the last day.
    /// </summary>
    public static string Denetle(string ad, string siklik, int gun)
    {
        if (String.IsNullOrWhiteSpace(ad)) return "Görevin adını yazın.";
        if (siklik == "gun") return null;
        if (siklik == "hafta") return gun >= 1 && gun <= 7 ? null : "Haftanın hangi günü olduğunu seçin.";
        if (siklik == "ay") return gun >= 1 && gun <= 31 ? null : "Ayın hangi günü olduğunu seçin.";
        return "Ne sıklıkla yapılacağını seçin.";
    }

    // Veri yoksa kurulan örnek listeler; istenmezse silinip yerlerine kendi işleri yazılır.
    static readonly object[][] Ornekler = {
        new object[] { "ornek-2", "Gelen depo ilaçlarını faturayla karşılaştırın", "gun", 0 },
        new object[] { "ornek-3", "Gün sonu kasa sayımı", "gun", 0 },
        new object[] { "ornek-4", "Miadı yaklaşan ilaçları kontrol edin", "ay", 1 },
        new object[] { "ornek-5", "Raf ve ilaç dolabı düzeni, temizlik", "hafta", 5 },
        new object[] { "ornek-6", "Geçen ayın reçetelerini fatura için hazırlayın", "ay", 1 },
        new object[] { "ornek-7", "Vadesi geçen veresiyeleri gözden geçirin", "ay", 1 },
        new object[] { "ornek-8", "Stok sayımı ve sayım farklarının kontrolü", "ay", 15 }
    };
    static readonly object[][] Ornekler2 = {
        new object[] { "ornek-9", "Eksik listesini çıkarıp depoya sipariş verin", "gun", 0 },
        new object[] { "ornek-10", "Medula'da yarım kalan reçeteleri tamamlayın", "gun", 0 },
        new object[] { "ornek-11", "Emanet ilaçları ve reçetesi getirilecekleri takip edin", "gun", 0 },
        new object[] { "ornek-12", "İade edilecek ilaç var mı kontrol edin (miadı geçen, hasarlı)", "ay", 25 }
    };
    /// <summary>
    /// Returns true when something changed, so the caller can save. Each flag is set before its
    /// samples are added, and Ekle skips ids that already exist, so running it again adds nothing.
    /// </summary>
    public static bool Kur(Db db, DateTime bugun)
    {
        if (db == null) return false;
        if (db.settings == null) db.settings = new Settings();
        if (db.gorevler == null) db.gorevler = new List<Gorev>();
        bool degisti = false;
        if (!db.settings.gorevKuruldu)
        {
            db.settings.gorevKuruldu = true;
            Ekle(db, Ornekler, bugun);
            degisti = true;
        }
        if (!db.settings.gorevKuruldu2)
        {
            // Eski örnek "Buzdolabı sıcaklığı" görevi değiştirilmemişse kaldırılır.
            db.settings.gorevKuruldu2 = true;
            Ekle(db, Ornekler2, bugun);
            degisti = true;
            // The old sample is removed only if its id, name and frequency are all unchanged.
            db.gorevler.RemoveAll(x => x.id == "ornek-1" && x.ad == "Buzdolabı (soğuk zincir) sıcaklığını kontrol edip kaydedin" && x.siklik == "gun");
            // Haftalık kurulmuş, değiştirilmemiş örnek #4 aylığa çevrilir.
            foreach (Gorev og in db.gorevler)
                if (og.id == "ornek-4" && og.ad == "Miadı yaklaşan ilaçları kontrol edin" && og.siklik == "hafta" && og.gun == 1) { og.siklik = "ay"; og.gun = 1; }
        }
        return degisti;
    }
    /// <summary>
    /// Each row holds the id, name, frequency and day in that order; the casts depend on that
    /// layout.
    /// </summary>
    static void Ekle(Db db, object[][] liste, DateTime bugun)
    {
        // eklendi is set to today, so weekly and monthly samples stay hidden until their next
        // period, while daily ones show at once.
        foreach (object[] o in liste)
            if (!db.gorevler.Any(x => x.id == (string)o[0]))
                db.gorevler.Add(new Gorev { id = (string)o[0], ad = (string)o[1], siklik = (string)o[2], gun = (int)o[3], eklendi = Yaz(bugun.Date) });
    }
}

// Yeni / düzenlenen görev: sıklık ve gerekirse gün seçtirilir.
class GorevDialog : DialogBase
{
    readonly TextBox tAd;
    readonly ComboBox cSiklik, cGun, cSaat;
    const string SaatYok = "Saat yok";
    static readonly string[] Sikliklar = { "gun", "hafta", "ay" };
    /// <summary>
    /// Null for "Saat yok" or for text that is not a valid time.
    /// </summary>
    public string Saat { get { return Gorevler.SaatDuzelt(cSaat.Text); } }
    public string Ad { get { return tAd.Text.Trim(); } }
    public string Siklik { get { return cSiklik.SelectedIndex >= 0 ? Sikliklar[cSiklik.SelectedIndex] : null; } }
    /// <summary>
    /// The list index is zero-based: Monday is 1, and the monthly entry "Ayın son günü" at index 30
    /// gives 31.
    /// </summary>
    public int Gun { get { return Siklik == "gun" || cGun.SelectedIndex < 0 ? 0 : cGun.SelectedIndex + 1; } }

    public string Hata()
    {
        string t = cSaat.Text.Trim();       // "Saat yok" dışında tanınmayan bir saat yazılmışsa kaydedilmesin
        // Keeps empty text or "Saat yok" apart from a time that was typed but cannot be read.
        if (t.Length > 0 && t != SaatYok && Saat == null) return "Saati 09:30 gibi yazın ya da \"Saat yok\" seçin.";
        return Gorevler.Denetle(Ad, Siklik, Gun);
    }
    public GorevDialog(Gorev g) : base(g == null ? "Yeni görev" : "Görevi düzenle", 1)
    {
        tAd = Field("Ne yapılacak?", new TextBox { MaxLength = 120, Text = g == null ? "" : g.ad });

        cSiklik = Field("Ne sıklıkla?", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        cSiklik.Items.AddRange(new object[] { "Her gün", "Her hafta", "Her ay" });
        // ilkGun pre-selects the stored day only on the first fill; it is then reset, so a later
        // frequency change selects the first day.
        int ilkGun = g == null ? 0 : g.gun;
        cGun = Field("Hangi gün?", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        cSiklik.SelectedIndexChanged += delegate {
            cGun.Items.Clear();
            if (Siklik == "hafta") for (int i = 1; i <= 7; i++) cGun.Items.Add(Char.ToUpper(Gorevler.GunAdi(i)[0], new CultureInfo("tr-TR")) + Gorevler.GunAdi(i).Substring(1));
            else if (Siklik == "ay") { for (int i = 1; i <= 30; i++) cGun.Items.Add("Ayın " + Gorevler.Ekli(i)); cGun.Items.Add("Ayın son günü"); }
            cGun.Enabled = cGun.Items.Count > 0;
            // A stored day outside the list's range selects the first item.
            if (cGun.Items.Count > 0) cGun.SelectedIndex = ilkGun >= 1 && ilkGun <= cGun.Items.Count ? ilkGun - 1 : 0;
            ilkGun = 0;
        };
        // Setting SelectedIndex fires the handler above and fills cGun, so the handler has to be
        // attached first; an unknown frequency opens as daily.
        cSiklik.SelectedIndex = g == null ? 0 : Math.Max(0, Array.IndexOf(Sikliklar, g.siklik));

        // Saat: 06:00–23:30 arası yarım saatlik liste + yazılabilir (07:45 gibi). "Saat yok" = bildirim düşmez.
        cSaat = Field("Saat (isteğe bağlı)", new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, MaxLength = 5, MaxDropDownItems = 12 });
        cSaat.Items.Add(SaatYok);
        // Runs from 360 to 1410 minutes in 30-minute steps: 06:00 through 23:30, 36 entries.
        for (int dk = 360; dk < 1440; dk += 30) cSaat.Items.Add((dk / 60).ToString("00") + ":" + (dk % 60).ToString("00"));
        string mevcutSaat = g == null ? null : Gorevler.SaatDuzelt(g.saat);
        // An existing time that cannot be read is shown as "Saat yok".
        cSaat.Text = mevcutSaat ?? SaatYok;

        Note("Görev, günü gelince Bugün panosundaki \"Uyarılar\" kartında çıkar; \"Yapıldı\" deyince o dönem için kapanır. Yapılmazsa yapılana kadar kalır.\nSaat seçerseniz, o saatte görev yapılmamışsa saatin yanında bildirim çıkar.");
        Button ok = AddButtons("Kaydet");
        // Setting DialogResult to None on an error keeps the form open after the message is shown.
        ok.Click += delegate { string h = Hata(); if (h != null) { MessageBox.Show(this, h, "Görev", MessageBoxButtons.OK, MessageBoxIcon.Information); DialogResult = DialogResult.None; } };
        Theme.Apply(this);
    }
}
