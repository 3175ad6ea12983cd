using System;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Media;

// Üç yönlü birleştirme — saf mantık, deterministik.
static class Merger {
    static string J(object o){ return Kanon.J(o); }

    // mine ← merge(mine, bas, theirs).
    public static void Into(Db mine, Db bas, Db theirs) {
        // Each Db property is merged by its runtime shape: Settings field by field, dictionaries
        // by key, lists by id or by whole value. Any other non-null property is left as ours.
        foreach (var pr in typeof(Db).GetProperties()) {
            var mv = pr.GetValue(mine, null);
            var bv = pr.GetValue(bas, null);
            var tv = pr.GetValue(theirs, null);
            // bizde yok veya karşı tarafta yok → bizde yoksa karşı tarafınki alınır
            if (mv == null || tv == null) { if (mv == null && tv != null) pr.SetValue(mine, tv, null); continue; }
            if (pr.PropertyType == typeof(Settings)) { MergeObject(mv, bv, tv); continue; }
            if (mv is IDictionary) MergeDict((IDictionary)mv, bv as IDictionary, (IDictionary)tv);
            else if (mv is IList) MergeList((IList)mv, bv as IList, (IList)tv);
        }
    }

    static readonly JavaScriptSerializer ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    static void MergeObject(object m, object b, object t) {
        foreach (var pr in m.GetType().GetProperties()) {
            if (!pr.CanWrite) continue;
            object mv = pr.GetValue(m, null), bv = b == null ? null : pr.GetValue(b, null), tv = pr.GetValue(t, null);
            // A field keeps our value only if we changed it from the base; otherwise theirs is
            // taken, even when theirs is unchanged too. With no base, bv is null, so only a null
            // field of ours gets replaced.
            if (J(mv) == J(bv)) pr.SetValue(m, tv, null);
        }
    }

    static void MergeDict(IDictionary m, IDictionary b, IDictionary t) {
        // Theirs is the starting point, and entries we added or changed overwrite it, so on a
        // conflicting edit of one key our value wins.
        var overlay = new Dictionary<object, object>();
        foreach (DictionaryEntry e in t) overlay[e.Key] = e.Value;
        foreach (DictionaryEntry e in m) {   // bizdeki değer tabanda yoksa veya tabandan farklıysa bizimki kazanır
            if (b == null || !b.Contains(e.Key) || J(b[e.Key]) != J(e.Value)) overlay[e.Key] = e.Value;
        }
        // biz bu anahtarı sildiysek ve karşı tarafta hâlâ eskisi duruyorsa silinir
        if (b != null) foreach (DictionaryEntry e in b) {
            if (m.Contains(e.Key)) continue;
            if (t.Contains(e.Key) && J(t[e.Key]) == J(e.Value)) overlay.Remove(e.Key);   // biz sildik, karşı taraf değiştirmedi
        }
        // Refilled in place rather than replaced, so the Db keeps the same dictionary instance.
        m.Clear(); foreach (var kv in overlay) m[kv.Key] = kv.Value;
    }

    static string IdOf(object o) {
        if (o == null) return null;
        var id = Kanon.Id(o.GetType());
        return id == null ? null : id.GetValue(o, null) as string;
    }

    static void MergeList(IList m, IList b, IList t) {
        // The id path is chosen from a single sample, our first element or else theirs. If that
        // sample's id is null, the whole list goes the value-based way.
        object sample = m.Count > 0 ? m[0] : (t.Count > 0 ? t[0] : null);
        var lista = new List<object>();
        // On this path, elements whose id is null are dropped from the result. The order is theirs
        // first, then our remaining items in our order.
        if (sample != null && IdOf(sample) != null) {
            var bvById = new Dictionary<string, string>();
            if (b != null) foreach (var e in b) { var id = IdOf(e); if (id != null) bvById[id] = J(e); }
            var mById = new Dictionary<string, object>();
            // On duplicate ids, our last element with that id is the one compared and kept.
            foreach (var e in m) { var id = IdOf(e); if (id != null) mById[id] = e; }
            var seen = new HashSet<string>();
            foreach (var e in t) {
                var id = IdOf(e); if (id == null) continue;
                seen.Add(id);
                object mv;
                if (mById.TryGetValue(id, out mv)) {
                    string bJ; bool bizdeDegisti = !bvById.TryGetValue(id, out bJ) || bJ != J(mv);
                    lista.Add(bizdeDegisti ? mv : e);   // bizde değiştiyse bizimki kazanır
                } else if (!bvById.ContainsKey(id)) lista.Add(e);   // yeni kayıt; tabanda olup bizde yoksa biz silmişiz
            }
            foreach (var e in m) {            // karşı tarafta olmayanlar
                var id = IdOf(e); if (id == null || seen.Contains(id)) continue;
                string bJ; if (!bvById.TryGetValue(id, out bJ)) lista.Add(e);       // biz ekledik
                else if (bJ != J(e)) lista.Add(e);                                  // biz düzenledik, karşı taraf sildi → kalır
                // bJ == J(e) ve karşı taraf sildi → hiç ekleme
            }
        } else {
            // ID'siz: karşı tarafın listesi, ardından yalnız bizim yeni eklediklerimiz
            var lb = new HashSet<string>(); if (b != null) foreach (var e in b) lb.Add(J(e));
            var lt = new HashSet<string>(); foreach (var e in t) { lista.Add(e); lt.Add(J(e)); }
            // An element we removed that theirs still holds stays, since theirs' list is taken
            // whole. Values are matched by canonical JSON.
            foreach (var e in m) { var s = J(e); if (!lb.Contains(s) && !lt.Contains(s)) lista.Add(e); }
        }
        m.Clear(); foreach (var v in lista) m.Add(v);
    }

}
