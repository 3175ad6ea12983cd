using System;
using System.Windows.Forms;
using Microsoft.Win32;

// Windows açılışında saat yanında başlama: kurulumun yazdığı Run kaydı
// (HKCU\...\Run, "ObmeRex" ya da eski "EczaneVeresiyeDefteri" = "\"<exe>\" /tray").
static class AutoStart
{
    const string RunYolu = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string Ad = "ObmeRex";
    const string EskiAd = "EczaneVeresiyeDefteri";

    static string Deger { get { return "\"" + Application.ExecutablePath + "\" /tray"; } }

    // Kurulumdaki RunExe gibi: tırnaklıysa tırnak içi, değilse ilk boşluğa kadar.
    static string RunExe(string v)
    {
        v = v.Trim();
        return v.StartsWith("\"") ? v.Substring(1, Math.Max(0, v.IndexOf('"', 1) - 1)) : v.Split(' ')[0];
    }

    // Eski addaki kayıt başka bir programın da olabilir; yalnız ObmeRex'i gösteriyorsa bizimdir.
    static bool Bizim(string v)
    {
        return !string.IsNullOrEmpty(v) && RunExe(v).ToLowerInvariant().Contains("obmerex");
    }

    public static bool Get()
    {
        using (RegistryKey k = Registry.CurrentUser.OpenSubKey(RunYolu))
            return k != null && (k.GetValue(Ad) is string || Bizim(k.GetValue(EskiAd) as string));
    }

    public static void Set(bool on)
    {
        using (RegistryKey k = Registry.CurrentUser.CreateSubKey(RunYolu))
        {
            string yeni = k.GetValue(Ad) as string, eski = k.GetValue(EskiAd) as string;
            if (on)
            {
                bool eskiTamam = string.Equals(eski, Deger, StringComparison.OrdinalIgnoreCase);
                // Kayıt zaten bu programı gösteriyorsa yeniden yazılmaz.
                if (!eskiTamam && !string.Equals(yeni, Deger, StringComparison.OrdinalIgnoreCase)) k.SetValue(Ad, Deger);
                // Program iki kez açılmasın: diğer addaki kaydımız kaldırılır.
                if (eskiTamam) { if (yeni != null) k.DeleteValue(Ad, false); }
                else if (Bizim(eski)) k.DeleteValue(EskiAd, false);
            }
            else
            {
                if (yeni != null) k.DeleteValue(Ad, false);
                if (Bizim(eski)) k.DeleteValue(EskiAd, false);
            }
        }
    }
}
