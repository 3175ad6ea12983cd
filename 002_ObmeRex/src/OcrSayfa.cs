/*
 * Turns OCR words with bounding rectangles into a simple HTML page that the parsers called in
 * Okunur can read. Lines groups words into rows by vertical centre and Segs cuts each row into
 * cells at wide horizontal gaps. A row that HeadRow accepts becomes a table header: Cols and Canon
 * map its cells to fixed column names, and Govde assigns the rows below it to those columns by
 * horizontal overlap. Any other row becomes a one-row table of label and value cells. Cell text is
 * cleaned by Digits and FixDrug. The only shared state is the brands dictionary, built once under
 * brandGate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using static EkranOcr;

internal static class OcrSayfa {
    /// <summary>
    /// Folded header spellings and their display names, used only by Canon's fuzzy fallback.
    /// </summary>
    static readonly string[][] Heads = {
        new[]{"ilacadi","İlaç Adı"}, new[]{"verilebilecegitarih","Verilebileceği Tarih"},
        new[]{"verilebilecegi","Verilebileceği Tarih"}, new[]{"receteno","Reçete No"}, new[]{"barkod","Barkod"},
        new[]{"adet","Adet"}, new[]{"ilacalimtarihi","İlaç Alım Tarihi"},
    };
    // Kolon anlamli ifadeler; anahtar Fold uygulanmis hali.
    static readonly string[][] Phrases = {
        new[]{"recetetarihi","Reçete Tarihi"}, new[]{"ilacalimtarihi","İlaç Alım Tarihi"},
        new[]{"verilebilecegitarih","Verilebileceği Tarih"}, new[]{"adetperiyotdoz","Adet / Periyot / Doz"},
        new[]{"receteno","Reçete No"}, new[]{"ilacadi","İlaç Adı"}, new[]{"verilebilecegi","Verilebileceği Tarih"},
        new[]{"barkod","Barkod"}, new[]{"stkraf","Stk/Raf"}, new[]{"adet","Adet"},
        new[]{"adi","Adı"}, new[]{"tutar","Tutar"}, new[]{"fark","Fark"}, new[]{"rapor","Rapor"},
        new[]{"msj","Msj"}, new[]{"esd","Eşd"}, new[]{"kullanim","Kullanım"},
    };

    /// <summary>
    /// brands maps a folded first word of each DrugCatalog item name to that word's catalog
    /// spelling. It stays null until the first FixDrug call that gets past its early checks.
    /// </summary>
    static readonly object brandGate = new object();
    static Dictionary<string, string> brands;

    public static string Fold(string s) {     // kucuk harf, Turkce harfler ASCII, yalniz harf/rakam
        // Example: "İlaç Adı" becomes "ilaç adı" under tr-TR lowercasing and then "ilacadi". Other
        // non-ASCII letters are dropped.
        var sb = new StringBuilder();
        foreach (var ch in (s ?? "").ToLower(new CultureInfo("tr-TR"))) {
            char c = ch == 'ı' ? 'i' : ch == 'ş' ? 's' : ch == 'ç' ? 'c' : ch == 'ğ' ? 'g' : ch == 'ü' ? 'u' : ch == 'ö' ? 'o' : ch;
            if (char.IsLetterOrDigit(c) && c < 128) sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Levenshtein distance divided by the longer length. Example: "barkd" vs "barkod" has distance
    /// 1 and length 6, giving 1 − 1/6 ≈ 0.83. If either string is empty the result is 0, even when
    /// both are empty.
    /// </summary>
    public static double Sim(string a, string b) {      // duzenleme uzakligina dayali benzerlik (0..1)
        a = a ?? ""; b = b ?? "";
        if (a.Length == 0 || b.Length == 0) return 0;
        var d = new int[a.Length + 1, b.Length + 1];
        for (int i = 0; i <= a.Length; i++) d[i, 0] = i;
        for (int j = 0; j <= b.Length; j++) d[0, j] = j;
        for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
        return 1.0 - (double)d[a.Length, b.Length] / Math.Max(a.Length, b.Length);
    }

    static string Canon(string t) {
        var f = Fold(t);
        // Substring tests come first so that headers glued to neighbouring text still map; a bare
        // "adi" must match exactly.
        if (f.Contains("ilacadi")) return "İlaç Adı";
        if (f.Contains("verilebilece")) return "Verilebileceği Tarih";
        if (f.Contains("receteno")) return "Reçete No";
        if (f == "adi") return "Adı";
        var best = Heads.Select(x => new { c = x[1], s = Sim(f, x[0]) }).OrderByDescending(x => x.s).First();
        // Short folded text needs 0.8 and longer text 0.7; otherwise the raw text is kept.
        // Example: "Barkd" folds to "barkd" (5 chars), scores 0.83 against "barkod" and becomes
        // "Barkod".
        return best.s >= (f.Length <= 6 ? 0.8 : 0.7) ? best.c : t;
    }

    static string Label(string t) {     // OCR'da bozulan etiketleri daraltir
        var f = Fold(t);
        // The canonical T.C. label is what Html checks to decide which cell holds the identity
        // number.
        if (Sim(f, "tckimliknumarasi") >= 0.8) return "T.C. Kimlik Numarası";
        if (Sim(f, "adisoyadi") >= 0.8) return "Adı / Soyadı";
        if (Sim(f, "dogumtarihi") >= 0.8) return "Doğum Tarihi";
        return t;
    }

    static bool HeadRow(List<Word> ws) {
        // Words are folded in left-to-right order, so adjacent entries can be joined below.
        var x = ws.OrderBy(w => w.Rect.Left).Select(w => Fold(w.Text)).Where(s => s.Length > 0).ToList();
        bool v = x.Any(p => p.Contains("verilebilece") || Sim(p, "verilebilecegi") >= 0.7);   // "Verileblece"
        bool i = false;
        for (int k = 0; k < x.Count; k++) {
            // Joins each word with its right neighbour so that "İlaç" and "Adı" read as two words
            // still match "ilacadi".
            var c = k + 1 < x.Count ? x[k] + x[k + 1] : x[k];
            if (x[k].Contains("ilacadi") || Sim(c, "ilacadi") >= 0.75 || Sim(x[k], "barkod") >= 0.8) i = true;
        }
        return v && i;
    }

    static bool Tam(List<Seg> c) {
        // && binds tighter than ||, so a header is complete with Verilebileceği Tarih plus either
        // İlaç Adı or both Barkod and Adı.
        return c.Any(x => x.Text == "Verilebileceği Tarih") && (c.Any(x => x.Text == "İlaç Adı") || c.Any(x => x.Text == "Barkod") && c.Any(x => x.Text == "Adı"));
    }

    static List<Seg> Cols(Row row, double h) {
        // First attempt: gap-based cells, each mapped through Canon.
        var cr = Segs(row.Words, h, false).Select(s => new Seg { Text = Canon(s.Text), R = s.R }).ToList();
        if (Tam(cr)) return cr;
        var sozcukler = row.Words.OrderBy(w => w.Rect.Left).ToList();
        var outp = new List<Seg>();
        Seg acik = null; Word son = null; int i = 0;
        while (i < sozcukler.Count) {
            string anahtar = null; int adim = 0;
            // Tries the longest run first, up to 5 words, so a multi-word phrase beats a match on
            // its first word alone.
            for (int k = Math.Min(5, sozcukler.Count - i); k >= 1 && anahtar == null; k--) {
                var f = Fold(string.Concat(sozcukler.Skip(i).Take(k).Select(w => w.Text)));
                if (f.Length == 0) continue;
                // Fuzzy matching is allowed only for keys of at least 6 characters; short keys
                // such as "adi" or "msj" must match exactly.
                foreach (var rw in Phrases) if (f == rw[0] || (rw[0].Length >= 6 && Sim(f, rw[0]) >= 0.8)) { anahtar = rw[1]; adim = k; break; }
            }
            if (anahtar != null) {      // Bilinen sozluk ifadesi: sag komsusuna birlesmez, kendi kolon
                var r = sozcukler[i].Rect; for (int q = 1; q < adim; q++) r = Rectangle.Union(r, sozcukler[i + q].Rect);
                outp.Add(new Seg { Text = anahtar, R = r }); son = sozcukler[i + adim - 1]; acik = null; i += adim; continue;
            }
            // An unmatched word opens a new cell after a phrase or when the gap exceeds 1.2 × h;
            // otherwise it joins the open cell.
            if (acik == null || sozcukler[i].Rect.Left - son.Rect.Right > h * 1.2) {
                acik = new Seg { Text = sozcukler[i].Text, R = sozcukler[i].Rect }; outp.Add(acik);
            } else {    // anlic yakin: normal birlestirme
                acik.Text += " " + sozcukler[i].Text; acik.R = Rectangle.Union(acik.R, sozcukler[i].Rect);
            }
            son = sozcukler[i]; i++;
        }
        return Tam(outp) ? outp : cr;   // ikisi de tam degilse eski parca ayrimini korur
    }

    static int AdSutunuAranir(List<Seg> c) {
        int bar = c.FindIndex(x => x.Text == "Barkod");
        int vt = c.FindIndex(x => x.Text == "Verilebileceği Tarih");
        // Returns the Barkod index only when at least one column lies between Barkod and the date
        // column and no name column exists. Html then searches those columns for the drug names.
        if (bar < 0 || vt <= bar + 1 || c.Any(x => x.Text == "İlaç Adı" || Fold(x.Text) == "adi")) return -1;
        return bar;
    }

    static void BosAdSutunu(List<Seg> cols, List<Row> rows, int i, double h) {
        int bar = cols.FindIndex(x => x.Text == "Barkod");
        int vt = cols.FindIndex(x => x.Text == "Verilebileceği Tarih");
        // Adds a synthetic İlaç Adı header when the body has letter-rich text in the gap between
        // Barkod and Verilebileceği Tarih that no header column covers.
        if (bar < 0 || vt < bar || cols.Any(x => x.Text == "İlaç Adı" || Fold(x.Text) == "adi")) return;
        int bL = cols[bar].R.Right, vL = cols[vt].R.Left;
        int xl = int.MaxValue, xr = int.MinValue;
        int son = rows[i].Bottom;
        var flags = new List<bool[]>();
        // Uses the same row-continuation rule as Govde: stop once the vertical gap exceeds 2.5 ×
        // h.
        for (int k = i + 1; k < rows.Count && rows[k].Top - son <= h * 2.5; k++) {
            son = rows[k].Bottom; bool uz = false, barli = false; int l = xl, r = xr;
            foreach (var s in Segs(rows[k].Words, h, false)) {
                if (s.R.Left < cols[bar].R.Right && s.R.Right > cols[bar].R.Left && Barkodlu(s.Text)) barli = true;
                // A candidate segment starts inside the gap, starts outside every existing
                // column's span and has at least 5 letters.
                if (s.R.Left >= bL && s.R.Left < vL && !cols.Any(c => s.R.Left >= c.R.Left && s.R.Left < c.R.Right)
                    && Regex.Matches(s.Text, @"\p{L}").Count >= 5) { uz = true; l = Math.Min(l, s.R.Left); r = Math.Max(r, s.R.Right); }
            }
            flags.Add(new[] { barli, uz });
            // After any barcoded row has been seen, a name-like row without a barcode still gets a
            // flag but does not widen the span.
            if (uz && !barli && flags.Any(x => x[0])) continue;
            xl = l; xr = r;
        }
        // Barcoded rows vote when there are any; otherwise all rows vote. At least half the voters
        // must have name text, and xl > xr means no span was recorded.
        var oylar = flags.Any(x => x[0]) ? flags.Where(x => x[0]).ToList() : flags;
        int oySayisi = oylar.Count, n = oylar.Count(x => x[1]);
        if (n == 0 || n * 2 < oySayisi || xl > xr) return;
        // Inserts before the first column that starts right of the span, or at the end if there is
        // none.
        int idx = cols.FindIndex(c => c.R.Left > xl);
        cols.Insert(idx < 0 ? cols.Count : idx, new Seg { Text = "İlaç Adı", R = new Rectangle(xl, rows[i].Top, xr - xl, Math.Max(1, rows[i].Bottom - rows[i].Top)) });
    }

    public static string FixDrug(string name) {
        if (string.IsNullOrWhiteSpace(name)) return name;
        // Only the first whitespace-delimited token is corrected; the rest is appended unchanged.
        var m = Regex.Match(name.Trim(), @"^(\S+)(.*)$");
        var w = m.Groups[1].Value; var rest = m.Groups[2].Value;
        var fw = Fold(w);
        if (fw.Length < 3 || !Regex.IsMatch(fw, @"[a-z]")) return name;
        lock (brandGate) {
        if (brands == null) {
        brands = new Dictionary<string, string>();
        // The first catalog spelling wins for a folded key. An exception ends loading with what
        // was gathered, and brands is not rebuilt.
        try { foreach (var it in DrugCatalog.Items) { var mm = it.Name.Split(' '); var bb = mm[0]; var fb = Fold(bb);
            if (fb.Length >= 3 && !brands.ContainsKey(fb)) brands[fb] = bb; } } catch { }
        }
        }
        if (brands.TryGetValue(fw, out var exact)) return exact + rest;
        double best = 0, second = 0; string bestB = null;
        // Candidates must share the first letter and differ in length by at most 2.
        foreach (var kv in brands) if (Math.Abs(kv.Key.Length - fw.Length) <= 2 && kv.Key[0] == fw[0]) {    // ilk harf tutmali
            var sc = Sim(fw, kv.Key); if (sc > best) { second = best; best = sc; bestB = kv.Value; }
            else if (sc > second) second = sc;
        }
        // A tie leaves the name unchanged: an equal score moves into second, so best <= second.
        // Example: "abcdxf" against a sole candidate "abcdef" scores 0.83 and is replaced.
        if (bestB == null || best < 0.8 || best <= second) return name;     // belirsizse aynen birak
        return bestB + rest;
    }

    static List<Row> Lines(List<Word> words, out double h) {
        // h defaults to 4; with no usable words the caller gets no rows.
        var w = (words ?? new List<Word>()).Where(n => !string.IsNullOrWhiteSpace(n.Text)).ToList();
        var outp = new List<Row>();
        h = 4;
        if (w.Count == 0) return outp;
        var hs = w.Select(n => n.Rect.Height).OrderBy(x => x).ToList();
        h = Math.Max(4, hs[hs.Count / 2]);                      // satir hizasinda tipik yazi boyu
        // Words are taken in order of vertical centre. A word joins the last row when its centre
        // is within h/2 of the row's running average. Example with h=20: centres 100 and 108 share
        // a row (average 104); 125 is 21 away and starts a new row.
        foreach (var n in w.OrderBy(n => n.Rect.Top + n.Rect.Height / 2.0)) {
            double cy = n.Rect.Top + n.Rect.Height / 2.0;
            var r = outp.Count > 0 ? outp[outp.Count - 1] : null;
            if (r == null || Math.Abs(cy - r.Cy) > h * 0.5) { r = new Row { Top = n.Rect.Top, Bottom = n.Rect.Bottom, Cy = cy }; outp.Add(r); }
            r.Words.Add(n); r.Top = Math.Min(r.Top, n.Rect.Top); r.Bottom = Math.Max(r.Bottom, n.Rect.Bottom);
            r.Cy = r.Words.Average(x => x.Rect.Top + x.Rect.Height / 2.0);
        }
        return outp;
    }

    // Baslik tablosundaki her kolonun kac govde hucresinin dolu oldugunu sayar (tanilama).
    public static string Doluluk(List<Word> words) {
        // Uses only the first header row and skips BosAdSutunu and the name-column pick, so it
        // reports the raw Cols result. Columns outside Phrases also show how many cells have at
        // least 3 letters.
        double h;
        var rows = Lines(words, out h);
        var bilinen = new HashSet<string>(Phrases.Select(p => p[1]));
        for (int i = 0; i < rows.Count; i++) if (HeadRow(rows[i].Words)) {
            var cols = Cols(rows[i], h);
            var govde = Govde(cols, rows, i, h, out int son);
            return
                "doluluk: " + string.Join(", ", cols.Select((c, k) => {
                    bool bl = bilinen.Contains(c.Text);
                    var dolu = govde.Count(x => !string.IsNullOrWhiteSpace(x[k]));
                    var harfli = govde.Count(x => Regex.Matches(x[k] ?? "", @"\p{L}").Count >= 3);
                    return (bl ? c.Text : "?") + " " + dolu + "/" + govde.Count + (bl ? "" : " harfli " + harfli);
                })) + ", barkodlu satır " + govde.Count(x => x.Any(Barkodlu));
        }
        return "";
    }

    /// <summary>
    /// Consumes rows after header row i while each next row starts within 2.5 × h of the previous
    /// bottom. son returns the last consumed index, which equals i when there is no body.
    /// </summary>
    static List<string[]> Govde(List<Seg> cols, List<Row> rows, int i, double h, out int son) {
        int y = rows[i].Bottom;
        var outp = new List<string[]>();

        while (i + 1 < rows.Count && rows[i + 1].Top - y <= h * 2.5) {
            var r = rows[++i]; y = r.Bottom;
            var hucre = new string[cols.Count];
            foreach (var s in Segs(r.Words, h, false)) {
                int best = -1; double en = 0;
                for (int k = 0; k < cols.Count; k++) {
                    // Each segment goes to the column with the largest positive horizontal
                    // overlap. Example: segment 100–160 overlaps a column at 90–150 by 50 and one
                    // at 150–220 by 10, so it goes to the first.
                    double o = Math.Min(s.R.Right, cols[k].R.Right) - Math.Max(s.R.Left, cols[k].R.Left);
                    if (o > en) { en = o; best = k; }
                }
                // With no overlap, the nearest column centre is used. Several segments in one
                // column are joined with spaces, and columns with no segment stay null.
                if (best < 0) best = Enumerable.Range(0, cols.Count).OrderBy(k => Math.Abs((cols[k].R.Left + cols[k].R.Right) / 2.0 - (s.R.Left + s.R.Right) / 2.0)).First();
                hucre[best] = hucre[best] == null ? s.Text : hucre[best] + " " + s.Text;
            }

            outp.Add(hucre);
        }

        son = i;
        return outp;
    }

    // 8+ hane = barkod
    static bool Barkodlu(string t) { return Regex.Matches(Digits(t ?? ""), @"\d").Count >= 8; }

    public static string HeadCols(List<Word> words) {       // tanilama: etkin baslik bolumunde kolonlar
        double h;
        var rows = Lines(words, out h);
        foreach (var r in rows) if (HeadRow(r.Words)) {
            var bilinen = new HashSet<string>(Phrases.Select(p => p[1]));
            // Columns whose name is not a Phrases display name show as "?".
            return string.Join(", ", Cols(r, h).Select(c => bilinen.Contains(c.Text) ? c.Text : "?"));
        }
        return "";
    }

    public static int HeadTableRows(List<Word> words) {     // baslik satirinin altindaki govde satiri sayisi
        double h;
        var rows = Lines(words, out h);
        for (int i = 0; i < rows.Count; i++) if (HeadRow(rows[i].Words)) {
            int n = 0, y = rows[i].Bottom;
            // Counts rows with the same 2.5 × h continuation rule as Govde. The result is -1 with
            // no header row and 0 when nothing follows the header.
            while (i + 1 < rows.Count && rows[i + 1].Top - y <= h * 2.5) { y = rows[++i].Bottom; n++; }
            return n;
        }
        return -1;
    }

    public static bool Okunur(List<Word> words) {
        if (words == null || words.Count == 0) return false;
        try {
            var html = Html(words);
            // && binds first, so ParseRxHtml is tried whenever the list-table test fails. Any
            // exception counts as unreadable.
            return html.Contains("form1:tableExKisiIlacList") && Medula.ParseHtml(html).Rows.Count > 0 || Medula.ParseRxHtml(html).Drugs.Count > 0;
        } catch {
            return false;
        }
    }

    public static string Html(List<Word> words) {
        var sb = new StringBuilder("<html><body>");
        double h;
        var rows = Lines(words, out h);
        if (rows.Count == 0) return sb.Append("</body></html>").ToString();
        for (int i = 0; i < rows.Count; i++) {
            var row = rows[i];
            if (!HeadRow(row.Words)) {
                sb.Append("<table><tr>");
                bool tcSonra = false;
                // Colon mode ends a cell after a word ending in ":", which keeps a label apart
                // from its value.
                foreach (var s in Segs(row.Words, h, true)) {
                    var t = Label(s.Text.TrimEnd(':', ' '));
                    // The first non-empty cell after the T.C. label is reduced to digits and
                    // blanked unless TcOk accepts it. Empty cells keep the flag set.
                    if (tcSonra && t.Length > 0) {
                        t = Digits(t);
                        if (!TcOk(t)) t = "";
                        tcSonra = false;
                    } else if (t == "T.C. Kimlik Numarası") tcSonra = true;
                    sb.Append("<td>" + E(t) + "</td>");
                }
                sb.Append("</tr></table>");
                continue;
            }
            var cols = Cols(row, h);
            // BosAdSutunu runs first, so if it inserts İlaç Adı, AdSutunuAranir returns -1 and the
            // pick below is skipped.
            BosAdSutunu(cols, rows, i, h);
            int ara = AdSutunuAranir(cols);
            bool liste = cols.Any(x => x.Text == "İlaç Adı") && cols.Any(x => x.Text == "Verilebileceği Tarih") && !cols.Any(x => x.Text == "Barkod");
            sb.Append("<table" + (liste ? " id='form1:tableExKisiIlacList'" : "") + "><tr>");
            // Remembers where the header cells start so they can be rewritten after a column is
            // renamed.
            int basla = sb.Length;
            foreach (var c in cols) sb.Append("<th>" + E(c.Text) + "</th>");
            sb.Append("</tr>");
            int son;
            var govde = Govde(cols, rows, i, h, out son);
            // Skips past the body rows so they are not emitted again as separate label rows.
            i = son;
            if (ara >= 0) {     // ilac adi basligi yoksa barkod ile tarih arasindaki en harfli kolonu sec
                var bilinen = new HashSet<string>(Phrases.Select(p => p[1]));
                int bar = cols.FindIndex(x => x.Text == "Barkod");
                int vt = cols.FindIndex(x => x.Text == "Verilebileceği Tarih");
                int secilen = -1, enCok = 0;
                // Only rows with a barcode in the Barkod cell vote, or all rows if none do. A
                // column qualifies when at least half of the voting rows have 3 or more letters,
                // and the one with the most letters wins.
                var barkodlu = govde.Where(x => Barkodlu(x[bar])).ToList();
                if (barkodlu.Count == 0) barkodlu = govde;
                for (int k = bar + 1; k < vt; k++) {
                    if (bilinen.Contains(cols[k].Text)) continue;
                    int harfli = barkodlu.Count(x => Regex.Matches(x[k] ?? "", @"\p{L}").Count >= 3);
                    int toplam = barkodlu.Sum(x => Regex.Matches(x[k] ?? "", @"\p{L}").Count);
                    if (harfli * 2 >= barkodlu.Count && harfli > 0 && toplam > enCok) { enCok = toplam; secilen = k; }
                }
                if (secilen >= 0) cols[secilen] = new Seg { Text = "İlaç Adı", R = cols[secilen].R };
                sb.Length = basla;
                foreach (var c in cols) sb.Append("<th>" + E(c.Text) + "</th>");
                sb.Append("</tr>");
            }
            foreach (var hucre in govde) {
                sb.Append("<tr>");
                for (int k = 0; k < hucre.Length; k++) {
                    var v = Digits(hucre[k] ?? "");
                    // Every cell goes through Digits, and cells in name columns (İlaç Adı, or
                    // anything folding to "adi") also go through FixDrug.
                    if (cols[k].Text == "İlaç Adı" || cols[k].Text != "Barkod" && Fold(cols[k].Text) == "adi") v = FixDrug(v);
                    sb.Append("<td>" + E(v) + "</td>");
                }
                sb.Append("</tr>");
            }
            sb.Append("</table>");
        }
        return sb.Append("</body></html>").ToString();
    }

    /// <summary>
    /// Matches dd?mm?yyyy where digits may be read as O/o/l/I/ı/| and a separator may be read as
    /// "1". Segs uses it to keep dates out of merged cells.
    /// </summary>
    static bool Tarih(string t) { return Regex.IsMatch(t ?? "", @"^[\dOolIı|]{2}[/.1][\dOolIı|]{2}[/.1][\dOolIı|]{4}$"); }
    static string Digits(string t) {    // yalniz rakam/tarih hucrelerinde O/o/l/I/ı/| duzeltmesi
        if (Regex.Matches(t, @"\d").Count < 1 || !Regex.IsMatch(t, @"^[\dOolIı|/.\s]+$")) return t;
        // O/o become 0, l/I/ı/| become 1 and whitespace is removed. Non-date text keeps these
        // substitutions, e.g. "8690 l23" becomes "8690123".
        t = Regex.Replace(Regex.Replace(Regex.Replace(t, "[Oo]", "0"), "[lIı|]", "1"), @"\s+", "");
        if (Regex.IsMatch(t, @"^\d{2}[/.]\d{2}[/.]\d{4}$")) return t;
        // A slash read as "1" is restored. Example: "12/O5l2024" becomes "12/0512024" and then
        // "12/05/2024".
        var m = Regex.Match(t, @"^(\d{2})[/.](\d{2})1(\d{4})$");
        if (m.Success) return m.Groups[1].Value + "/" + m.Groups[2].Value + "/" + m.Groups[3].Value;
        m = Regex.Match(t, @"^(\d{2})1(\d{2})[/.](\d{4})$");      // egik tarih
        if (m.Success) return m.Groups[1].Value + "/" + m.Groups[2].Value + "/" + m.Groups[3].Value;
        return t;
    }

    static List<Seg> Segs(List<Word> ws, double h, bool colon) {
        var outp = new List<Seg>();
        Seg acik = null; Word son = null;
        // Cells are built left to right; a new cell starts when the gap exceeds 1.2 × h.
        foreach (var n in ws.OrderBy(x => x.Rect.Left)) {
            // Tarih parcalari komsularina birlestirilmez; colon modunda ":" ile biten etiket hucreyi kapatir.
            if (acik == null || n.Rect.Left - son.Rect.Right > h * 1.2 ||
                (colon && (son.Text.EndsWith(":"))) || (!colon && (Tarih(n.Text) || Tarih(son.Text)))) {
                acik = new Seg { Text = n.Text, R = n.Rect }; outp.Add(acik);
            } else {    // anlic yakin: normal birlestirme
                acik.Text += " " + n.Text; acik.R = Rectangle.Union(acik.R, n.Rect);
            }
            son = n;
        }
        return outp;
    }
    /// <summary>
    /// HTML-encodes a cell; null becomes an empty string.
    /// </summary>
    static string E(string s) { return WebUtility.HtmlEncode(s ?? ""); }

    // TC kimlik numarasi denetim haneleri
    public static bool TcOk(string t) {
        // Requires 11 digits with a non-zero first digit.
        if (t == null || !Regex.IsMatch(t, @"^[1-9]\d{10}$")) return false;
        int[] d = t.Select(c => c - '0').ToArray();
        // odd sums the 1st, 3rd, 5th, 7th and 9th digits and even sums the 2nd, 4th, 6th and 8th.
        int odd = d[0] + d[2] + d[4] + d[6] + d[8], even = d[1] + d[3] + d[5] + d[7];
        // The 10th digit must equal (7 × odd − even) mod 10. The +10 fixes C#'s negative
        // remainder. Example: odd 12 and even 30 give 84 − 30 = 54, so the digit must be 4.
        if (((odd * 7 - even) % 10 + 10) % 10 != d[9]) return false;
        // The 11th digit is the sum of the first ten digits mod 10.
        return d.Take(10).Sum() % 10 == d[10];
    }

    /// <summary>
    /// A cell or column: merged text and the union of its words' rectangles.
    /// </summary>
    class Seg {
        public string Text;
        public Rectangle R;
    }

    class Row {
        public int Top;
        public int Bottom;
        /// <summary>
        /// Average vertical centre of the row's words, recomputed after each word and used by Lines
        /// to decide membership.
        /// </summary>
        public double Cy;
        public List<Word> Words = new List<Word>();
    }
}
