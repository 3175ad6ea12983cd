/*
 * Reads a web page shown in another program's window through UI Automation and turns it into
 * simple HTML for the Medula parsers, optionally replacing it with text read from the screen
 * (OCR). Target and Eligible choose the window. Html calls Take, which goes through the per-window
 * cache in snaps. TakeNow first prompts the window's accessibility with Wake, then TakeFrom
 * fetches every descendant with its properties prefetched and feeds them in tree order to Builder,
 * which groups them into tables, rows and cells. Render or OcrSayfa.Html then produces the page.
 * ReadPage, ReadRxBekle and OrderRows consume the result, while Describe and OcrNote build
 * diagnostic text. The static maps cold, woken and ocrBos carry state between calls.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Automation;

static class Krom
{
    /// <summary>
    /// OcrAlinamadiNotu builds notes that start with this text, and OcrSonraBak recognises them
    /// with StartsWith, so the text must stay at the start of those notes.
    /// </summary>
    public const string OcrAlinamadi = "ekrandan okuma: pencerenin görüntüsü okunamadı";

    /// <summary>
    /// Per-window snapshot cache keyed by window handle. Take fills it through Get, and OcrNote
    /// reads the last snapshot back with TryPeek without taking a new one.
    /// </summary>
    static readonly ArkaDeger<Snap> snaps = new ArkaDeger<Snap>();

    /// <summary>
    /// Lower-case process names. Eligible accepts their windows only when the window title matches
    /// the pattern it checks.
    /// </summary>
    static readonly HashSet<string> Browsers = new HashSet<string>
    {
        "msedge", "chrome", "firefox", "opera", "brave", "vivaldi", "yandex",
    };
    /// <summary>
    /// Lower-case process names whose windows Eligible always rejects, whatever their title or
    /// window classes.
    /// </summary>
    static readonly HashSet<string> Skip = new HashSet<string>
    {
        "whatsapp", "whatsapp.root", "teams", "ms-teams", "code", "slack", "discord", "spotify",
        "olk", "outlook", "claude", "notion", "figma", "postman", "signal", "telegram", "zoom",
        "msedgewebview2",
        "obmerex",
    };
    /// <summary>
    /// Text comes from the element name or a contained text child. Input stays null until an Edit
    /// inside the cell supplies a value. R is used for the containment checks.
    /// </summary>
    sealed class KCell { public string Text = "", Input; public Rect R; }
    /// <summary>
    /// Off holds the IsOffscreen value of the element that opened the row, and OrderRows skips rows
    /// where it is set.
    /// </summary>
    sealed class KRow { public Rect R; public bool Off; public List<KCell> Cells = new List<KCell>(); }
    /// <summary>
    /// Id is the automation id of the table element. R bounds the table, so Builder can tell when
    /// later elements have left it.
    /// </summary>
    sealed class KTable { public string Id = ""; public Rect R; public List<KRow> Rows = new List<KRow>(); }
    sealed class Snap
    {
        /// <summary>
        /// Count is the number of elements read. Named counts only named elements that are not
        /// interactive or frame types.
        /// </summary>
        public DateTime At;
        public int Count, Named;
        /// <summary>
        /// DrugWord is set when any element name contains "Verilebilece". Ocr is set once Html has
        /// come from OCR words. Bos marks the placeholder that Take returns when the cache yields
        /// nothing.
        /// </summary>
        public bool DrugWord, Ocr, Bos;
        /// <summary>
        /// Holds, in reading order, KTable objects, loose text strings and loose KCell edit values,
        /// and Render walks it in that order.
        /// </summary>
        public List<object> Seq = new List<object>();
        /// <summary>
        /// Count of elements per control type name, listed by Describe.
        /// </summary>
        public Dictionary<string, int> Types = new Dictionary<string, int>();
        /// <summary>
        /// Rendered page cached on the snapshot, so later Html calls on the same cached snapshot
        /// return it without rendering or OCR.
        /// </summary>
        public string Html;
    }

    /// <summary>
    /// Streaming grouper: elements must arrive in tree order. It keeps a current table and row, and
    /// uses a stack to return to an enclosing table once a nested one ends.
    /// </summary>
    sealed class Builder
    {
        readonly Snap s;
        KTable table;
        KRow row;
        readonly Stack<KeyValuePair<KTable, KRow>> parents = new Stack<KeyValuePair<KTable, KRow>>();

        public Builder(Snap snap) { s = snap; }

        /// <summary>
        /// Control types that can be a cell. A Custom element also counts as a row container when
        /// it is wide.
        /// </summary>
        static bool CellType(string t) { return t == "DataItem" || t == "HeaderItem" || t == "Header" || t == "Custom"; }

        /// <summary>
        /// Places one element. It updates the counters first, then closes tables that no longer
        /// contain the element, then treats it as a new table, a row, a cell, cell content, or a
        /// loose text or edit value.
        /// </summary>
        public void Add(string tn, string name, string id, Rect r, bool off, string val)
        {
            int n;
            // Types and Named are counted before the element can be dropped, so they cover every
            // element passed in.
            s.Types.TryGetValue(tn, out n);
            s.Types[tn] = n + 1;
            // Leaves out controls and frame parts, so a page made only of buttons and fields stays
            // below the threshold of 5 used by Worth and PageSeen.
            if (name.Length > 0 && tn != "Edit" && tn != "Button" && tn != "MenuItem" && tn != "TabItem" && tn != "Pane" && tn != "TitleBar")
                s.Named++;
            if (name.IndexOf("Verilebilece", StringComparison.OrdinalIgnoreCase) >= 0) s.DrugWord = true;

            // Inside a table, an element without a size cannot be placed by containment and is
            // dropped. Outside any table it still reaches the text and edit handling below.
            if (table != null && (r.IsEmpty || (r.Width <= 0 && r.Height <= 0))) return;

            // Closes every open table whose rectangle does not contain this element, restoring the
            // enclosing table together with the row that was current in it.
            while (table != null && !Inside(table.R, r))
            {
                if (parents.Count > 0) { var p = parents.Pop(); table = p.Key; row = p.Value; }
                else { table = null; row = null; }
            }

            // A table is recognised by control type or by an automation id that starts with
            // "form1:table", whatever its type.
            if (tn == "Table" || tn == "DataGrid" || id.StartsWith("form1:table", StringComparison.OrdinalIgnoreCase))
            {
                if (table != null) parents.Push(new KeyValuePair<KTable, KRow>(table, row));
                table = new KTable { Id = id, R = r };
                row = null;
                // The table goes into Seq when it opens, and later rows change the same object, so
                // its place in the output is the place where it started.
                s.Seq.Add(table);
                return;
            }

            if (table != null)
            {
                KCell last = row != null && row.Cells.Count > 0 ? row.Cells[row.Cells.Count - 1] : null;
                if (CellType(tn))
                {
                    // An element is wide when it spans at least 80% of the table width. For
                    // example, a table 1000 wide and an element 850 wide gives wide.
                    bool wide = !r.IsEmpty && r.Width >= table.R.Width * 0.8;
                    if (wide && (name.Length == 0 || tn == "Custom"))
                    {
                        // An unnamed wide element, or any wide Custom, opens a row. A current row
                        // with no cells yet is reused instead, so no empty row is left behind.
                        if (row != null && row.Cells.Count == 0) { row.R = r; row.Off = off; return; }
                        row = new KRow { R = r, Off = off };
                        table.Rows.Add(row);
                        return;
                    }
                    // A cell-type element inside the previous cell is treated as its child. It can
                    // only supply text when that cell is still empty.
                    if (last != null && !r.IsEmpty && Inside(last.R, r))
                    {
                        if (last.Text.Length == 0) last.Text = name;
                        return;
                    }
                    // A new row starts when the cell's top is at or below the current row's bottom
                    // minus 2. Example: row bottom 120, cell top 119 gives 119 ≥ 118, so a new
                    // row. Cell top 100 stays in the row, and the row rectangle grows by union. A
                    // row that has no cells yet always takes the cell.
                    if (row == null || (row.Cells.Count > 0 && !r.IsEmpty && !row.R.IsEmpty && r.Top >= row.R.Bottom - 2))
                    {
                        row = new KRow { R = r, Off = off };
                        table.Rows.Add(row);
                    }
                    else if (!r.IsEmpty) row.R = Rect.Union(row.R, r);
                    row.Cells.Add(new KCell { Text = name, R = r });
                    return;
                }
                // A Text element inside an empty last cell becomes that cell's text.
                if (tn == "Text" && last != null && name.Length > 0 && last.Text.Length == 0 && Inside(last.R, r))
                {
                    last.Text = name;
                    return;
                }
                // An Edit inside the last cell stores its value as the cell's input, and this may
                // be an empty string. Any other element inside a table is ignored.
                if (tn == "Edit" && last != null && val != null && Inside(last.R, r)) last.Input = val;
                return;
            }

            // Outside tables, only named texts, and edits that have both a value and a size, are
            // kept, as loose items.
            if (tn == "Text" && name.Length > 0) { s.Seq.Add(name); return; }
            if (tn == "Edit" && val != null && !r.IsEmpty) s.Seq.Add(new KCell { Input = val, R = r });
        }
    }

    /// <summary>
    /// Windows that Eligible rejects until the stored time. MarkCold sets the entries.
    /// </summary>
    static readonly Dictionary<IntPtr, DateTime> cold = new Dictionary<IntPtr, DateTime>();
    /// <summary>
    /// Handles that Wake has already asked. The set is cleared after passing 200, so those handles
    /// are asked again.
    /// </summary>
    static readonly HashSet<IntPtr> woken = new HashSet<IntPtr>();

    delegate bool EnumProc(IntPtr h, IntPtr l);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr p, EnumProc f, IntPtr l);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", EntryPoint = "SendMessageTimeout")] static extern IntPtr SendMessageTimeoutP(IntPtr h, uint m, IntPtr w, IntPtr l, uint f, uint t, out IntPtr r);
    [DllImport("oleacc.dll")] static extern int AccessibleObjectFromWindow(IntPtr h, uint id, ref Guid iid, [MarshalAs(UnmanagedType.IUnknown)] out object o);
    /// <summary>
    /// COM service provider interface used by Ask to request a further accessibility interface from
    /// the window's accessible object.
    /// </summary>
    [ComImport, InterfaceType(ComInterfaceType.InterfaceIsIUnknown), Guid("6D5140C1-7436-11CE-8034-00AA006009FA")]
    interface ISrvProv
    {
        [PreserveSig] int QueryService(ref Guid service, ref Guid riid, out IntPtr obj);
    }

    static readonly Guid IidAccessible = new Guid("618736E0-3C3D-11CF-810C-00AA00389B71");
    static readonly Guid IidAccessible2 = new Guid("E89F726E-C4F4-4C19-BB19-B647D7FA8478");

    /// <summary>
    /// Object ids passed as the lParam of the messages that Ask sends.
    /// </summary>
    const int OBJID_CLIENT = -4, OBJID_UIA = -25;

    /// <summary>
    /// Sends message 0x003D to the window for both object ids, with a 300 ms timeout each, then
    /// gets its accessible object and queries one more service. The results are only released and
    /// discarded, and every failure is swallowed. The finally block releases the COM object even
    /// when a call throws.
    /// </summary>
    static void Ask(IntPtr h)
    {
        IntPtr _;
        SendMessageTimeoutP(h, 0x003D, IntPtr.Zero, (IntPtr)OBJID_CLIENT, 0x0002, 300, out _);
        SendMessageTimeoutP(h, 0x003D, IntPtr.Zero, (IntPtr)OBJID_UIA, 0x0002, 300, out _);
        object acc = null;
        try
        {
            Guid iid = IidAccessible;
            AccessibleObjectFromWindow(h, 0xFFFFFFFC, ref iid, out acc);
            var sp = acc as ISrvProv;
            if (sp != null)
            {
                Guid ia2 = IidAccessible2, riid = IidAccessible2;
                IntPtr o;
                if (sp.QueryService(ref ia2, ref riid, out o) == 0 && o != IntPtr.Zero)
                    Marshal.Release(o);
            }
        }
        catch { }
        finally
        {
            if (acc != null && Marshal.IsComObject(acc)) Marshal.ReleaseComObject(acc);
        }
    }

    /// <summary>
    /// Asks the window and each of its render child windows once. It returns true only if at least
    /// one handle had not been asked before, and TakeNow then waits 300 ms before reading.
    /// </summary>
    static bool Wake(IntPtr win)
    {
        bool any = false;
        foreach (IntPtr h in new[] { win }.Concat(RenderWindows(win)))
        {
            // HashSet.Add returns false for a handle already in the set, so that handle is
            // skipped. The set is locked because other threads may also call this method.
            lock (woken) { if (!woken.Add(h)) continue; }
            any = true;
            Ask(h);
        }
        lock (woken) { if (woken.Count > 200) woken.Clear(); }
        return any;
    }

    [DllImport("user32.dll")]
    static extern bool IsIconic(IntPtr h);

    /// <summary>
    /// Checks, in order: not null, not cooled, owner process found and not this process, not in
    /// Skip, and for Browsers a matching title. The window must then also have the class layout
    /// that IsChromium checks.
    /// </summary>
    public static bool Eligible(IntPtr win)
    {
        if (win == IntPtr.Zero) return false;
        DateTime coldUntil;
        if (cold.TryGetValue(win, out coldUntil) && DateTime.Now < coldUntil) return false;
        int pid; GetWindowThreadProcessId(win, out pid);
        if (pid == 0 || pid == Process.GetCurrentProcess().Id) return false;
        string name = "";
        // A process that cannot be opened or has already exited makes the window ineligible.
        try { name = Process.GetProcessById(pid).ProcessName.ToLowerInvariant(); } catch { return false; }
        if (Skip.Contains(name)) return false;

        if (Browsers.Contains(name))
        {
            var title = new StringBuilder(256);
            GetWindowText(win, title, 256);
            // Only the first 255 title characters are read. The title must contain one of these
            // words, in any case.
            if (!Regex.IsMatch(title.ToString(), "medula|sgk|re[çc]ete|eczane", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                return false;
        }
        return IsChromium(win);
    }

    /// <summary>Okumak için öndeki pencerenin kendisi — başka pencereye sıçramak yok.</summary>
    public static IntPtr Target()
    {
        // Only the foreground window is considered. When it fails Eligible, IntPtr.Zero is
        // returned.
        IntPtr fg = GetForegroundWindow();
        if (!Eligible(fg)) return IntPtr.Zero;
        return fg;
    }

    /// <summary>
    /// Cools the window for 10 s unless the page contains "Verilebilece", so Eligible skips windows
    /// that showed no drug data. A null page also cools it.
    /// </summary>
    static void MarkCold(IntPtr win, string html)
    {
        if (html == null || html.IndexOf("Verilebilece", StringComparison.OrdinalIgnoreCase) < 0)
            cold[win] = DateTime.Now.AddSeconds(10);
    }

    /// <summary>
    /// True when the window's own class, or any descendant's class, matches one of these browser
    /// window classes. The callback returns false once a match is found, which stops the
    /// enumeration.
    /// </summary>
    public static bool IsChromium(IntPtr win)
    {
        if (win == IntPtr.Zero) return false;
        bool found = Cls(win).StartsWith("Chrome_WidgetWin");
        EnumProc f = (c, y) =>
        {
            string n = Cls(c);
            if (n == "Chrome_RenderWidgetHostHWND" || n.StartsWith("Chrome_WidgetWin") || n == "CefBrowserWindow") found = true;
            return !found;
        };
        if (!found) EnumChildWindows(win, f, IntPtr.Zero);
        // Keeps the delegate reachable until the native enumeration has returned.
        GC.KeepAlive(f);
        return found;
    }

    /// <summary>
    /// Class names longer than 63 characters come back cut off.
    /// </summary>
    internal static string Cls(IntPtr h)
    {
        var sb = new StringBuilder(64);
        GetClassName(h, sb, 64);
        return sb.ToString();
    }

    /// <summary>
    /// Example: outer Left 100 with r.Left 98 still counts as inside. Empty rectangles are never
    /// inside and never contain anything.
    /// </summary>
    static bool Inside(Rect outer, Rect r)
    {
        if (outer.IsEmpty || r.IsEmpty) return false;
        // 2px tolerans.
        return r.Left >= outer.Left - 2 && r.Top >= outer.Top - 2 && r.Right <= outer.Right + 2 && r.Bottom <= outer.Bottom + 2;
    }

    /// <summary>
    /// EnumChildWindows walks all descendants, so nested render windows are found too.
    /// </summary>
    static List<IntPtr> RenderWindows(IntPtr win)
    {
        var res = new List<IntPtr>();
        EnumProc f = (c, y) => { if (Cls(c) == "Chrome_RenderWidgetHostHWND") res.Add(c); return true; };
        EnumChildWindows(win, f, IntPtr.Zero);
        GC.KeepAlive(f);
        return res;
    }

    /// <summary>
    /// The default form is not synchronous. The sync flag and the 800 are handed on to the cache.
    /// </summary>
    static Snap Take(IntPtr win) { return Take(win, false); }
    static Snap Take(IntPtr win, bool sync)
    {
        var s = snaps.Get(win, () => TakeNow(win), sync, 800);
        // When the cache has nothing, a Bos placeholder is returned, and Html treats it as
        // "nothing read".
        return s ?? new Snap { At = DateTime.Now, Bos = true };
    }

    /// <summary>
    /// Reads the window's tree. If that tree has no table, it tries each render child directly and
    /// keeps the first one that has a table, adding the first reading's element count to it.
    /// </summary>
    static Snap TakeNow(IntPtr win)
    {
        if (Wake(win)) Thread.Sleep(300);

        Snap s = TakeFrom(AutomationElement.FromHandle(win));

        if (!s.Seq.OfType<KTable>().Any())
        {
            foreach (IntPtr cw in RenderWindows(win))
            {
                try
                {
                    Snap alt = TakeFrom(AutomationElement.FromHandle(cw));
                    if (alt.Seq.OfType<KTable>().Any()) { alt.Count += s.Count; s = alt; break; }
                }
                catch { }
            }
        }
        return s;
    }

    /// <summary>
    /// The cache request prefetches these six properties for every element that FindAll returns, so
    /// the reads below use GetCachedPropertyValue instead of separate cross-process calls.
    /// </summary>
    static Snap TakeFrom(AutomationElement root)
    {
        var s = new Snap { At = DateTime.Now };

        AutomationElementCollection all;
        var req = new CacheRequest { TreeScope = TreeScope.Element };
        req.Add(AutomationElement.NameProperty);
        req.Add(AutomationElement.ControlTypeProperty);
        req.Add(AutomationElement.AutomationIdProperty);
        req.Add(AutomationElement.BoundingRectangleProperty);
        req.Add(AutomationElement.IsOffscreenProperty);
        req.Add(ValuePattern.ValueProperty);
        using (req.Activate())
        {
            all = root.FindAll(TreeScope.Descendants, Condition.TrueCondition);
        }
        s.Count = all.Count;

        var b = new Builder(s);
        foreach (AutomationElement el in all)
        {
            string cn, name, aid;
            Rect br;
            bool off;
            try
            {
                ControlType ct = (ControlType)el.GetCachedPropertyValue(AutomationElement.ControlTypeProperty);
                // For example, "ControlType.DataItem" becomes "DataItem", which matches the type
                // names that Builder compares.
                cn = ct.ProgrammaticName.Replace("ControlType.", "");
                name = ((string)el.GetCachedPropertyValue(AutomationElement.NameProperty) ?? "").Trim();
                aid = (string)el.GetCachedPropertyValue(AutomationElement.AutomationIdProperty) ?? "";
                br = (Rect)el.GetCachedPropertyValue(AutomationElement.BoundingRectangleProperty);
                off = (bool)el.GetCachedPropertyValue(AutomationElement.IsOffscreenProperty);
            }
            catch { continue; }

            string val = null;
            if (cn == "Edit")
            {
                // With the second argument true, the call returns NotSupported instead of a
                // default value when the element has no Value pattern, and val then stays null.
                object o = el.GetCachedPropertyValue(ValuePattern.ValueProperty, true);
                if (o != AutomationElement.NotSupported) val = Convert.ToString(o);
            }

            b.Add(cn, name, aid, br, off, val);
        }
        return s;
    }

    /// <summary>
    /// Builds the same HTML from element data given as arrays of type, name, automation id,
    /// "x,y,w,h" and an optional value. Off is always false here.
    /// </summary>
    public static string HtmlFor(List<string[]> els)
    {
        var s = new Snap { At = DateTime.Now, Count = els.Count };
        var b = new Builder(s);
        foreach (string[] e in els)
        {
            double[] t = e[3].Split(',').Select(double.Parse).ToArray();
            b.Add(e[0], e[1], e[2], new Rect(t[0], t[1], t[2], t[3]), false, e.Length > 4 ? e[4] : null);
        }
        return Render(s);
    }

    /// <summary>
    /// Returns false for browser pages that BaskaListe identifies. It returns true when a drug word
    /// is present or fewer than 5 named elements were seen. Otherwise a non-browser window is worth
    /// reporting only if it has no table with rows, and a browser page is not.
    /// </summary>
    static bool Worth(Snap s, bool browser)
    {
        if (browser && BaskaListe(s)) return false;
        if (s.DrugWord || s.Named < 5) return true;
        if (!browser) return !s.Seq.OfType<KTable>().Any(t => t.Rows.Count > 0);
        return false;
    }

    /// <summary>
    /// Header keys are the first-row texts lower-cased with U.TR, with whitespace and dots removed,
    /// e.g. "Reçete No." becomes "reçeteno". Any drug-like header makes the result false. True
    /// needs a table with at least 2 rows, at least 3 non-empty headers, and a "reçeteno" or
    /// "hata…" header.
    /// </summary>
    static bool BaskaListe(Snap s)
    {
        var tables = s.Seq.OfType<KTable>().Where(x => x.Rows.Count > 0).ToList();
        Func<KTable, List<string>> bas = x => x.Rows[0].Cells.Select(c => Regex.Replace(c.Text.ToLower(U.TR), @"[\s\.]", "")).ToList();
        if (tables.Count == 0 || tables.Any(x => bas(x).Any(k => k.Contains("ilaçadı") || k.Contains("ilacadı") || k.Contains("verilebilece") || k == "barkod")))
            return false;
        return tables.Any(x => x.Rows.Count >= 2 && bas(x).Count(k => k.Length > 0) >= 3 && bas(x).Any(k => k == "reçeteno" || k.StartsWith("hata")));
    }

    /// <summary>
    /// An element that vanished during reading does not count as reportable. Any other exception
    /// does.
    /// </summary>
    public static bool WorthOnError(Exception ex) { return !(ex is ElementNotAvailableException); }

    /// <summary>
    /// Same element-array input as HtmlFor, judged by Worth instead of rendered.
    /// </summary>
    public static bool Reportable(List<string[]> els, bool browser)
    {
        var s = new Snap { At = DateTime.Now, Count = els.Count };
        var b = new Builder(s);
        foreach (string[] e in els)
        {
            double[] t = e[3].Split(',').Select(double.Parse).ToArray();
            b.Add(e[0], e[1], e[2], new Rect(t[0], t[1], t[2], t[3]), false, e.Length > 4 ? e[4] : null);
        }
        return Worth(s, browser);
    }

    /// <summary>
    /// Returns false only for a parsed prescription that RxBos calls empty, or a page saying the
    /// prescription was finalised. Pages lacking either keyword, or failing to parse, return true
    /// with an empty note. Otherwise the note is RxNote, plus RxShape after " · " when rx.Head is
    /// false.
    /// </summary>
    public static bool RxBildir(string html, out string @not)
    {
        @not = "";
        if (html == null || html.IndexOf("Verilebilece", StringComparison.OrdinalIgnoreCase) < 0
            || html.IndexOf("Barkod", StringComparison.OrdinalIgnoreCase) < 0)
            return true;
        Medula.Rx rx;
        try { rx = Medula.ParseRxHtml(html); } catch { return true; }
        if (Medula.RxBos(rx)) return false;
        if (Regex.IsMatch(WebUtility.HtmlDecode(html), @"Re[çc]ete\s+Sonland[ıi]r[ıi]ld[ıi]", RegexOptions.IgnoreCase)) return false;
        @not = Medula.RxNote(rx);
        if (!rx.Head)
        {
            string shape = Medula.RxShape(html);
            if (!String.IsNullOrEmpty(shape)) @not = @not + " · " + shape;
        }
        return true;
    }

    public static bool HasDrugWord(IntPtr win)
    {
        try { return Take(win, true).DrugWord; } catch { return false; }
    }

    public static bool Reportable(IntPtr win)
    {
        // Browser means Engine's "tarayıcı" label, which is given only for four process names.
        // Errors are judged by WorthOnError.
        try { return Worth(Take(win, true), Engine(win).StartsWith("tarayıcı")); }
        catch (Exception ex) { return WorthOnError(ex); }
    }

    /// <summary>
    /// Lower-case allowlist of words that may appear in shown header texts. Splitting on single
    /// spaces turns "t c" into two entries.
    /// </summary>
    static readonly HashSet<string> EkranSozleri = new HashSet<string>(
        ("geri dön ana sayfa ilaç ilacın ilaçlar rapor raporlu raporlar muayene end dışı " +
        "yeni reçete reçeteler no numara numarası karekod durumu durum sonlandırıldı sonlandır " +
        "kapsam emekli çalışan aktif bölüm bölümler ara dip tesc hekim dr ad adı soyad soyadı " +
        "branş seç sertifika yok var uyarı kodu kod barkod adet periyot doz tutar fark " +
        "verilebileceği verilebilecek tarih tarihi msj mesaj eşd kullanım fiyat ödenecek " +
        "sil sıra stk stok raf bilgileri bilgi listesi liste tc t c kimlik hasta sahibi " +
        "türü tür alt grubu tesis takip provizyon kaydet sorgula temizle iptal tamam kapat " +
        "işlem işlemler tanı açıklama katılım payı toplam kutu doğum cinsiyet e onayla " +
        "gönder yazdır ekle güncelle detay").Split(' '));

    /// <summary>
    /// Returns t unchanged only when it has at least one letter run and every run, lower-cased with
    /// tr-TR, is in EkranSozleri. Otherwise it returns "?". Example: "Hasta Adı" gives "hasta" and
    /// "adı", so it is kept. "Barkod X1" gives "x", which is not listed, so it becomes "?". Digits
    /// are not letters and are ignored.
    /// </summary>
    public static string GuvenliBaslik(string t)
    {
        var toks = Regex.Matches((t ?? "").ToLower(new CultureInfo("tr-TR")), @"\p{L}+").Cast<Match>().Select(m => m.Value).ToList();
        return toks.Count > 0 && toks.All(EkranSozleri.Contains) ? t : "?";
    }

    /// <summary>
    /// Builds a diagnostic line of engine, window state, table counts, render windows, top control
    /// types and filtered headers. The parts are joined with " · " and cut at 900 characters.
    /// Errors while reading add the exception type name instead.
    /// </summary>
    public static string Describe(IntPtr win)
    {
        var o = new List<string>();
        o.Add("motor: " + Engine(win));
        o.Add("pencere: " + (Minimized(win) ? "küçültülmüş" : (GetForegroundWindow() == win ? "önde" : "arkada")));
        try
        {
            Snap s = Take(win, true);
            var tables = s.Seq.OfType<KTable>().ToList();
            o.Add("erişilebilirlik: " + s.Count + " öğe, " + tables.Count + " tablo");
            // Headers kept: non-empty, at most 30 characters, no digits, at most 12 per table and
            // 6 tables, each passed through GuvenliBaslik.
            var heads = tables.Where(t => t.Rows.Count > 0)
                .Select(t => String.Join("|", t.Rows[0].Cells.Select(c => c.Text)
                    .Where(x => x.Length > 0 && x.Length <= 30 && !Regex.IsMatch(x, @"\d"))
                    .Take(12).Select(Krom.GuvenliBaslik)))
                .Where(x => x.Length > 0).Take(6).ToList();
            o.Add("ilaç listesi tablosu: " + (tables.Any(t => t.Id == "form1:tableExKisiIlacList" || (t.Id.Length == 0 && DrugHeads(t))) ? "var" : "yok"));
            if (tables.Count > 0)
                o.Add("tablo içi: " + String.Join(",", tables.Take(4).Select(t => t.Rows.Count + " satır/"
                    + t.Rows.Sum(x => x.Cells.Count) + " hücre")));
            var rw = RenderWindows(win);
            o.Add("sayfa çizim penceresi: " + rw.Count
                + (rw.Count > 0 ? " (" + String.Join(",", rw.Select(h => { int q; GetWindowThreadProcessId(h, out q);
                    try { return Process.GetProcessById(q).ProcessName; } catch { return "?"; } }).Distinct().Take(3)) + ")" : ""));
            if (rw.Count > 0)
            {
                // Reads the first render window directly, for comparison with the reading taken
                // through the top-level window.
                try { var d = TakeFrom(AutomationElement.FromHandle(rw[0])); o.Add("doğrudan sayfadan: " + d.Count + " öğe, " + d.Seq.OfType<KTable>().Count() + " tablo"); }
                catch (Exception ex) { o.Add("doğrudan sayfadan okunamadı: " + ex.GetType().Name); }
            }
            o.Add("türler: " + String.Join(",", s.Types.OrderByDescending(x => x.Value).Take(10)
                .Select(x => x.Key + " " + x.Value)));
            if (heads.Count > 0) o.Add("başlıklar: " + String.Join(" ; ", heads));
        }
        catch (Exception ex)
        {
            o.Add("erişilebilirlik okunamadı: " + ex.GetType().Name);
        }
        string s2 = String.Join(" · ", o);
        return s2.Length <= 900 ? s2 : s2.Substring(0, 900);
    }

    /// <summary>
    /// Four browser process names get the "tarayıcı" label, which Html, Reportable and OcrNote test
    /// with StartsWith. Any other process is labelled by its first child of the CEF class, or its
    /// first child owned by another process named msedgewebview2. Otherwise it gets the
    /// unknown-type label.
    /// </summary>
    static string Engine(IntPtr win)
    {
        int pid;
        GetWindowThreadProcessId(win, out pid);
        string name = "";
        try { name = Process.GetProcessById(pid).ProcessName.ToLowerInvariant(); } catch { }
        if (name == "msedge" || name == "chrome" || name == "opera" || name == "brave")
            return "tarayıcı (" + name + ")";

        string eng = null;
        EnumProc f = (c, y) =>
        {
            string cls = Cls(c);
            if (cls == "CefBrowserWindow") { eng = "CEF (CefSharp)"; return false; }
            int p;
            GetWindowThreadProcessId(c, out p);
            if (p != pid)
                try { if (Process.GetProcessById(p).ProcessName.ToLowerInvariant() == "msedgewebview2") { eng = "WebView2"; return false; } } catch { }
            return true;
        };
        EnumChildWindows(win, f, IntPtr.Zero);
        GC.KeepAlive(f);
        return eng ?? "Chromium (türü bilinmiyor)";
    }

    /// <summary>
    /// True when the first row has a drug-name header and a "verilebilece" header but no header
    /// exactly "barkod", using the same key normalisation as BaskaListe.
    /// </summary>
    static bool DrugHeads(KTable t)
    {
        if (t.Rows.Count == 0) return false;
        var heads = t.Rows[0].Cells.Select(c => Regex.Replace(c.Text.ToLower(U.TR), @"[\s\.]", "")).ToList();
        return heads.Any(x => x.Contains("ilaçadı") || x.Contains("ilacadı"))
            && heads.Any(x => x.Contains("verilebilece"))
            && !heads.Any(x => x == "barkod");
    }

    static string Esc(string t) { return WebUtility.HtmlEncode(t ?? ""); }

    /// <summary>
    /// A cell with an input renders as an input element carrying the value, followed by the encoded
    /// text.
    /// </summary>
    static string CellHtml(KCell c, bool head)
    {
        string tag = head ? "th" : "td";
        return "<" + tag + ">" + (c.Input != null ? "<input value='" + Esc(c.Input) + "'>" : "") + Esc(c.Text) + "</" + tag + ">";
    }

    /// <summary>Ekrandan okunan (istenirse OCR ile tamamlanmış) Chromium sayfası. Sayfada krom yoksa null.</summary>
    public static string Html(IntPtr win) { return Html(win, false); }

    /// <summary>
    /// With pageSeen true, a browser page never gets OCR from this overload: !drugWord &amp;&amp;
    /// !true is false.
    /// </summary>
    public static bool UseOcr(bool browser, bool drugWord, bool hasTable) { return UseOcr(browser, drugWord, hasTable, true); }
    /// <summary>
    /// A table with more than one row always rules out OCR. Non-browser windows otherwise always
    /// use it. Browser pages use it only when no drug word and no page content were seen.
    /// </summary>
    public static bool UseOcr(bool browser, bool drugWord, bool hasTable, bool pageSeen)
    {
        if (hasTable) return false;
        if (!browser) return true;
        return !drugWord && !pageSeen;
    }

    /// <summary>
    /// Same threshold of 5 named elements that Worth uses.
    /// </summary>
    static bool PageSeen(Snap s) { return s.Named >= 5; }
    public static bool Minimized(IntPtr win) { return win != IntPtr.Zero && IsIconic(win); }

    /// <summary>
    /// Returns null for non-browser windows, failed reads and Bos placeholders, and returns HTML
    /// already cached on the snapshot. Otherwise it may try OCR words before falling back to
    /// Render. Whatever is produced is stored in s.Html and passed to MarkCold.
    /// </summary>
    public static string Html(IntPtr win, bool sync)
    {
        if (!IsChromium(win)) return null;
        Snap s;
        try { s = Take(win, sync); }
        catch { return null; }
        if (s.Bos) return null;
        if (s.Html != null) return s.Html;

        bool ocr = EkranOcr.Available &&
                   UseOcr(Engine(win).StartsWith("tarayıcı"), s.DrugWord, s.Seq.OfType<KTable>().Any(t => t.Rows.Count > 1), PageSeen(s));
        if (ocr)
        {
            List<EkranOcr.Word> words = null;
            // Cached words come first. A fresh read, with a 6000 argument, happens only in sync
            // mode.
            try { words = EkranOcr.CachedWords(win, 10, 6) ?? (sync ? EkranOcr.ReadWordsSakla(win, 6000) : null); }
            catch { }
            int bos;
            lock (ocrBos)
            {
                ocrBos.TryGetValue(win, out bos);
                if (words != null) ocrBos.Remove(win);
            }
            // A non-sync call without words is counted in ocrBos and returns the accessibility
            // render without caching it, so the next call tries OCR again. After 3 such misses the
            // counter resets and the render is cached.
            if (OcrBekler(true, words != null, sync, bos))
            {
                // The map is cleared once it holds more than 50 windows.
                lock (ocrBos) { if (ocrBos.Count > 50) ocrBos.Clear(); ocrBos[win] = bos + 1; }
                return Render(s);
            }
            if (words == null) lock (ocrBos) ocrBos.Remove(win);
            if (words != null)
            {
                try
                {
                    // A failure in OCR page building leaves s.Html null, and the method falls
                    // through to the accessibility render.
                    s.Html = OcrSayfa.Html(words);
                    s.Ocr = true;
                }
                catch { s.Html = null; }
                if (s.Html != null) { MarkCold(win, s.Html); return s.Html; }
            }
        }

        s.Html = Render(s);
        MarkCold(win, s.Html);
        return s.Html;
    }

    /// <summary>
    /// Walks Seq in order. Each table drops rows without cells, which also changes the cached
    /// snapshot, and its first row is written as header cells. Loose texts and edit values each get
    /// a one-cell table of their own.
    /// </summary>
    static string Render(Snap s)
    {
        var sb = new StringBuilder("<html><body>");
        foreach (object o in s.Seq)
        {
            var t = o as KTable;
            if (t != null)
            {
                t.Rows.RemoveAll(x => x.Cells.Count == 0);
                // An unnamed table with drug headers gets the drug-list id, so ReadPage and
                // Describe recognise it as they do the named table.
                string tid = t.Id.Length == 0 && DrugHeads(t) ? "form1:tableExKisiIlacList" : t.Id;
                sb.Append("<table" + (tid.Length > 0 ? " id='" + Esc(tid) + "'" : "") + ">");
                for (int r = 0; r < t.Rows.Count; r++)
                {
                    sb.Append("<tr>");
                    foreach (KCell c in t.Rows[r].Cells) sb.Append(CellHtml(c, r == 0));
                    sb.Append("</tr>");
                }
                sb.Append("</table>");
            }
            else if (o is string) sb.Append("<table><tr><td>" + Esc((string)o) + "</td></tr></table>");
            else { var c = (KCell)o; sb.Append("<table><tr>" + CellHtml(c, false) + "</tr></table>"); }
        }
        return sb.Append("</body></html>").ToString();
    }

    /// <summary>Chromium penceresi ilaç listesi sayfasıysa onu okur, değilse null.</summary>
    public static Medula.Page ReadPage(IntPtr win) { return ReadPage(win, false); }
    /// <summary>
    /// Returns a page only when the HTML contains the drug-list table id and Medula.ParseHtml
    /// succeeds. Otherwise it returns null.
    /// </summary>
    public static Medula.Page ReadPage(IntPtr win, bool sync)
    {
        string html = Html(win, sync);
        if (html == null || html.IndexOf("form1:tableExKisiIlacList", StringComparison.OrdinalIgnoreCase) < 0) return null;
        try { return Medula.ParseHtml(html); } catch { return null; }
    }

    /// <summary>
    /// Builds a diagnostic note about OCR. It needs a synchronous Html and a cached snapshot. For
    /// an accessibility-based page it re-checks UseOcr and, if OCR applies, reads words and reports
    /// rows, columns and fill. For an OCR-based page it uses cached words only.
    /// </summary>
    public static string OcrNote(IntPtr win)
    {
        if (!EkranOcr.Available) return "ekrandan okuma: bu Windows'ta yok";
        string html = Html(win, true);
        Snap ss;
        if (html == null || !snaps.TryPeek(win, out ss)) return OcrNoteFor(false, -1);
        int rows = -1; string cols = "";
        if (!ss.Ocr)
        {
            if (!UseOcr(Engine(win).StartsWith("tarayıcı"), ss.DrugWord,
                    ss.Seq.OfType<KTable>().Any(t => t.Rows.Count > 1), PageSeen(ss)))
                return OcrNoteFor(false, -1);
            List<EkranOcr.Word> words = null;
            try { words = EkranOcr.CachedWords(win, 30, 30) ?? EkranOcr.ReadWordsSakla(win, 6000); } catch { }
            if (words == null) return OcrAlinamadiNotu(EkranOcr.SonNeden);
            rows = OcrSayfa.HeadTableRows(words);
            cols = OcrSayfa.HeadCols(words);
            return OcrNoteFor(true, rows) + (rows > 0 && cols.Length > 0 ? " (sütunlar: " + cols + "; " + OcrSayfa.Doluluk(words) + ")" : "");
        }
        string dol = "";
        try
        {
            List<EkranOcr.Word> words = EkranOcr.CachedWords(win, 30, 30);
            if (words != null) { rows = OcrSayfa.HeadTableRows(words); cols = OcrSayfa.HeadCols(words); dol = OcrSayfa.Doluluk(words); }
        }
        catch { }
        // No cached words on an OCR page that shows this header still counts as one row.
        if (rows < 0 && html.Contains("Verilebileceği Tarih")) rows = 1;
        return OcrNoteFor(true, rows) + (rows > 0 && cols.Length > 0 ? " (sütunlar: " + cols + (dol.Length > 0 ? "; " + dol : "") + ")" : "");
    }

    public static Medula.Rx ReadRx(IntPtr win) { return ReadRxBekle(win, false); }
    /// <summary>
    /// Returns null unless the page contains both "Verilebilece" and "Barkod", parses, and lists at
    /// least one drug. Area is the window rectangle as returned by GetWindowRect, and Top is the
    /// window handle.
    /// </summary>
    public static Medula.Rx ReadRxBekle(IntPtr win, bool sync)
    {
        string html = Html(win, sync);
        if (html == null || html.IndexOf("Verilebilece", StringComparison.OrdinalIgnoreCase) < 0
            || html.IndexOf("Barkod", StringComparison.OrdinalIgnoreCase) < 0)
            return null;
        Medula.Rx rx;
        try { rx = Medula.ParseRxHtml(html); } catch { return null; }
        if (rx.Drugs.Count == 0) return null;
        RECT wr;
        if (GetWindowRect(win, out wr)) rx.Area = Rectangle.FromLTRB(wr.L, wr.T, wr.R, wr.B);
        rx.Top = win;
        return rx;
    }

    /// <summary>
    /// Collects rows of the first-row-headed tables that have barcode, name, stock and
    /// "verilebilece" columns. Rows are kept when they are not offscreen, have stock of at most 3
    /// (negatives included), a barcode of 8–14 digits, a name with at least 3 letters and a
    /// quantity from 1 to 999. Each row gets a click box beside the table.
    /// </summary>
    public static List<OrderDrug> OrderRows(IntPtr win)
    {
        var res = new List<OrderDrug>();
        if (!IsChromium(win)) return res;
        Snap s;
        try { s = Take(win); } catch { return res; }
        RECT wr;
        GetWindowRect(win, out wr);
        foreach (KTable t in s.Seq.OfType<KTable>())
        {
            if (t.Rows.Count < 2) continue;
            var heads = t.Rows[0].Cells.Select(c => Medula.Key(c.Text)).ToList();
            int bc = heads.IndexOf("barkod");
            int ad = heads.IndexOf("adı");
            int stk = heads.FindIndex(k => k.StartsWith("stk") || k.StartsWith("stok"));
            int adet = heads.FindIndex(k => k.StartsWith("adet"));
            if (bc < 0 || ad < 0 || stk < 0 || !heads.Any(k => k.StartsWith("verilebilece"))) continue;
            foreach (KRow row in t.Rows.Skip(1))
            {
                if (row.Off || row.Cells.Count <= Math.Max(stk, Math.Max(bc, ad))) continue;
                // Stock is the leading integer of the cell, ending at whitespace, a slash or the
                // end, e.g. "2/5" gives 2.
                Match m = Regex.Match(row.Cells[stk].Text, @"^\s*(-?\d+)(?:\s|/|$)");
                int stock;
                if (!m.Success || !int.TryParse(m.Groups[1].Value, out stock) || stock > 3) continue;
                // An edit value in the barcode cell wins over the first run of 8–14 digits in its
                // text.
                string barcode = (row.Cells[bc].Input ?? Regex.Match(row.Cells[bc].Text, @"\d{8,14}").Value).Trim();
                string name = row.Cells[ad].Text;
                if (!Regex.IsMatch(barcode, @"^\d{8,14}$") || Regex.Matches(name, @"\p{L}").Count < 3) continue;
                int qty = 1;
                if (adet >= 0 && adet < row.Cells.Count)
                {
                    string q = row.Cells[adet].Input ?? Regex.Match(row.Cells[adet].Text, @"\d+").Value;
                    // A quantity that is missing or outside 1–999 drops the row. Without an adet
                    // column the quantity stays 1.
                    if (!int.TryParse(q, out qty) || qty < 1 || qty > 999) continue;
                }
                // The box is a square of min(30, row height), 6 px right of the table, centred on
                // the row. For example, a row at top 200 and height 40 gives size 30 and top 205.
                // A height of 24 gives size 24 and top 200.
                int size = (int)Math.Min(30, row.R.Height);
                var box = new Rectangle((int)t.R.Right + 6, (int)(row.R.Top + (row.R.Height - size) / 2), size, size);
                // The box is kept only if its side is at least 12 and its right, top and bottom
                // lie within the window rectangle.
                if (size >= 12 && box.Right <= wr.R && box.Top >= wr.T && box.Bottom <= wr.B)
                    res.Add(new OrderDrug { Barcode = barcode, Name = name, Quantity = qty, Stock = stock, Bounds = box });
            }
        }
        return res;
    }

    /// <summary>
    /// rows &lt; 0 means no list was found, 0 means a header with an empty list, and positive
    /// counts are rows seen but not read. OcrSaysNothing matches the endings of the first two
    /// texts.
    /// </summary>
    public static string OcrNoteFor(bool ocr, int rows)
    {
        if (!ocr) return "ekrandan okuma: kullanılmadı";
        if (rows < 0) return "ekrandan okuma: ilaç listesi yok";
        if (rows == 0) return "ekrandan okuma: ilaç başlığı görüldü, altında satır yok (liste boş)";
        return "ekrandan okuma: ilaç başlığı görüldü, altında " + rows + " satır yazı var ama okunamadı";
    }

    /// <summary>
    /// True only for a note starting with OcrAlinamadi while the window is not in the foreground.
    /// </summary>
    public static bool OcrSonraBak(string note, bool onde)
    {
        return note != null && note.StartsWith(OcrAlinamadi) && !onde;
    }

    public static string OcrAlinamadiNotu(string neden)
    {
        return OcrAlinamadi + (String.IsNullOrEmpty(neden) ? "" : " (" + neden + ")");
    }

    public static bool OcrSaysNothing(string note) { return note != null && (note.EndsWith("ilaç listesi yok") || note.EndsWith("(liste boş)")); }
    public static bool Onde(IntPtr win) { return win != IntPtr.Zero && GetForegroundWindow() == win; }

    /// <summary>
    /// True only while OCR is wanted, no words exist, the call is not synchronous and fewer than 3
    /// misses have been counted.
    /// </summary>
    public static bool OcrBekler(bool ocr, bool sozcukVar, bool sync, int kacKez)
    {
        return ocr && !sozcukVar && !sync && kacKez < 3;
    }

    /// <summary>
    /// Treats the window as closed when it has no owner process, the process cannot be opened, or
    /// its name differs from proc, ignoring case. A null proc compares as an empty string.
    /// </summary>
    public static bool Kapandi(IntPtr win, string proc)
    {
        int pid;
        GetWindowThreadProcessId(win, out pid);
        if (pid == 0) return true;
        try { return !String.Equals(Process.GetProcessById(pid).ProcessName, proc ?? "", StringComparison.OrdinalIgnoreCase); }
        catch { return true; }
    }

    /// <summary>
    /// Any failure in reading cached words or judging them gives false.
    /// </summary>
    public static bool OcrOkunur(IntPtr win)
    {
        try { return OcrSayfa.Okunur(EkranOcr.CachedWords(win, 30, 30)); } catch { return false; }
    }

    /// <summary>
    /// Per-window count of consecutive non-sync Html calls that got no OCR words. Access is locked
    /// on the dictionary itself.
    /// </summary>
    static readonly Dictionary<IntPtr, int> ocrBos = new Dictionary<IntPtr, int>();

    static string MatchValue(Match m) { return m.Value; }
}
