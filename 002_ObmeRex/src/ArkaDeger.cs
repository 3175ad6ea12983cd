using System;
using System.Collections.Generic;
using System.Threading.Tasks;

// Pencere başına arka planda hesaplanan değer: ana pencere beklemeden son değeri alır, hesap
// arka planda yenilenir. Pencere başına aynı anda tek hesap çalışır.
sealed class ArkaDeger<T> where T : class
{
    sealed class Kayit { public T Deger; public DateTime At; public Task<T> Is; }

    readonly Dictionary<IntPtr, Kayit> kayitlar = new Dictionary<IntPtr, Kayit>();

    // ms milisaniyeden taze değer varsa o döner. Yoksa hesap başlatılır (çalışıyorsa o kullanılır):
    // sync ise beklenir ve sonucu döner (hata fırlatılır), değilse eldeki eski değer ya da null döner.
    public T Get(IntPtr key, Func<T> compute, bool sync, int ms)
    {
        Kayit k;
        Task<T> is_;
        lock (kayitlar)
        {
            if (!kayitlar.TryGetValue(key, out k))
            {
                if (kayitlar.Count > 50) kayitlar.Clear();
                kayitlar[key] = k = new Kayit();
            }
            if (k.Deger != null && (DateTime.Now - k.At).TotalMilliseconds <= ms) return k.Deger;
            if (k.Is == null)
            {
                var kk = k;
                k.Is = Task.Run(() =>
                {
                    try
                    {
                        T v = compute();
                        lock (kayitlar) { kk.Deger = v; kk.At = DateTime.Now; }
                        return v;
                    }
                    finally { lock (kayitlar) kk.Is = null; }
                });
            }
            if (!sync) return k.Deger;
            is_ = k.Is;
        }
        return is_.GetAwaiter().GetResult();
    }

    // Hesaplamadan son saklanan değer (aynı nesne).
    public bool TryPeek(IntPtr key, out T value)
    {
        lock (kayitlar)
        {
            Kayit k;
            value = kayitlar.TryGetValue(key, out k) ? k.Deger : null;
            return value != null;
        }
    }
}
