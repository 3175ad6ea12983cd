using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Collections.Generic;

internal static partial class Medula
{
    // Gezinti yapmadan iç çerçevelerin url'si, dile özel sözcükleri ve sayfadaki tablo kimlikleri okunur.
    private static void PageParts(dynamic docObj, int depth, List<string> urls, List<string> ids, int[] fr, List<string> words)
    {
        try { urls.Add(Str(docObj.url)); } catch {}
        try
        {
            string body = Str(docObj.body.innerText).ToLower(U.TR);
            foreach (string w in KnownWords) if (body.Contains(w) && !words.Contains(w)) words.Add(w);
        }
        catch {}
        try
        {
            dynamic tables = docObj.getElementsByTagName("table");
            int tc = (int)tables.length;
            // At most 30 table ids are kept in total, across all frames.
            for (int i = 0; i < tc && ids.Count < 30; i++)
            {
                try { ids.Add(Str(tables.item(i).id)); } catch {}
            }
        }
        catch {}
        // Past depth 3 this document is still read, but its frames are not walked.
        if (depth > 3) return;
        try
        {
            dynamic frames = docObj.frames;
            int fl = (int)frames.length;
            // fr[0] counts frames found; fr[1] counts frames whose document could not be read.
            fr[0] += fl;
            for (int i = 0; i < fl; i++)
            {
                try { PageParts(frames.item(i).document, depth + 1, urls, ids, fr, words); }
                catch { fr[1]++; }
            }
        }
        catch {}
    }

    private static string PageNote(string url, IEnumerable<string> ids)
    {
        var parts = new List<string>();
        if (!string.IsNullOrEmpty(url))
        {
            string u = url.Split('?', '#')[0];
            Uri uri;
            if (Uri.TryCreate(u, UriKind.Absolute, out uri)) u = uri.AbsolutePath;
            // Runs of six or more digits become "#", so "/rx/1234567/a" gives "/rx/#/a".
            u = Regex.Replace(u, @"\d{6,}", "#");
            parts.Add("adres: " + (u.Length > 80 ? u.Substring(0, 80) : u));
        }
        if (ids != null)
        {
            var l = ids.ToList();
            var named = l.Where(x => !string.IsNullOrEmpty(x) && x.Length <= 60 && !Regex.IsMatch(x, @"\d{6,}"))
                         .Distinct().Take(10).ToList();
            parts.Add("sayfadaki tablolar: " + (l.Count == 0 ? "yok" : l.Count + (named.Count > 0 ? " (kimlikli: " + String.Join(", ", named) + ")" : " (hepsi kimliksiz)")));
        }
        return String.Join(" · ", parts);
    }

    private static string ProcName(IntPtr h)
    {
        int pid;
        GetWindowThreadProcessId(h, out pid);
        // Returns "?" when no process with this id can be found.
        try { return Process.GetProcessById(pid).ProcessName; } catch { return "?"; }
    }
}
