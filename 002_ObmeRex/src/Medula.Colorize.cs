using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text.RegularExpressions;

/// <summary>
/// Medula'nın ilaç tablosunu COM ile açık belgelerde bulur ve satırlarını boyar.
/// </summary>
internal static partial class Medula {
    // Bir COM belge nesnesinin verilebilir ilaç arama sayfası olup olmadığını
    // gövde yazısından ve kare ağacından bak.
    static bool LooksLikeDrugPage(dynamic docObj, int depth) {
        try {
            string txt = (Str(docObj.body.innerText)).ToLower(U.TR);
            if (txt.Contains("verilebilece") && (txt.Contains("ilaç adı") || txt.Contains("barkod")))
                return true;
        } catch { }
        // Frames are searched at most four levels deep, but each document's own text is still
        // checked before this limit.
        if (depth > 3) return false;
        try {
            dynamic frames = docObj.frames;
            int n = (int)frames.length;
            for (int i = 0; i < n; i++) {
                try { if (LooksLikeDrugPage(frames.item(i).document, depth + 1)) return true; } catch { }
            }
        } catch { }
        return false;
    }

    // Pencere Botanik sürecine mi ait?
    static bool IsBotanikHost(IntPtr h) {
        int pid; GetWindowThreadProcessId(h, out pid);
        // If the process is gone or unreadable, the window is not treated as Botanik.
        try { return Process.GetProcessById(pid).ProcessName.StartsWith("Botanik", StringComparison.OrdinalIgnoreCase); } catch { return false; }
    }

    public static int Colorize(DateTime today, uint timeoutMs) {
        var hosts = new List<IntPtr>();
        List<object> docs;
        try { docs = Docs(timeoutMs, IntPtr.Zero, hosts); }
        catch { return 0; }
        int n = 0;
        for (int d = 0; d < docs.Count; ++d) {
            // hosts[d] is taken as the window for docs[d]. Botanik windows are skipped before any
            // table search.
            if (IsBotanikHost(hosts[d])) continue;
            object source;
            var table = FindTable(docs[d], 0, out source);
            if (table == null) continue;
            try { n += ColorTable(table, today); }
            catch (Exception x) { RenkHatasi(x.GetBaseException().Message); }
        }
        return n;
    }

    static void RenkHatasi(string msg) {
        var key = U.Today() + "|" + msg;
        // Only the last day-and-message key is kept, so two alternating errors are each logged
        // again every time.
        if (key == renkHata) return;
        renkHata = key;
        Log.Info("Medula renklendirme: " + msg);
    }
    /// <summary>
    /// Example: "A. b c" becomes "abc".
    /// </summary>
    internal static string Key(string s) { return Regex.Replace((s ?? "").ToLower(U.TR), @"[\s\.]", ""); }
    static string Str(object o) { return (o as string) ?? ""; }
}
