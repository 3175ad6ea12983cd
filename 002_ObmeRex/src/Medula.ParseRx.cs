using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows.Forms;

internal static partial class Medula
{
    /// <summary>
    /// Searches this document, then its frames recursively. Calls at depth 0 to 3 open frames, so
    /// frames nest at most four levels below the top document. A result ending in "yok" counts as
    /// not found.
    /// </summary>
    private static string RxShapeIn(object docObj, int depth)
    {
        string rx = null;
        try
        {
            rx = RxShape((string)((dynamic)docObj).body.outerHTML);
            if (!rx.EndsWith("yok")) return rx;
        }
        catch { }
        if (depth <= 3)
        {
            // Tüm çerçeveler ve kendi içleri de taranır.
            dynamic frames = null;
            try { frames = ((dynamic)docObj).frames; } catch { }
            if (frames != null)
            {
                int n = 0;
                try { n = (int)frames.length; } catch { }
                for (int i = 0; i < n; i++)
                {
                    try
                    {
                        object child = null;
                        try { child = frames.item(i); } catch { }
                        if (child == null) continue;
                        var sub = RxShapeIn(((dynamic)child).document, depth + 1);
                        if (sub != null && !sub.EndsWith("yok")) return sub;
                    }
                    catch { }
                }
            }
        }
        // Returns this document's own result, even if it ends in "yok". It is null when reading
        // the body threw and no frame gave a result.
        return rx;
    }

    private static string BarkodAdi(string barkod)
    {
        // Önce eczanenin barkod listesi, değilse katalog.
        var ed = EczaneBarkodlari;
        try
        {
            string ad;
            if (ed != null && ed.TryGetValue(barkod, out ad)
                    && !string.IsNullOrWhiteSpace(ad))
                return ad;
        }
        catch { }
        return DrugCatalog.NameOf(barkod);
    }

    // Metindeki barkodu bulur. ad: katalogda yoksa null; o durumda
    // ilk bulunan rakam dizisi döner.
    private static string BarkodBul(string metin, out string ad)
    {
        ad = null;
        string ilkDizi = null;
        // Rakamlar arasındaki boşluklar siliniyor.
        foreach (Match m in Regex.Matches(
                     Regex.Replace(metin ?? "", "(?<=\\d)[ \u00A0]+(?=\\d)", ""),
                     @"\d{8,}"))
        {
            string d = m.Value;
            // The first digit run is kept as the fallback result when no run names a catalog
            // entry.
            if (ilkDizi == null) ilkDizi = d;
            // Önce sayının tamamı, sonra EAN-13 geçerli 13'lük parçalar.
            if (d.Length <= 14)
            {
                ad = BarkodAdi(d);
                if (!string.IsNullOrWhiteSpace(ad)) return d;
            }
            // Slides a 13-digit window over the run. A 20-digit run gives 8 candidates.
            for (int i = 0; i + 13 <= d.Length; i++)
            {
                string aday = d.Substring(i, 13);
                // A 13-digit run was already tried whole above.
                if (aday == d) continue;
                if (!Ean13(aday)) continue;
                ad = BarkodAdi(aday);
                if (!string.IsNullOrWhiteSpace(ad)) return aday;
            }
        }
        // BarkodAdi may have left a blank name here, so the "not found" contract is restored.
        ad = null;
        return ilkDizi;
    }
    /// <summary>
    /// Expects at least 13 digit characters. Weights alternate 1,3 from the left. For
    /// "000000000001", the sum is 3, so the check digit must be (10-3)%10 = 7. A sum that is a
    /// multiple of 10 needs check digit 0.
    /// </summary>
    private static bool Ean13(string s)
    {
        int toplam = 0;
        for (int i = 0; i < 12; i++)
            toplam += (s[i] - '0') * (i % 2 == 0 ? 1 : 3);
        return (10 - toplam % 10) % 10 == s[12] - '0';
    }

    public static Rx ParseRxHtml(string html)
    {
        var rx = new Rx();
        if (string.IsNullOrEmpty(html)) return rx;
        var all = AllCells(html);
        rx.Owner = LabelLoose(all, "Reçete Sahibi Adı/Soy.");
        var tcM = Regex.Match(html,
            @"Reçete\s*Sahibi\s*T\.?C\.?[\s\S]{0,400}?value=[""']?(\d{11})",
            RegexOptions.IgnoreCase);
        if (tcM.Success) rx.Tc = tcM.Groups[1].Value;
        foreach (string lab in new[] { "E-Reçete No", "Reçete No", "Reçete Numarası" })
        {
            string v = LabelLoose(all, lab).Trim();
            // Labels are tried in order and the first valid value wins. A value must be 5 to 12
            // letters or digits with at least one digit.
            if (Regex.IsMatch(v, @"^(?=.*\d)[A-Za-z0-9]{5,12}$"))
            { rx.RxNo = v.ToUpperInvariant(); break; }
        }
        rx.Muayene = LabelAmount(all, "Mua.Kat.Payı (Elden)");
        rx.PriceDiff = LabelAmount(all, "Fiyat Farkı");
        rx.DrugShare = LabelAmount(all, "İl.Kat.Payı Tutarı");
        rx.RxShare = LabelAmount(all, "Reç.Kat.Payı (Elden)");
        var cl = Clean(html);
        // Yalnızca hastanın ödemesi gereken toplam tutar cümlesi okunur.
        var mToplam = Regex.Match(cl,
            @"ödemesi\s+gereken\s+toplam\s+tutar\s*:?\s*([\d\.]+,\d{1,2})",
            RegexOptions.IgnoreCase);
        decimal pt;
        if (mToplam.Success && U.TryParseAmount(mToplam.Groups[1].Value, out pt))
            rx.PatientTotal = pt;
        rx.DrugShareFromSalary = Regex.IsMatch(cl.ToLower(U.TR),
            @"katılım\s+payı\s+maaştan");

        foreach (Match t in Regex.Matches(html, @"<table\b",
                     RegexOptions.IgnoreCase))
        {
            var rows = TopRows(SliceTable(html, t.Index));
            int nameCol = -1, barCol = -1, stokCol = -1, verCol = -1;
            int need = 0;
            bool head = false, counted = false;
            foreach (var r in rows)
            {
                if (!head)
                {
                    // Header keys drop spaces, dots, parentheses and asterisks. "Barkod *" becomes
                    // "barkod".
                    var hk = r.Select(c => Regex.Replace(
                        (c.T ?? "").ToLower(U.TR), @"[\s\.\(\)\*]", "")
                    ).ToList();
                    int bcIdx = hk.IndexOf("barkod");
                    int nmIdx = hk.FindIndex(RxNameKey);
                    if (bcIdx < 0)
                        bcIdx = hk.FindIndex(x =>
                            x.Length <= 12 && x.StartsWith("barkod"));
                    bool hasVer = hk.Any(x =>
                        x.Length <= 30 && x.StartsWith("verilebilece"));
                    // Başlık tam bulunamazsa hücrelerdeki kelimelere bakılır.
                    if (bcIdx < 0 || nmIdx < 0 || !hasVer)
                    {
                        var words = r.Select(c =>
                            (c.T ?? "").Length <= 40
                                ? Regex.Matches((c.T ?? "").ToLower(U.TR),
                                    @"\p{L}+").Cast<Match>().Select(
                                        m => m.Value).ToList()
                                : new List<string>()).ToList();
                        if (bcIdx < 0)
                            bcIdx = words.FindIndex(x => x.Contains("barkod"));
                        if (nmIdx < 0)
                            nmIdx = words.FindIndex(x =>
                                (x.Contains("adı") || x.Contains("adi"))
                                && !x.Any(y => y.StartsWith("soyad")
                                    || y.StartsWith("hasta")));
                        hasVer = hasVer || words.Any(x =>
                            x.Any(y => y.StartsWith("verilebilece")));
                        // Barkod ile ad aynı sütundaysa ad sütunu yok sayılır.
                        if (bcIdx == nmIdx) nmIdx = -1;
                    }
                    // A continue here only skips this row, so the header can still be found in a
                    // later row of the same table.
                    if (bcIdx < 0) continue;
                    if (!hasVer) continue;
                    // Ad sütunu yoksa tutar/adet/stok sütunu aranır.
                    if (nmIdx < 0
                        && !hk.Any(x => x.StartsWith("tutar") || x.StartsWith("adet")
                            || x.StartsWith("stok") || x.StartsWith("stk")))
                        continue;
                    nameCol = nmIdx; barCol = bcIdx;
                    stokCol = hk.FindIndex(x => x.StartsWith("stk")
                        || x.StartsWith("stok"));
                    // Taken from the raw cells. The index matches hk because hk is one entry per
                    // cell.
                    verCol = r.FindIndex(c => (c.T ?? "").Length <= 40
                        && Regex.IsMatch((c.T ?? "").ToLower(U.TR),
                        @"verilebilece"));
                    // Rows shorter than this are skipped. The stock and date columns are
                    // bounds-checked separately.
                    need = Math.Max(nameCol, barCol) + 1;
                    head = true;
                    // Row counters are kept only for the first header-bearing table.
                    if (!rx.Head) { rx.Head = true; rx.HeadNeed = need; counted = true; }
                    continue;
                }
                if (counted)
                {
                    rx.HeadRows++;
                    if (rx.RowCells.Count < 3) rx.RowCells.Add(r.Count);
                }
                if (counted && RowFilled(r, barCol)) rx.HeadFilled++;
                if (r.Count < need) continue;
                var mbc = Regex.Match((r[barCol].T ?? "") + " " + (r[barCol].Html ?? ""),
                    @"\b(\d{8,14})\b");
                string barkod = mbc.Success ? mbc.Groups[1].Value : null;
                string ad;
                if (nameCol < 0)
                {
                    // Ad sütunu yok: ad barkoddan bulunur; önce hücre
                    // metni, olmazsa ham HTML.
                    ad = null;
                    string hs = null;
                    try
                    {
                        // The text result is kept. The HTML result replaces it only if HTML found
                        // a name or the text had no digit run.
                        hs = barkod = BarkodBul(r[barCol].T, out ad);
                        if (string.IsNullOrWhiteSpace(ad))
                        {
                            var har = BarkodBul(r[barCol].Html, out ad);
                            if (!string.IsNullOrWhiteSpace(ad) || hs == null)
                                barkod = har;
                        }
                    }
                    catch { }
                    if (string.IsNullOrWhiteSpace(ad))
                    {
                        // Katalogda yok: yalnızca barkod uzunluğu kaydedilir.
                        if (!counted || barkod == null) continue;
                        // Only the length is recorded, not the digits.
                        rx.Bilinmeyen.Add(barkod.Length);
                        continue;
                    }
                    ad = ad.Trim();
                }
                else
                {
                    ad = (r[nameCol].T ?? "").Trim();
                    if (Regex.Matches(ad, @"\p{L}").Count < 3)
                        ad = InputText(r[nameCol].Html);
                    if (Regex.Matches(ad, @"\p{L}").Count < 3) continue;
                }
                // Together with the check above, each row adds to HeadFilled at most once. A row
                // counts if it looks filled or yields a drug.
                if (counted && !RowFilled(r, barCol)) rx.HeadFilled++;
                rx.Drugs.Add(ad);
                if (barkod != null) rx.Barcodes.Add(barkod);
                // An empty string keeps RowBarcodes index-aligned with Drugs, Stocks and Nexts.
                // Barcodes skips nulls, so it can be shorter.
                rx.RowBarcodes.Add(barkod ?? "");
                int? stok = null;
                if (stokCol >= 0 && stokCol < r.Count)
                {
                    // Reads a leading integer, sign allowed. "12 kutu" gives 12, and text without
                    // leading digits gives null.
                    var mm = Regex.Match(r[stokCol].T ?? "", @"^\s*(-?\d+)");
                    int s;
                    if (mm.Success && int.TryParse(mm.Groups[1].Value, out s))
                        stok = s;
                }
                rx.Stocks.Add(stok);
                rx.Nexts.Add(verCol >= 0 && verCol < r.Count
                    ? ParseDate((r[verCol].T ?? "") + " " + InputText(r[verCol].Html))
                    : (DateTime?)null);
            }
            // Only the first table that has a header and at least one drug is used.
            if (head && rx.Drugs.Count > 0) break;
        }
        return rx;
    }

    /// <summary>
    /// A row is filled if the barcode cell holds an 8 to 14 digit run, or another cell a 12 to 14
    /// digit run, or any cell a d/m/yyyy date.
    /// </summary>
    private static bool RowFilled(List<Cell> row, int barCol)
    {
        for (int i = 0; i < row.Count; i++)
        {
            string v = (row[i].T ?? "") + " " + InputText(row[i].Html);
            if (Regex.IsMatch(v, i == barCol
                ? @"(?<!\d)\d{8,14}(?!\d)"
                : @"(?<!\d)\d{12,14}(?!\d)")) return true;
            if (Regex.IsMatch(v, @"\d{1,2}[./]\d{1,2}[./]\d{4}")) return true;
        }
        return false;
    }
    // Hücredeki metin türündeki ilk dolu <input> değerini verir.
    private static string InputText(string html)
    {
        foreach (Match m in Regex.Matches(html ?? "", @"<input\b[^>]*>",
                     RegexOptions.IgnoreCase))
        {
            var tipM = Regex.Match(m.Value,
                @"\btype\s*=\s*[""']?(\w+)", RegexOptions.IgnoreCase);
            // An input without a type attribute counts as text.
            if (tipM.Success && !tipM.Groups[1].Value.Equals("text",
                    StringComparison.OrdinalIgnoreCase)) continue;
            var val = Regex.Match(m.Value,
                @"\bvalue\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))",
                RegexOptions.IgnoreCase);
            if (!val.Success) continue;
            string v = WebUtility.HtmlDecode(val.Groups[1].Success ? val.Groups[1].Value
                : val.Groups[2].Success ? val.Groups[2].Value
                : val.Groups[3].Value).Trim();
            if (v.Length > 0) return v;
        }
        return "";
    }
    /// <summary>
    /// True only when a header was found but no row held a drug or looked filled.
    /// </summary>
    public static bool RxBos(Rx rx)
    {
        return rx != null && rx.Head && rx.Drugs.Count == 0 && rx.HeadFilled == 0;
    }
    public static Rx ReadRx(uint timeoutMs)
    {
        // Tüm belgeler sırayla denenir; hiçbirinde reçete yoksa
        // Krom üzerinden okunur.
        List<object> docs;
        // If listing documents fails, null is returned without trying Krom.
        try { docs = Docs(timeoutMs); } catch { return null; }
        foreach (var doc in docs)
        {
            var rx = RxIn(doc, 0);
            if (rx != null) return rx;
        }
        // Reached only when no document held a prescription. Krom errors also give null.
        try { return Krom.ReadRx(Krom.Target()); } catch { return null; }
    }
}
