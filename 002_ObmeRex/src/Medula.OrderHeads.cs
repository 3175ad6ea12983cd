using System;
using System.Collections.Generic;
using System.Windows.Forms;

internal static partial class Medula
{
    private static List<dynamic> OrderHeads(dynamic doc, IntPtr host)
    {
        int orderHeadIndex;
        bool orderHeadKnown;
        lock (orderHeadCache)
        {
            orderHeadKnown = orderHeadCache.TryGetValue(host, out orderHeadIndex);
        }

        // A zero host never uses the cache. A cached index is reused only while it still points at
        // a TR whose text holds "barkod"; otherwise the full search below runs.
        if (host != IntPtr.Zero && orderHeadKnown)
        {
            try
            {
                dynamic cachedRow = doc.all.item(orderHeadIndex);

                if (cachedRow != null && Str(cachedRow.tagName) == "TR" && Key(Txt(cachedRow)).Contains("barkod"))
                {
                    List<dynamic> cachedHead = new List<dynamic>();
                    cachedHead.Add(cachedRow);
                    return cachedHead;
                }
            }
            catch { }
        }

        dynamic orderRange = doc.body.createTextRange();
        // Keyed by sourceIndex, so several "Barkod" matches inside one row add that row only once.
        HashSet<int> orderSeen = new HashSet<int>();
        List<dynamic> orderHeads = new List<dynamic>();

        // Layout ölçüm koruması — boş DOM'da collapse'sız döngü CPS'i felç eder.
        for (int i = 0; i < 40 && (bool)orderRange.findText("Barkod", 1000000, 0); i++)
        {
            dynamic orderCandidate = orderRange.parentElement();
            // Climbs to the nearest TR. Reaching BODY first means the match is outside any table
            // row, so it is dropped.
            while (orderCandidate != null)
            {
                if (Str(orderCandidate.tagName) != "TR" && Str(orderCandidate.tagName) != "BODY")
                {
                    orderCandidate = orderCandidate.parentElement;
                    continue;
                }

                if (Str(orderCandidate.tagName) == "TR" && orderSeen.Add((int)orderCandidate.sourceIndex))
                {
                    orderHeads.Add(orderCandidate);
                }

                break;
            }

            orderRange.collapse(false);
        }

        return orderHeads;
    }
}
