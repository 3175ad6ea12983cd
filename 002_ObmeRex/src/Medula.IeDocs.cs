using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Microsoft.CSharp.RuntimeBinder;
using Binder = Microsoft.CSharp.RuntimeBinder.Binder;


static partial class Medula {
    delegate bool EnumProc(IntPtr h, IntPtr l);

    /// <summary>
    /// Sequential layout keeps fields in declared order for native interop.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct RECT { public int L, T, R, B; }

    // Medula "Hasta İlaç Bilgileri" sayfasındaki ilaç listesi tablosunun kimliği
    const string TableId = "form1:tableExKisiIlacList";

    // Son yazılan renklendirme hatası ("gün|ileti"); aynısı tekrar yazılmaz
    static string renkHata;

    // Eczanenin barkod listesi (barkod -> ilaç adı). Ana pencere db.barcodes'un bir kopyasını koyar;
    // arka planda okunduğu için değişince yerinde değiştirilmez, yeni kopya konur.
    internal static Dictionary<string, string> EczaneBarkodlari;

    static readonly Guid IidHtmlDoc = new Guid("626FC520-A41E-11CF-A731-00A0C9082637");

    // Öğenin görünen yazısı; boşluklar (NBSP dahil) teke indirilir. Okunamazsa "".
    static string Txt(object element)
    {
        try
        {
            object t = ((dynamic)element).innerText;
            return Regex.Replace(Str(t), @"\s+", " ").Trim();
        }
        catch { return ""; }
    }

    static string Cls(IntPtr hwnd) { return Krom.Cls(hwnd); }

    // Görünür pencerelerin (top verilmişse yalnız onun) içindeki Internet Explorer_Server pencereleri
    static List<IntPtr> IeWindows(IntPtr top)
    {
        var ies = new List<IntPtr>();
        EnumProc kid = (c, y) => { if (Cls(c) == "Internet Explorer_Server") ies.Add(c); return true; };
        EnumProc all = (t, x) => { if (IsWindowVisible(t)) EnumChildWindows(t, kid, IntPtr.Zero); return true; };
        if (top != IntPtr.Zero) EnumChildWindows(top, kid, IntPtr.Zero);
        else EnumWindows(all, IntPtr.Zero);
        GC.KeepAlive(kid); GC.KeepAlive(all);   // temsilci toplayıcı tarafından toplanamadan iki çağrı boyunca canlı tutulur
        return ies;
    }

    // Gömülü Internet Explorer pencerelerindeki HTML belgeleri
    static List<object> Docs(uint timeoutMs)
    {
        return Docs(timeoutMs, IntPtr.Zero, new List<IntPtr>());
    }

    // hosts, belgelerle aynı sırada her belgenin penceresiyle doldurulur. Yanıt vermeyen ya da
    // belgesi alınamayan pencere atlanır.
    static List<object> Docs(uint timeoutMs, IntPtr top, List<IntPtr> hosts)
    {
        var docs = new List<object>();
        uint wm = RegisterWindowMessage("WM_HTML_GETOBJECT");
        foreach (var ie in IeWindows(top))
        {
            int pid; GetWindowThreadProcessId(ie, out pid);
            if (pid == 0) continue;
            IntPtr r;
            // 0x0002 is SMTO_ABORTIFHUNG.
            if (SendMessageTimeout(ie, wm, IntPtr.Zero, IntPtr.Zero, 0x0002, timeoutMs, out r) == IntPtr.Zero || r == IntPtr.Zero) continue;
            object doc;
            try { doc = ObjectFromLresult(r, IidHtmlDoc, IntPtr.Zero); }
            catch { continue; }
            docs.Add(doc);
            hosts.Add(ie);
        }
        return docs;
    }

    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc f, IntPtr l);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr parent, EnumProc f, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] static extern IntPtr SendMessageTimeout(IntPtr h, uint msg, IntPtr w, IntPtr l, uint flags, uint timeoutMs, out IntPtr result);
    [DllImport("oleacc.dll", PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.Interface)]
    static extern object ObjectFromLresult(IntPtr lResult, [MarshalAs(UnmanagedType.LPStruct)] Guid riid, IntPtr wParam);
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr h);
}
