using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

/// <summary>
/// Medula "Hasta İlaç Bilgileri" sayfasından (form1:tableExKisiIlacList) veri çeker.
/// Form zaten hastayı listelemiş; açık olan sayfa yeniden okunur.
/// </summary>
internal static partial class Medula
{
    public static Page Read(out string error, uint timeoutMs)
    {
        error = null;
        List<object> docs;
        try { docs = Docs(timeoutMs); }
        catch (Exception e) { error = "Medula penceresine ulaşılamadı: " + e.Message; return null; }

        // With no windows, KromPage is tried first. Its sync flag is set only when timeoutMs is at
        // least 3000.
        if (docs.Count == 0)
        {
            Page kp = KromPage(timeoutMs >= 3000);
            if (kp != null) return kp;
            error = "Medula penceresi bulunamadı.\nEczane programınızda Medula açık olmalı.";
            return null;
        }

        // The first window where FindTable succeeds is read whole. A failure while reading it
        // returns the error without trying the remaining windows.
        foreach (object docObj in docs)
        {
            object owner;
            object table = FindTable(docObj, 0, out owner);
            if (table == null) continue;

            try
            {
                dynamic doc = owner;
                return ParseHtml((string)doc.body.outerHTML);
            }
            catch (Exception e)
            {
                error = "Medula sayfası okunamadı: " + e.Message;
                return null;
            }
        }

        // COM'da tablo yoksa (yeni arayüz varyasyonu) krom devreye girer
        Page kp2 = KromPage(timeoutMs >= 3000);
        if (kp2 != null) return kp2;
        error = "Medula'da hastanın İLAÇ LİSTESİ sayfası açık değil.\n\n" +
                "Medula'da hastayı sorgulayıp ilaç listesi ekrandayken tekrar deneyin (Ctrl+Alt+R).";
        return null;
    }

    // --- COM'dan okunamayan Medula için: krom ---
    private static Page KromPage(bool sync)
    {
        // Any failure becomes null, so Read reports its own message instead.
        try { return Krom.ReadPage(Krom.Target(), sync); }
        catch { return null; }
    }

    // -------------------------------------------------------------- okuma
    private static string Clean(string s)
    {
        // Tags become a space before decoding, so words of neighbouring cells don't fuse, and text
        // decoded from entities is not stripped as tags.
        s = Regex.Replace(s, "<[^>]+>", " ");
        s = WebUtility.HtmlDecode(s);
        return Regex.Replace(s, "\\s+", " ").Trim();
    }

    /// Bir pencerenin TÜM hücreleri (etiket->değer okuması için), açılış sırasına göre.
    private static List<string> AllCells(string html)
    {
        var found = new List<KeyValuePair<int, string>>();
        var stack = new Stack<int>();
        foreach (Match t in CellTag.Matches(html))
        {
            // An empty group 1 is treated as an opening tag, which pushes where its content
            // starts. A closing tag pairs with the latest open one, and a closing tag with nothing
            // open is dropped. Cells still open at the end are never added.
            if (t.Groups[1].Value.Length == 0) stack.Push(t.Index + t.Length);
            else if (stack.Count > 0)
            {
                int s = stack.Pop();
                found.Add(new KeyValuePair<int, string>(s, Clean(html.Substring(s, t.Index - s))));
            }
        }
        // Inner cells close before outer ones, so found is filled in closing order. Sorting on the
        // content start restores opening order, which LabelLoose relies on to find a value after
        // its label.
        return found.OrderBy(x => x.Key).Select(x => x.Value).ToList();
    }

    private static string SliceTable(string html, int start)
    {
        int depth = 0;
        // start must point at an opening table tag. The slice ends where depth returns to zero,
        // and if the tags never balance, the rest of the html is returned.
        foreach (Match t in new Regex("<(/?)table\\b[^>]*>", RegexOptions.IgnoreCase).Matches(html, start))
        {
            if (t.Groups[1].Value.Length == 0) depth++;
            else { depth--; if (depth == 0) return html.Substring(start, t.Index + t.Length - start); }
        }
        return html.Substring(start);
    }

    // Bu tablonun KENDİ hücre/satırları — iç tablolar atlanır. Her hücrenin yanında HTML'i de tutulur
    // (rowspan/vurgu taşımak için).
    private static System.Collections.Generic.List<System.Collections.Generic.List<Cell>> TopRows(string tbl)
    {
        var rows = new System.Collections.Generic.List<System.Collections.Generic.List<Cell>>();
        System.Collections.Generic.List<Cell> row = null;
        int depth = 0, cellStart = -1, cellOpen = 0;
        bool cellHeader = false;
        // A cell ends at the next tr, td or th tag or at its closing tag, so an omitted closing
        // tag still ends it. Html starts at the opening tag and T starts after it.
        Action<int> EndCell = pos =>
        {
            if (cellStart >= 0 && row != null)
            {
                string h = tbl.Substring(cellOpen, pos - cellOpen);
                row.Add(new Cell { H = cellHeader, T = Clean(tbl.Substring(cellStart, pos - cellStart)), Html = h });
            }
            cellStart = -1;
        };
        foreach (System.Text.RegularExpressions.Match t in TableTag.Matches(tbl))
        {
            bool end = t.Groups[1].Value.Length > 0;
            string name = t.Groups[2].Value.ToLowerInvariant();
            // Only tags at depth 1 belong to this table. Inner tables end up inside the text of
            // their enclosing cell, and the outer table's own closing tag ends a pending cell.
            if (name == "table") { if (end) { if (depth == 1) EndCell(t.Index); depth--; } else depth++; continue; }
            if (depth != 1) continue;
            if (name == "tr")
            {
                EndCell(t.Index);
                if (!end) { row = new System.Collections.Generic.List<Cell>(); rows.Add(row); }
            }
            else if (!end)
            {
                EndCell(t.Index);
                cellOpen = t.Index;
                cellStart = t.Index + t.Length;
                cellHeader = name == "th";
                // A cell that comes before any tr starts an implicit row.
                if (row == null) { row = new System.Collections.Generic.List<Cell>(); rows.Add(row); }
            }
            else EndCell(t.Index);
        }
        return rows;
    }

    /// rowspan ile uzayan hücreleri alt satırlarda tekrar eder; yoksa sonraki sütunlar
    /// bir kayar ve yanlış hücre okunur.
    private static System.Collections.Generic.List<System.Collections.Generic.List<Cell>> FillSpans(
        System.Collections.Generic.List<System.Collections.Generic.List<Cell>> rows)
    {
        var outRows = new System.Collections.Generic.List<System.Collections.Generic.List<Cell>>();
        var pending = new System.Collections.Generic.Dictionary<int, System.Collections.Generic.KeyValuePair<int, Cell>>();
        foreach (var raw in rows)
        {
            var full = new System.Collections.Generic.List<Cell>();
            int i = 0;
            while (true)
            {
                System.Collections.Generic.KeyValuePair<int, Cell> p;
                // pending maps a column index to (rows still to fill, copied cell). Carried cells
                // are placed before any raw cell is taken, so raw cells shift right past them. For
                // example, rowspan="3" at column 0 is stored with count 2, the next two rows get
                // the copy at column 0, and then the entry is removed.
                if (pending.TryGetValue(full.Count, out p))
                {
                    if (p.Key <= 1) pending.Remove(full.Count); else pending[full.Count] = new System.Collections.Generic.KeyValuePair<int, Cell>(p.Key - 1, p.Value);
                    full.Add(p.Value);
                    continue;
                }
                if (i >= raw.Count) break;
                Cell c = raw[i++];
                // The pattern is anchored at the start, so only the cell's own opening tag is
                // examined and not nested markup. At most three digits are read.
                var m = System.Text.RegularExpressions.Regex.Match(c.Html ?? "", "^<t[dh]\\b[^>]*\\browspan\\s*=\\s*[\"']?(\\d{1,3})",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                int span;
                if (m.Success && int.TryParse(m.Groups[1].Value, out span) && span > 1)
                    pending[full.Count] = new System.Collections.Generic.KeyValuePair<int, Cell>(span - 1, new Cell { H = c.H, T = c.T, Html = "" });
                full.Add(c);
            }
            outRows.Add(full);
        }
        return outRows;
    }

    /// O satırdaki — başlıkta olmayan — SARI hücreyi döndürür. Sayfayı açan kişi/sistem
    /// "Son Verilen İlaç" için adı ORADAN koyabiliyor.
    private static string SubstituteIn(System.Collections.Generic.List<Cell> row, System.Collections.Generic.Dictionary<string, int> map)
    {
        return SubstituteIn(row, map, null);
    }
    private static string SubstituteIn(System.Collections.Generic.List<Cell> row, System.Collections.Generic.Dictionary<string, int> map, System.Collections.Generic.HashSet<int> skip)
    {
        // Columns mapped to known headers, plus the skipped ones, are never candidates.
        var seen = new System.Collections.Generic.HashSet<int>(map.Values);
        if (skip != null) seen.UnionWith(skip);
        for (int j = 0; j < row.Count; j++)
        {
            if (seen.Contains(j)) continue;
            Cell c = row[j];
            string v = (c.T ?? "").Trim();
            if (!IsYellow(c.Html)) continue;
            // İLAÇ ADI bir KELİMEDİR. Sarı hücrelerde "9 Gün", tarih ya da durum yazısı da
            // bulunabiliyor. Rakam/tarih içeren ya da harfi az olan hücre ad değildir.
            if (System.Text.RegularExpressions.Regex.Matches(v, "\\p{L}").Count < 3) continue;
            if (System.Text.RegularExpressions.Regex.IsMatch(v, @"\d{1,2}[./]\d{1,2}[./]\d{2,4}")) continue;
            if (System.Text.RegularExpressions.Regex.IsMatch(v.ToLower(U.TR), @"^\d*\s*(gün|gun|ay|hafta)\b")) continue;
            if (DurumYazisi.IsMatch(v.ToLower(U.TR))) continue;
            return v;
        }
        return "";
    }

    // Hücrenin arka rengi sarı mı: bilinen sarı renk adları ya da kırmızısı ve yeşili
    // yüksek, mavisi düşük bir hex renk.
    private static bool IsYellow(string html)
    {
        if (string.IsNullOrEmpty(html)) return false;
        foreach (Match m in System.Text.RegularExpressions.Regex.Matches(html,
            @"(?:background(?:-color)?\s*:\s*|bgcolor\s*=\s*[""']?)(#[0-9a-f]{3,6}|[a-z]+)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            string c = m.Groups[1].Value.ToLowerInvariant();
            if (c == "yellow" || c == "lightyellow" || c == "khaki" || c == "lemonchiffon"
                || c == "gold" || c == "palegoldenrod" || c == "lightgoldenrodyellow") return true;
            if (!c.StartsWith("#")) continue;
            string h = c.Substring(1);
            // Three-digit hex is expanded: #fd0 becomes #ffdd00. Four or five digits fail the
            // length check and are skipped.
            if (h.Length == 3) h = "" + h[0] + h[0] + h[1] + h[1] + h[2] + h[2];
            int r, g, b;
            if (h.Length != 6 || !System.Int32.TryParse(h.Substring(0, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out r)
                || !System.Int32.TryParse(h.Substring(2, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out g)
                || !System.Int32.TryParse(h.Substring(4, 2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out b)) continue;
            // Sarı: kırmızı-yeşil yüksek ve birbirine yakın, mavi geride (#FFFF00 gibi).
            if (r >= 200 && g >= 200 && b <= 190 && System.Math.Abs(r - g) <= 50) return true;
        }
        return false;
    }

    private static bool MayHaveDrugHead(string text)
    {
        string k = Key(text == null ? "" : text);
        return k.Contains("verilebilece") && (k.Contains("ilaçadı") || k.Contains("ilacadı"));
    }
    private static bool DrugHead(IEnumerable<string> cells)
    {
        var ks = cells.Select(Key).ToList();
        // A row containing a "barkod" cell is never taken as the drug header.
        if (ks.Any(x => x == "barkod")) return false;
        // The 30-character limit keeps long text cells that happen to mention these words out.
        int drug = ks.FindIndex(x => x.Length <= 30 && (x.Contains("ilaçadı") || x.Contains("ilacadı")));
        int next = ks.FindIndex(x => x.Length <= 30 && x.Contains("verilebilece"));
        // iki başlığı birden taşıyan tek hücre (colspan'lı ipucu) gerçek başlık değil
        return drug >= 0 && next >= 0 && drug != next;
    }

    // Rapor numarası yoksa Medula hücreye '-', '--' ya da 'YOK' basıyor; bunlar boş sayılır.
    private static string RaporDegeri(string s)
    {
        // Leading and trailing spaces, dashes and slashes are trimmed, so "-" and "--" become
        // empty. "0" also counts as no report.
        s = (s ?? "").Trim(new char[] { ' ', '-', '/' });
        return System.Text.RegularExpressions.Regex.IsMatch(s.ToLower(U.TR), "^(yok|hayır|hayir|raporsuz|0)$") ? "" : s;
    }

    internal static Page ParseHtml(string html)
    {
        Page page = new Page();
        List<string> cells = AllCells(html);

        page.Tc = LabelValue(cells, "T.C. Kimlik Numarası");
        page.Name = LabelValue(cells, "Adı / Soyadı");
        page.BirthDate = ParseDate(LabelValue(cells, "Doğum Tarihi"));

        // 1) tabloyu kimliğiyle bul
        MatchCollection ids = Regex.Matches(html, @"<table\b[^>]*\bid=[""']?" + Regex.Escape(TableId) + @"[""'\s>]",
            RegexOptions.IgnoreCase);
        List<List<Cell>> rows = null;
        // Only the first table with this id is used.
        if (ids.Count > 0) rows = TopRows(SliceTable(html, ids[0].Index));
        else
        {
            // 2) eski/yeni ad varyasyonu: başlıkta "ilacadı" + "verilebilece" geçen tabloyu ara.
            MatchCollection all = Regex.Matches(html, @"<table\b", RegexOptions.IgnoreCase);
            foreach (Match m in all)
            {
                List<List<Cell>> r = TopRows(SliceTable(html, m.Index));
                // The header must be among the first three rows of the table.
                var heads = r.Take(3);
                if (heads.Any(t => DrugHead(t.Select(c => c.T)))) { rows = r; break; }
            }
            // Tabloyu bulamazsak vazgeç.
            if (rows == null) return page;
        }

        rows = FillSpans(rows);

        // Başlık satırındaki sütun adlarını alanlara eşle; indekse dayanmıyor.
        Dictionary<string, int> map = new Dictionary<string, int>();
        int headerCount = 0;
        var reportCells = new List<int>();
        var headerSkip = new System.Collections.Generic.HashSet<int>();
        foreach (List<Cell> raw in rows)
        {
            bool hasTh = raw.Any(c => c.H);
            // A row with any th is a header, and so is a td row that passes DrugHead before any
            // mapping exists. A header without a drug column leaves the current map in place, and
            // the row is still skipped.
            if (hasTh || (map.Count == 0 && DrugHead(raw.Select(c => c.T))))
            {
                var m = new Dictionary<string, int>();
                var repCells = new List<int>();
                // Tarih/rapor başlıklı sütunlar son verilen ilaç adayı değildir.
                var skip = new System.Collections.Generic.HashSet<int>();
                for (int j = 0; j < raw.Count; j++)
                {
                    // Lowercased with Turkish culture, with whitespace and dots removed, so
                    // "Reçete No." becomes "reçeteno". The first matching test wins, so reordering
                    // the tests changes the mapping.
                    var key = Regex.Replace(raw[j].T.ToLower(U.TR), @"[\s\.]", "");
                    if (key.Contains("ilaçadı") || key.Contains("ilacadı")) m["drug"] = j;
                    else if (key.Contains("alım") || key.Contains("alim")) m["bought"] = j;
                    else if (key.Contains("verilebilece")) m["next"] = j;
                    else if (key.StartsWith("rap")) { m["report"] = j; repCells.Add(j); }
                    else if (key.Contains("reçeteno") || key.Contains("receteno")) m["rx"] = j;
                    else if (key == "adet") m["qty"] = j;
                    else if (key.Contains("kullanım") || key.Contains("kullanim")) m["usage"] = j;
                    // Skip is built separately from the map, so a date column is excluded even
                    // when it maps to no field.
                    if (key.Contains("yazılabil") || key.Contains("verilebil") || key.Contains("tarih") || key.StartsWith("rap"))
                        skip.Add(j);
                }
                // Rows shorter than the highest mapped column + 1 are skipped below, which keeps
                // vals[map[key]] in range. For example, drug at 0 and qty at 6 mean rows with
                // fewer than 7 cells are skipped.
                if (m.ContainsKey("drug")) { map = m; headerCount = m.Values.Max() + 1; reportCells = repCells; headerSkip = skip; }
                continue;
            }
            if (map.Count == 0 || raw.Count < headerCount) continue;

            string[] vals = raw.Select(c => c.T).ToArray();
            Func<string, string> get = key => map.ContainsKey(key) ? vals[map[key]] : "";

            string drug = get("drug");
            // Only 8 to 14 digits in parentheses at the very end are taken as the barcode: "X
            // (12345678)" gives barcode "12345678" and name "X".
            Match bc = Regex.Match(drug, @"\((\d{8,14})\)\s*$");
            string barcode = bc.Success ? bc.Groups[1].Value : "";
            string name = Regex.Replace(drug, @"\s*\(\d{8,14}\)\s*$", "").Trim();
            // Rows without a drug name, such as blank rows, are dropped.
            if (name.Length == 0) continue;

            int qty;
            // The first digit run in the cell is used. With no digits, qty stays 0.
            Int32.TryParse(Regex.Match(get("qty"), @"\d+").Value, out qty);

            page.Rows.Add(new Row
            {
                Barcode = barcode,
                Drug = name,
                RxNo = get("rx"),
                Usage = get("usage"),
                Report = reportCells.Select(j => RaporDegeri(vals[j])).FirstOrDefault(x => x.Length > 0) ?? "",
                Bought = ParseDate(get("bought")),
                Next = ParseDate(get("next")),
                Qty = qty,
                Given = SubstituteIn(raw, map, headerSkip),
            });
        }

        // Sayfalama kutusunda birden çok sayı varsa tablonun başka sayfaları da vardır.
        {
            System.Text.RegularExpressions.Match box =
                System.Text.RegularExpressions.Regex.Match(html, "<table\\b[^>]*\\bid=[\"']?" + System.Text.RegularExpressions.Regex.Escape("form1:tableExKisiIlacList:box1") + "[\"'\\s>]", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // One number means a single page. More than one means the other pages are not part of
            // this result.
            if (box.Success && System.Text.RegularExpressions.Regex.Matches(Clean(SliceTable(html, box.Index)), "\\d+").Count > 1) page.MorePages = true;
        }

        return page;
    }

    // Etiketi boşluk ve noktalama yok sayılarak bulur; ardından gelen ilk dolu hücre değerdir.
    private static decimal LabelAmount(List<string> cells, string label)
    {
        decimal v;
        string s = LabelLoose(cells, label);
        return System.Text.RegularExpressions.Regex.IsMatch(s, @"^\s*[\d\.,]+\s*$")
            && U.TryParseAmount(s, out v) ? v : 0m;
    }
    private static string LabelLoose(List<string> cells, string label)
    {
        System.Func<string, string> norm = s => System.Text.RegularExpressions.Regex.Replace((s ?? "").ToLower(U.TR), @"[\s\.\:\*\(\)]", "");
        string target = norm(label);
        for (int i = 0; i < cells.Count; i++)
        {
            if (norm(cells[i]) != target) continue;
            // The value is looked for in the next four cells only. Empty cells and a lone ":" are
            // passed over.
            for (int j = i + 1; j < System.Math.Min(cells.Count, i + 5); j++)
            {
                if (cells[j].Length > 0 && cells[j] != ":") return cells[j];
            }
        }
        return "";
    }

    // İlaç adı sütununun anahtarı mı (yalnız kısa etiketler).
    private static bool RxNameKey(string k)
    {
        return k == "adı" || k == "adi" ||
            (k.Length <= 12 && (k.Contains("ilaçadı") || k.Contains("ilacadı")
                || k.Contains("ilaçadi") || k.Contains("ilacadi") || k.Contains("ilacınadı")));
    }

    // --- Medula tablolarını yalnız yapı ve başlık kelimeleriyle özetler; hasta verisi içermez.
    public static string RxShape(string html)
    {
        var parts = new System.Collections.Generic.List<string>();
        foreach (Match tm in System.Text.RegularExpressions.Regex.Matches(html ?? "",
            "<table\\b[^>]*>", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            var rows = TopRows(SliceTable(html, tm.Index));
            // Short cells only, so body text that mentions "barkod" does not mark a header.
            int hi = rows.FindIndex(r => r.Any(c => (c.T ?? "").Length <= 40 &&
                (c.T ?? "").ToLower(U.TR).Contains("barkod")));
            if (hi < 0 || hi > 5) continue; // başlık ilk satırlarda olmalı
            var idMatch = System.Text.RegularExpressions.Regex.Match(tm.Value, "\\bid=[\"']?([A-Za-z0-9_:.\\-]{1,40})",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            var head = rows[hi].Select(c => {
                string t = (c.T ?? "").ToLower(U.TR).Trim();
                if (t.Length == 0) return "-";
                var ws = System.Text.RegularExpressions.Regex.Matches(t, "\\p{L}+")
                    .Cast<Match>().Select(x => x.Value).Where(x => ShapeWords.Contains(x)).ToList();
                return t.Length <= 40 && ws.Count > 0 ? string.Join("+", ws.Distinct()) : "?";
            });
            parts.Add((idMatch.Success ? idMatch.Groups[1].Value : "kimliksiz") + " " + rows.Count
                + " satır, hücre " + string.Join("/", rows.Skip(hi).Take(3).Select(x => x.Count))
                + ", başlık: " + string.Join("|", head.Take(16)));
            if (parts.Count == 2) break; // ilk 2 tablo yeter; yanıtlar şişmesin
        }
        return "tablo şekli: " + (parts.Count == 0 ? "barkod başlıklı tablo yok" : string.Join(" ; ", parts));
    }
}
