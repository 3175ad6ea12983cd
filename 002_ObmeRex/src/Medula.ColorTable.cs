using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static partial class Medula
{
    /// <summary>Hasta reçetelerini tarihine göre kontrol edip renklendirir.</summary>
    private static int ColorTable(dynamic tableObj, DateTime today)
    {
        dynamic rows = tableObj.rows;
        int n = (int)rows.length;
        int cIlac = -1, cTarih = -1, cRecete = -1, rHead = -1;

        // Stops at the first row naming both the medicine and the may-be-written column; the
        // prescription-number column is optional and stays -1 if absent.
        for (int i = 0; i < n && rHead < 0; i++)
        {
            dynamic cells = rows.item(i).cells;
            int m = (int)cells.length;
            for (int j = 0; j < m; j++)
            {
                string txt = Key(Str(cells.item(j).innerText));
                if (txt.Contains("ilaçadı") || txt.Contains("ilacadı"))
                    cIlac = j;
                else if (txt.Contains("verilebilece"))
                    cTarih = j;
                else if (txt.Contains("reçeteno") || txt.Contains("receteno"))
                    cRecete = j;
            }
            if (cIlac >= 0 && cTarih >= 0)
                rHead = i;
        }
        if (rHead < 0) return 0;

        var hdr = rows.item(rHead);
        // The data-ezn marker keeps repeat calls from inserting the extra column twice.
        if (Str(hdr.getAttribute("data-ezn")) != "1")
        {
            dynamic newCell = hdr.insertCell(cTarih + 1);
            newCell.innerHTML = "Yazılabilir<br>Tarih";
            try
            {
                // Copying the header style is best-effort; any failure is ignored.
                newCell.className = hdr.cells.item(cIlac).className;
            }
            catch { }
            newCell.style.cssText = "font-weight:bold;text-align:center;white-space:nowrap";
            hdr.setAttribute("data-ezn", "1");
        }

        var receteRenk = new Dictionary<string, int>();
        int renkSayac = 0;

        for (int r = rHead + 1; r < n; r++)
        {
            dynamic row = rows.item(r);
            dynamic cells = row.cells;
            // Rows too short to hold both needed cells are skipped.
            if ((int)cells.length <= Math.Max(cIlac, cTarih)) continue;

            DateTime? d = ParseDate(Str(cells.item(cTarih).innerText).Trim());
            if (cRecete >= 0)
            {
                string a = Str(cells.item(cRecete).innerText).Trim();
                if (a.Length > 0)
                {
                    // Numbers get indexes in first-seen order, and colours repeat cyclically: with
                    // a five-colour palette, the sixth distinct number reuses the first colour.
                    if (!receteRenk.TryGetValue(a, out int k))
                    {
                        k = receteRenk.Count;
                        receteRenk[a] = k;
                    }
                    cells.item(cRecete).style.backgroundColor = RxColors[k % RxColors.Length];
                    cells.item(cRecete).style.fontWeight = "bold";
                }
            }
            if (d.HasValue)
                cells.item(cIlac).style.backgroundColor = d.Value.Date > today.Date ? "#ffb6b6" : "#8cf08c";

            string w = WritableHtml(d, today);
            if (Str(row.getAttribute("data-ezn")) == "1")
            {
                dynamic nc = cells.item(cTarih + 1);
                if (Str(nc.innerHTML) != w) nc.innerHTML = w;
            }
            else
            {
                dynamic nc = row.insertCell(cTarih + 1);
                nc.innerHTML = w;
                nc.style.cssText = "background-color:#90ee90;color:#0645ad;" +
                                   "font-weight:bold;white-space:nowrap;padding:2px 6px";
                row.setAttribute("data-ezn", "1");
            }
            // Counts every processed row, whether or not its date parsed.
            renkSayac++;
        }
        return renkSayac;
    }
}
