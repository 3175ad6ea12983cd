using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

// İTS karekodu (GS1 DataMatrix): 01 GTIN, 21 seri no, 17 son kullanma (YYAAGG), 10 parti.
// Değişken uzunluktaki alanlar GS (0x1D) ile biter; okuyucu GS göndermezse alanların
// sınırı, kalanın geçerli alanlara bölünebildiği yerden bulunur.
static class Karekod
{
    public class Bilgi
    {
        public string Gtin = "", Serial = "", Lot = "", ExpiryText = "";
        public DateTime? Expiry;
    }

    const char GS = '\u001d';

    public static Bilgi Parse(string raw)
    {
        var k = new Bilgi();
        string s = (raw ?? "").Trim();
        // Okuyucunun eklediği sembol başlığı (]d2) atılır.
        if (s.StartsWith("]d2") || s.StartsWith("]C1") || s.StartsWith("]Q3")) s = s.Substring(3);
        s = s.TrimStart(GS);
        var alanlar = Bol(s, 0, new List<KeyValuePair<string, string>>());
        if (alanlar == null) return k;
        foreach (var a in alanlar)
        {
            if (a.Key == "01") k.Gtin = a.Value;
            else if (a.Key == "21") k.Serial = a.Value;
            else if (a.Key == "10") k.Lot = a.Value;
            else if (a.Key == "17")
            {
                k.Expiry = Tarih(a.Value);
                k.ExpiryText = k.Expiry.HasValue ? k.Expiry.Value.ToString("dd.MM.yyyy") : a.Value;
            }
        }
        return k;
    }

    // YYAAGG; gün 00 ise ayın son günü.
    static DateTime? Tarih(string v)
    {
        int y = int.Parse(v.Substring(0, 2)), m = int.Parse(v.Substring(2, 2)), d = int.Parse(v.Substring(4, 2));
        if (m < 1 || m > 12) return null;
        int son = DateTime.DaysInMonth(2000 + y, m);
        if (d > son) return null;
        return new DateTime(2000 + y, m, d == 0 ? son : d);
    }

    static bool Rakam(string s) { return s.Length > 0 && s.All(c => c >= '0' && c <= '9'); }

    // s[i..] alanlara bölünür; bölünemezse null. Birden çok bölünüş varsa en çok alan bulan,
    // eşitse değişken alanı en uzun olan seçilir.
    static List<KeyValuePair<string, string>> Bol(string s, int i, List<KeyValuePair<string, string>> once)
    {
        if (i >= s.Length) return once;
        if (s.Length - i < 2) return null;
        string ai = s.Substring(i, 2);
        // Aynı alan iki kez gelmez.
        if (once.Any(a => a.Key == ai)) return null;
        i += 2;
        if (ai == "01" || ai == "17")
        {
            int n = ai == "01" ? 14 : 6;
            if (s.Length - i < n) return null;
            string v = s.Substring(i, n);
            if (!Rakam(v) || (ai == "17" && Tarih(v) == null)) return null;
            int j = i + n;
            if (j < s.Length && s[j] == GS) j++;
            return Bol(s, j, Ekle(once, ai, v));
        }
        if (ai != "21" && ai != "10") return null;
        int gs = s.IndexOf(GS, i);
        if (gs >= 0) return gs > i ? Bol(s, gs + 1, Ekle(once, ai, s.Substring(i, gs - i))) : null;
        // GS yok: alan sona kadar ya da kalanı bölünebilen bir yerde biter (en çok 20 karakter).
        List<KeyValuePair<string, string>> en = null;
        for (int j = Math.Min(s.Length, i + 20); j > i; j--)
        {
            var b = Bol(s, j, Ekle(once, ai, s.Substring(i, j - i)));
            if (b != null && (en == null || b.Count > en.Count)) en = b;
        }
        return en;
    }

    static List<KeyValuePair<string, string>> Ekle(List<KeyValuePair<string, string>> l, string ai, string v)
    {
        return new List<KeyValuePair<string, string>>(l) { new KeyValuePair<string, string>(ai, v) };
    }

    /// <summary>Kutunun ilaç adı: önce eczanenin barkod listesi, değilse katalog; bilinmiyorsa null.</summary>
    public static string Name(Dictionary<string, string> barcodes, Bilgi k)
    {
        if (k == null || string.IsNullOrEmpty(k.Gtin)) return null;
        // GTIN-14'ün başındaki 0 atılınca kutudaki EAN-13 barkodu kalır.
        string ean = k.Gtin.Length == 14 && k.Gtin[0] == '0' ? k.Gtin.Substring(1) : k.Gtin;
        string ad;
        if (barcodes != null && (barcodes.TryGetValue(ean, out ad) || barcodes.TryGetValue(k.Gtin, out ad)) && !string.IsNullOrWhiteSpace(ad)) return ad;
        return DrugCatalog.NameOf(ean);
    }
}
