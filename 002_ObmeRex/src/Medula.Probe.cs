using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Microsoft.Win32;
using Microsoft.CSharp.RuntimeBinder;
using M = global::Medula;

// MEDULA sayfasını ObmeRex'tan doğrudan okuyan, harici bileşen gerektirmeyen okuyucu
internal static partial class Medula
{
    public static List<string[]> Patients(uint timeoutMs)
    {
        var res = new List<string[]>();
        var ies = new List<IntPtr>();
        List<object> docs;
        // Docs fills ies alongside the documents, and docs[d] is later paired with ies[d], so both
        // lists must hold one window per document in the same order. If it throws, the result is
        // empty.
        try { docs = Docs(timeoutMs, IntPtr.Zero, ies); }
        catch { return res; }

        Action<string, string, string, int> add = (name, tc, prog, pid) => {
            name = (name ?? "").Trim(); tc = (tc ?? "").Trim();
            // A row is kept when either the name or the ID is present. It is dropped only when
            // both are blank.
            if (name.Length == 0 && tc.Length == 0) return;
            // Duplicates are matched on normalised name plus exact ID. The first program and pid
            // seen for a patient are the ones kept.
            if (!res.Any(r => U.Norm(r[0]) == U.Norm(name) && r[1] == tc))
                res.Add(new[] { name, tc, prog, pid.ToString() });
        };

        for (int d = 0; d < docs.Count; d++)
        {
            IntPtr win = ies[d];
            object doc = docs[d];
            if (IsBotanikHost(win)) continue;
            int pid; GetWindowThreadProcessId(win, out pid);
            string prog = ProcName(win);
            try
            {
                dynamic tbl;
                if (FindTable(doc, 0, out tbl) != null)
                {
                    var page = ParseHtml((string)tbl.body.outerHTML);
                    add(page.Name, page.Tc, prog, pid);
                }
            }
            catch { }
            // This is a separate try, so a failure while reading the drug table still lets the
            // prescription owner be read from the same document.
            try
            {
                Rx rx = RxIn(doc, 0);
                if (rx != null) add(rx.Owner, rx.Tc, prog, pid);
            }
            catch { }
        }

        // The Krom window is read last, so a patient already found in an IE document keeps that
        // document's program and pid.
        try
        {
            IntPtr target = Krom.Target();
            if (target != IntPtr.Zero)
            {
                int mpid; GetWindowThreadProcessId(target, out mpid);
                string mprog = ProcName(target);
                var p = Krom.ReadPage(target);
                if (p != null) add(p.Name, p.Tc, mprog, mpid);
                var rx = Krom.ReadRx(target);
                if (rx != null) add(rx.Owner, rx.Tc, mprog, mpid);
            }
        }
        catch { }
        return res;
    }

    public static string YanitNotu(bool gitti, bool belgeVar, bool gorunur)
    {
        // A note is produced only for a visible window whose message did not get through. A window
        // that answered with a null result, or a hidden one, is skipped silently.
        if (!gorunur || gitti) return null;
        return "gömülü Internet Explorer · zaman aşımı";
    }

    // Medula penceresinin içindeki gerçek Internet Explorer_Server belgelerini bulur ve okur
    public static List<string[]> Probe(uint timeoutMs)
    {
        var res = new List<string[]>();
        var ies = IeWindows(IntPtr.Zero);

        uint wm = RegisterWindowMessage("WM_HTML_GETOBJECT");
        Guid iidDoc = IidHtmlDoc;
        Action<IntPtr, string, string, string> note = (h, code, why, more) => {
            string prog = ProcName(h);
            // At most one note is kept per program and code, even when several IE windows of that
            // program fail the same way.
            if (!res.Any(r => r[0] == prog && r[1] == code)) res.Add(new[] { prog, code, why, more });
        };

        foreach (var ie in ies)
        {
            int pid; GetWindowThreadProcessId(ie, out pid);
            if (pid == 0) continue;
            IntPtr r;
            // 0x0002 is SMTO_ABORTIFHUNG, so a hung window returns at once instead of waiting out
            // timeoutMs.
            bool sent = SendMessageTimeout(ie, wm, IntPtr.Zero, IntPtr.Zero, 0x0002, timeoutMs, out r) != IntPtr.Zero;

            if (!sent || r == IntPtr.Zero)
            {
                string mi = YanitNotu(sent, false, IsWindowVisible(ie));
                if (mi != null) note(ie, "yanit", "Medula penceresi yanıt vermedi", mi);
                continue;
            }
            object doc;
            try { doc = ObjectFromLresult(r, iidDoc, IntPtr.Zero); }
            catch (Exception e) { note(ie, "hata", "Sayfaya erişilemedi", e.GetType().Name + ": " + e.Message); continue; }
            try
            {
                // Each continue below leaves no note. Only a drug page with no readable table or
                // prescription, a non-empty head, and some content gets reported.
                if (!LooksLikeDrugPage(doc, 0)) continue;
                object tbl;
                if (FindTable(doc, 0, out tbl) != null || RxIn(doc, 0) != null) continue;
                Rx head = RxHeadIn(doc, 0);
                if (RxBos(head)) continue;
                var urls = new List<string>();
                var ids = new List<string>();
                var frames = new int[2];
                var words = new List<string>();
                PageParts(doc, 0, urls, ids, frames, words);
                if (PageGone(urls, ids, words)) continue;
                note(ie, "sayfa", "Medula sayfası açık ama ilaç tablosu tanınmadı (SGK sayfayı değiştirmiş olabilir)",
                    "tablo kimliği: form1:tableExKisiIlacList bulunamadı · "
                    + string.Join(" · ", urls.Distinct().Take(3).Select(u => PageNote(u, null)))
                    + " · " + PageNote(null, ids)
                    + " · çerçeve: " + frames[0] + (frames[1] > 0 ? " (" + frames[1] + " açılamadı)" : "")
                    + " · sayfada geçen: " + (words.Count > 0 ? string.Join(", ", KnownWords.Where(words.Contains)) : "-")
                    + (words.Contains("barkod") ? " · " + RxNote(head) + (head == null ? " · " + RxShapeIn(doc, 0) : "") : ""));
            }
            catch (Exception e) { note(ie, "hata", "Sayfa okunurken hata", e.GetType().Name + ": " + e.Message); }
        }
        return res;
    }

    public static bool PageGone(List<string> urls, List<string> ids, List<string> words)
    {
        bool hasUrl = urls.Any(u => !string.IsNullOrWhiteSpace(u) && !u.StartsWith("about:", StringComparison.OrdinalIgnoreCase));
        // The page counts as gone only when no URL other than blank or about: remains and no ids
        // or words were collected.
        return hasUrl == false && ids.Count == 0 && words.Count == 0;
    }
}
