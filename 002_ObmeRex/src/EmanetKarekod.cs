using System;
using System.Collections.Generic;
using System.Linq;

// Emanet ilaç verilirken okutulan kutuların denetimi.
static class EmanetKarekod
{
    /// <summary>Kutu eklenemiyorsa sebebi, eklenebiliyorsa null.</summary>
    public static string Denetle(Db db, string raw, List<string> alreadyScanned)
    {
        var k = Karekod.Parse(raw);
        if (k.Gtin.Length == 0 || k.Serial.Length == 0)
            return "Karekod okunamadı. İlaç kutusundaki karekodu (kare barkod) okutun.";
        if (alreadyScanned.Any(x => { var o = Karekod.Parse(x); return o.Gtin == k.Gtin && o.Serial == k.Serial; }))
            return "Bu kutu zaten okutuldu.";
        if (db.emanetKodlar.Any(x => x.gtin == k.Gtin && x.seri == k.Serial))
            return "Bu kutu daha önce bir hastaya verilmiş olarak kayıtlı.";
        return null;
    }

    /// <summary>Kutunun tek satırlık yazısı: seri no · son kullanma · parti.</summary>
    public static string Yazi(EmanetKod k)
    {
        var l = new List<string>();
        if (!string.IsNullOrEmpty(k.seri)) l.Add("Seri " + k.seri);
        DateTime t;
        if (DateTime.TryParseExact(k.skt ?? "", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out t))
            l.Add("SKT " + t.ToString("dd.MM.yyyy"));
        if (!string.IsNullOrEmpty(k.parti)) l.Add("Parti " + k.parti);
        return string.Join("  ·  ", l);
    }
}
