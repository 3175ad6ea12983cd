using System.Globalization;
using System.Text;

// Asistan (Zoe) metin yardımcıları.
static class Asist
{
    /// <summary>
    /// Türkçe katlama: tr-TR ile küçük harf, Türkçe harfler ASCII karşılığına (ı→i, ş→s, ç→c, ğ→g,
    /// ü→u, ö→o, â→a, î→i, û→u). Boşluk ve diğer karakterler yerinde kalır: "ŞÜKRÜ Çağ" → "sukru cag".
    /// </summary>
    public static string Fold(string s)
    {
        var sb = new StringBuilder();
        foreach (var ch in (s ?? "").ToLower(new CultureInfo("tr-TR")))
            sb.Append(ch == 'ı' ? 'i' : ch == 'ş' ? 's' : ch == 'ç' ? 'c' : ch == 'ğ' ? 'g' : ch == 'ü' ? 'u' : ch == 'ö' ? 'o'
                : ch == 'â' ? 'a' : ch == 'î' ? 'i' : ch == 'û' ? 'u' : ch);
        return sb.ToString();
    }
}
