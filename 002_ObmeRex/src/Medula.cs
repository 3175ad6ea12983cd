using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

// Medula Kisi-Ilac listesi okuyucu.
internal static partial class Medula
{
    private static object FindTable(object docObj, int depth, out object owner)
    {
        owner = null;
        dynamic doc = docObj;

        // 1) tam beklenen yol
        try
        {
            object hedef = doc.getElementById(TableId);
            if (hedef != null) { owner = docObj; return hedef; }
        }
        catch { }

        // 2) ilk uc satirindan biri ilac basligi olan table
        try
        {
            bool tamam = false;
            try { tamam = MayHaveDrugHead(Str(doc.body.innerText)); }
            catch { }
            // The exception is caught by the catch below, so only the table scan is skipped when
            // the body text lacks a drug header. The frame search still runs.
            if (!tamam) throw new OperationCanceledException();  // yalniz bu belge icin arama biter
            dynamic tablolar = doc.getElementsByTagName("table");
            int n = (int)tablolar.length;
            for (int i = 0; i < n; i++)
            {
                dynamic tablo = tablolar.item(i);
                dynamic satirlar = tablo.rows;
                int rn = (int)satirlar.length;
                for (int r = 0; r < Math.Min(rn, 3); r++)
                {
                    dynamic hucreler = satirlar.item(r).cells;
                    List<string> parca = new List<string>();
                    int hn = (int)hucreler.length;
                    for (int h = 0; h < hn; h++)
                        parca.Add(Str(hucreler.item(h).innerText));
                    if (DrugHead(parca)) { owner = docObj; return tablo; }
                }
            }
        }
        catch { }

        // A document at depth 4 is still searched itself, but its frames are not.
        if (depth > 3) return null;

        // 3) ic cerceveler
        try
        {
            dynamic frames = doc.frames;
            int n = (int)frames.length;
            for (int i = 0; i < n; i++)
            {
                try
                {
                    object sub = frames.item(i).document;
                    object sonuc = FindTable(sub, depth + 1, out owner);
                    if (sonuc != null) return sonuc;
                }
                catch { /* capraz-kaynak cerceve */ }
            }
        }
        catch { }

        return null;
    }

    // T2 tarih hucresi "23/04/2026" bicimindedir.
    private static DateTime? ParseDate(string s)
    {
        Match m = Regex.Match(s ?? "", @"(\d{1,2})[/\.](\d{1,2})[/\.](\d{4})");
        if (!m.Success) return null;
        // The day comes first, then the month: "23/04/2026" or "23.04.2026" gives 23 April 2026.
        // An impossible date such as 31/02/2026 makes the constructor throw, and the method
        // returns null.
        try { return new DateTime(int.Parse(m.Groups[3].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[1].Value)); }
        catch { return null; }
    }

    // "Etiket : deger": hucreler ayri ayri gelir ("Ortak Sağlık Güvencesi",
    // ":", "Emekli Sandığı"); esleme etikete, deger sagdaki.
    private static string LabelValue(List<string> cells, string label)
    {
        for (int i = 0; i < cells.Count; i++)
        {
            // Trailing colons and spaces are trimmed, so "Label :" also matches.
            if (!string.Equals(cells[i].TrimEnd(':', ' '), label, StringComparison.OrdinalIgnoreCase)) continue;
            // This looks at most four cells to the right, skipping empty and ":" cells. If the
            // label or a value is missing, the method returns "".
            for (int k = i + 1; k < Math.Min(cells.Count, i + 5); k++)
                if (cells[k].Length > 0 && cells[k] != ":") return cells[k];
        }
        return "";
    }

    public static Page Read(out string error)
    {
        return Read(out error, 3000);
    }
}
