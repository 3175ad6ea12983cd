using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows.Forms;

static partial class Medula {
  // ---------- Page parsing ----------
  static Page Parse(dynamic docObj, dynamic tableObj) {
    dynamic doc = docObj;
    dynamic table = tableObj;
    var p = new Page();
    var txts = new List<string>();
    dynamic tds = doc.getElementsByTagName("TD");
    // Label search scans at most 4000 cells.
    int n = Math.Min((int)tds.length, 4000);
    for (int i = 0; i < n; i++) txts.Add(Txt(tds.item(i)));
    p.Tc = LabelValue(txts, "T.C. Kimlik Numarası");
    p.Name = LabelValue(txts, "Adı / Soyadı");
    // header detection from the table's own column names
    var map = new Dictionary<string, int>(); int headerCount = 0;
    int rows = (int)table.rows.length;
    for (int r = 0; r < rows; r++) {
      dynamic tr = table.rows.item(r); dynamic cells = tr.cells; int cc = (int)cells.length;
      if (cc == 0) continue;
      bool isHead = false;
      for (int i = 0; i < cc && !isHead; i++) { try { isHead = (((string)cells.item(i).tagName).ToUpperInvariant() == "TH"); } catch { } }
      if (isHead) {
        var m2 = new Dictionary<string, int>();
        for (int i = 0; i < cc; i++) {
          // Whitespace and dots are removed after lowercasing with U.TR, so "İlaç Adı" matches
          // "ilaçadı".
          string h = Regex.Replace(Txt(cells.item(i)).ToLower(U.TR), @"[\s\.]", "");
          if (h.Contains("ilaçadı") || h.Contains("ilacadı")) m2["drug"] = i;
          else if (h.Contains("alım") || h.Contains("alim")) m2["bought"] = i;
          else if (h.Contains("verilebilece")) m2["next"] = i;
          else if (h.StartsWith("rap")) m2["report"] = i;
          else if (h.Contains("reçeteno") || h.Contains("receteno")) m2["rx"] = i;
          else if (h == "adet") m2["qty"] = i;
          else if (h.Contains("kullanım") || h.Contains("kullanim")) m2["usage"] = i;
        }
        // A header row is adopted only if it has a drug column. headerCount is one past the highest
        // mapped index, so with drug at 0 and qty at 5, rows under 6 cells are skipped.
        if (m2.ContainsKey("drug")) { map = m2; headerCount = m2.Values.Max() + 1; }
        continue;
      }
      if (map.Count == 0 || cc < headerCount) continue;
      var vals = new string[cc];
      for (int i = 0; i < cc; i++) vals[i] = Txt(cells.item(i));
      Func<string, string> g = key => map.ContainsKey(key) ? vals[map[key]] : "";
      string dr = Regex.Replace(g("drug"), @"\s*\(\d{8,14}\)\s*$", "").Trim();  // strip barcode
      if (dr.Length == 0) continue;
      // The first digit run is taken, and no digits gives 0.
      int qt = 0; var qm = Regex.Match(g("qty"), @"\d+"); if (qm.Success) int.TryParse(qm.Value, out qt);
      p.Rows.Add(new Row {
        Drug = dr,
        RxNo = g("rx"),
        Usage = g("usage"),
        Report = g("report").Trim(' ', '-', '/'),
        Bought = ParseDate(g("bought")),
        Next = ParseDate(g("next")),
        Qty = qt,
        Given = SubstituteIn(TopRows("<table>" + (string)tr.outerHTML + "</table>")[0], map)
      });
    }
    // More pages are assumed when the box text holds over one number. Any failure is swallowed.
    try { object box = doc.getElementById("form1:tableExKisiIlacList:box1"); if (box != null && Regex.Matches(Txt(box), @"\d+").Count > 1) p.MorePages = true; } catch { }
    return p;
  }
}
