using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal static partial class Medula
{
    /// <summary>Hasta reçetelerini tarihine göre kontrol edip renklendirir.</summary>
    private static int ColorTable(dynamic tableObj, DateTime today)
    {
        dynamic body = tableObj.rows;
        int n = (int)body.length;
        int cANA = -1, cISTEN = -1, cALAN = -1, rHead = -1;

        // Stops at the first row naming both the medicine and the may-be-written column; the
        // prescription-number column is optional and stays -1 if absent.
        for (int i = 0; i < n && rHead < 0; i++)
        {
            dynamic cells = body.item(i).cells;
            int m = (int)cells.length;
            for (int j = 0; j < m; j++)
            {
                string txt = Key(Str(cells.item(j).innerText));
                if (txt.Contains("ilaçadı") || txt.Contains("ilacadı"))
                    cANA = j;
                else if (txt.Contains("verilebilece"))
                    cISTEN = j;
                else if (txt.Contains("reçeteno") || txt.Contains("receteno"))
                    cALAN = j;
            }
            if (cANA >= 0 && cISTEN >= 0)
                rHead = i;
        }
        if (rHead < 0) return 0;

        var hdr = body.item(rHead);
        // The data-ezn marker keeps repeat calls from inserting the extra column twice.
        if (Str(hdr.getAttribute("data-ezn")) != "1")
        {
            dynamic newCell = hdr.insertCell(cISTEN + 1);
            newCell.innerHTML = "Yazılabilir<br>Tarih";
            try
            {
                // Copying the header style is best-effort; any failure is ignored.
                newCell.className = hdr.cells.item(cANA).className;
            }
            catch { }
            newCell.style.cssText = "font-weight:bold;text-align:center;white-space:nowrap";
            hdr.setAttribute("data-ezn", "1");
        }

        var baslangicRenk = new Dictionary<string, int>();
        int renkSayac = 0;

        for (int r = rHead + 1; r < n; r++)
        {
            dynamic row = body.item(r);
            dynamic cells = row.cells;
            // Rows too short to hold both needed cells are skipped.
            if ((int)cells.length <= Math.Max(cANA, cISTEN)) continue;

            DateTime? d = ParseDate(Str(cells.item(cISTEN).innerText).Trim());
            if (cALAN >= 0)
            {
                string a = Str(cells.item(cALAN).innerText).Trim();
                if (a.Length > 0)
                {
                    // Numbers get indexes in first-seen order, and colours repeat cyclically: with
                    // a five-colour palette, the sixth distinct number reuses the first colour.
                    if (!baslangicRenk.TryGetValue(a, out int k))
                    {
                        k = baslangicRenk.Count;
                        baslangicRenk[a] = k;
                    }
                    cells.item(cALAN).style.backgroundColor = RxColors[k % RxColors.Length];
                    cells.item(cALAN).style.fontWeight = "bold";
                }
            }
            if (d.HasValue)
                cells.item(cANA).style.backgroundColor = d.Value.Date > today.Date ? "#ffb6b6" : "#8cf08c";

            string w = WritableHtml(d, today);
            if (Str(row.getAttribute("data-ezn")) == "1")
            {
                dynamic nc = cells.item(cISTEN + 1);
                if (Str(nc.innerHTML) != w) nc.innerHTML = w;
            }
            else
            {
                dynamic nc = row.insertCell(cISTEN + 1);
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
