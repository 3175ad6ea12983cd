using System;
using System.Text.RegularExpressions;

// v9.3 – IBAN denetimi ve şablona ekleme. Saf işlev: dosyaya ve arayüze bağımlı değil.
internal static class Iban
{
    /// <summary>Boşluklar atılır, harfler büyütülür.</summary>
    public static string Sade(string s)
    {
        return Regex.Replace(s ?? "", @"\s", "").ToUpperInvariant();
    }

    /// <summary>ISO 13616: ülke kodu + 2 denetim hanesi + BBAN, mod 97 = 1 olmalı.</summary>
    public static bool Gecerli(string s)
    {
        s = Sade(s);
        // Only Turkish IBANs of 26 characters pass.
        if (!Regex.IsMatch(s, @"^TR[0-9]{24}$")) return false;
        int v = 0;
        // Per ISO 13616 the first four characters move to the end, with the country code in
        // numeric form.
        string ara = s.Substring(4) + "2927" + s.Substring(2, 2);
        // Reducing digit by digit keeps v below 97, so the 26-digit number never overflows an int.
        foreach (char c in ara) v = (v * 10 + (c - '0')) % 97;
        return v == 1;
    }

    /// <summary>Dörder haneli gruplara ayırır.</summary>
    public static string Yaz(string s)
    {
        // A space goes after every four characters except at the end, so 26 characters give six
        // groups of four and one of two.
        return Regex.Replace(Sade(s), @".{4}(?=.)", "$0 ");
    }

    /// <summary>Şablon <c>{iban}</c> içeriyorsa yerine IBAN yazılır; içermiyorsa ve konu borç/taksit/söz ise
    /// IBAN girilmişse metnin sonuna eklenir.</summary>
    public static string Ekle(string metin, string konu, string sablon, string iban, string ad)
    {
        string deger = string.IsNullOrWhiteSpace(iban) ? "" : Yaz(iban) + (string.IsNullOrWhiteSpace(ad) ? "" : " (" + ad.Trim() + ")");
        // The placeholder wins even without an IBAN and is then simply removed.
        if ((sablon ?? "").Contains("{iban}")) return metin.Replace("{iban}", deger);
        if (deger.Length > 0 && (konu == "borç" || konu == "taksit" || konu == "söz"))
            return metin.TrimEnd() + " Havale/EFT için IBAN: " + deger;
        return metin;
    }
}
