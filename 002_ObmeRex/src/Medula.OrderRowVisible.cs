using System;
using System.Collections.Concurrent;
using System.Windows.Forms;

internal static partial class Medula {
    // Gelen kutusu satiri gercekten ekranda gorunuyor mu? Satir gorunen yukseklik
    // icinde olmali; sol kenara yakin, dikey ortadaki noktada document.elementFromPoint
    // ile bulunan oge de satirin icinde olmalidir.
    private static bool OrderRowVisible(dynamic doc, dynamic row, dynamic rr) {
        try {
            double top = (double)rr.top, bottom = (double)rr.bottom, left = (double)rr.left;
            int de = (int)doc.documentElement.clientHeight;
            // A zero documentElement height falls back to the body height.
            if (de <= 0) { de = (int)doc.body.clientHeight; }
            // Rows clipped at either edge or with no height count as hidden.
            if (top < 0 || bottom > de || bottom <= top) return false;
            // Probe 3px inside the left edge, never below x=1, at mid-height; top 100, bottom 120
            // gives y 110.
            dynamic hit = doc.elementFromPoint((int)Math.Max(1, left + 3), (int)((top + bottom) / 2));
            return hit != null && (bool)row.contains(hit);
        } catch { return false; }
    }
}
