using System;
using System.Collections.Generic;

// v9.3 – kimlik → o hastanın işlemleri; kapsam açık kaldığı sürece hafızada tutulan dizin.
// Dizin tek geçişte kurulur, çağıran bırakınca atılır.

internal static class TxDizin
{
    [ThreadStatic] static Db sahip;
    [ThreadStatic] static Dictionary<string, List<Tx>> dizin;
    [ThreadStatic] static int derin;            // iç içe kapsamlar aynı dizini paylaşır

    /// <summary>
    /// This empty result is shared, so callers must not add to it.
    /// </summary>
    static readonly List<Tx> Bos = new List<Tx>();

    /// <summary>Dizini kurar; dönen nesne bırakılınca (en dıştaki kapsamda) dizin atılır.</summary>
    public static IDisposable Kapsam(Db db)
    {
        // Only the outermost scope builds the index. Transactions added while it is open are not
        // seen until it closes.
        if (derin == 0)
        {
            var d = new Dictionary<string, List<Tx>>();
            foreach (Tx t in db.tx)
            {
                if (t.customerId == null) continue;
                List<Tx> l;
                if (!d.TryGetValue(t.customerId, out l)) d[t.customerId] = l = new List<Tx>();
                l.Add(t);
            }
            sahip = db; dizin = d;
        }
        derin++;
        return new Son();
    }

    public static List<Tx> Al(Db db, string cid)
    {
        // Without a matching scope on this thread the full transaction list comes back, so callers
        // must still filter by customer id.
        if (derin == 0 || !ReferenceEquals(sahip, db) || cid == null) return db.tx;
        List<Tx> l;
        return dizin.TryGetValue(cid, out l) ? l : Bos;
    }

    private sealed class Son : IDisposable
    {
        bool bitti;
        public void Dispose()
        {
            // Calling Dispose again does not lower the depth a second time.
            if (bitti) return; bitti = true;
            if (--derin == 0) { sahip = null; dizin = null; }
        }
    }
}
