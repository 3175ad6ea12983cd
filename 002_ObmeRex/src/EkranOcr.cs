using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;

// Ekrandan okuma: pencerenin görüntüsü yalnız bellekte alınır, Windows'un kendi Türkçe yazı
// tanımasına (OcrMotoru) verilir; bulunan sözcükler pencere başına bir süre saklanır.
// Görüntü hiçbir yere kaydedilmez ve gönderilmez.
static class EkranOcr
{
    public sealed class Word { public string Text; public Rectangle Rect; }

    sealed class Kayit { public List<Word> Words; public DateTime At; }

    static readonly Dictionary<IntPtr, Kayit> kayitlar = new Dictionary<IntPtr, Kayit>();
    static readonly HashSet<IntPtr> okunan = new HashSet<IntPtr>();   // arka planda okunmakta olan pencereler
    static string sonNeden;

    // Arka plandaki okumaya tanınan süre, Krom'un bekleyerek okumalarıyla aynı.
    const int ArkaSure = 6000;

    [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; }
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] static extern bool PrintWindow(IntPtr h, IntPtr hdc, uint flags);
    [DllImport("user32.dll")] static extern IntPtr GetForegroundWindow();

    // Windows yazı tanıması bu bilgisayarda kullanılabilir mi
    public static bool Available { get { return OcrMotoru.Var; } }

    // Son okumanın neden olmadığı
    public static string SonNeden { get { return sonNeden; } }

    // yasSn saniyeden eski olmayan saklı sözcükler, yoksa null. Saklanan yenileSn saniyeden eskiyse
    // (ya da hiç yoksa) pencere arka planda yeniden okunur; pencere başına tek okuma.
    public static List<Word> CachedWords(IntPtr hwnd, int yasSn, int yenileSn)
    {
        Kayit k;
        double yas;
        lock (kayitlar)
        {
            yas = kayitlar.TryGetValue(hwnd, out k) ? (DateTime.Now - k.At).TotalSeconds : double.MaxValue;
            if (yas > yenileSn && Available && okunan.Add(hwnd))
                ThreadPool.QueueUserWorkItem(_ =>
                {
                    try { ReadWordsSakla(hwnd, ArkaSure); }
                    catch { }
                    finally { lock (kayitlar) okunan.Remove(hwnd); }
                });
        }
        return yas <= yasSn ? k.Words : null;
    }

    // Pencereyi şimdi okur ve sonucu saklar. Olmazsa null; nedeni SonNeden'de.
    public static List<Word> ReadWordsSakla(IntPtr hwnd, int timeoutMs)
    {
        if (!Available) { sonNeden = OcrMotoru.Neden; return null; }
        string neden = null;
        List<Word> words = null;
        try
        {
            using (Bitmap resim = Yakala(hwnd, out neden))
                if (resim != null) words = OcrMotoru.Tani(resim, timeoutMs, out neden);
        }
        catch (Exception e) { neden = e.Message; }
        if (words == null) { sonNeden = neden; return null; }
        lock (kayitlar)
        {
            // Kapanan pencerelerin kayıtları birikmesin
            if (kayitlar.Count > 50) kayitlar.Clear();
            kayitlar[hwnd] = new Kayit { Words = words, At = DateTime.Now };
        }
        sonNeden = null;
        return words;
    }

    // Pencerenin görüntüsü: önce pencereye kendini çizdirilir (PrintWindow), olmazsa pencere
    // öndeyse ekrandan kopyalanır.
    static Bitmap Yakala(IntPtr hwnd, out string neden)
    {
        neden = null;
        RECT r;
        if (!GetWindowRect(hwnd, out r)) { neden = "pencere bulunamadı"; return null; }
        if (IsIconic(hwnd)) { neden = "pencere küçültülmüş"; return null; }
        int w = r.R - r.L, h = r.B - r.T;
        if (w <= 0 || h <= 0) { neden = "pencerenin boyutu yok"; return null; }
        var resim = new Bitmap(w, h);
        using (var g = Graphics.FromImage(resim))
        {
            IntPtr hdc = g.GetHdc();
            // 2 = PW_RENDERFULLCONTENT: tarayıcı (DirectX) içeriği de çizilir
            bool cizildi = PrintWindow(hwnd, hdc, 2);
            g.ReleaseHdc(hdc);
            if (cizildi) return resim;
            if (GetForegroundWindow() == hwnd)
            {
                g.CopyFromScreen(r.L, r.T, 0, 0, new Size(w, h));
                return resim;
            }
        }
        resim.Dispose();
        neden = "pencere önde değil";
        return null;
    }
}
