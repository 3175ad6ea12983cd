using System;
using System.IO;

// Bilgisayar başına dosyalar: program klasöründeki gizli "Sistem" klasörü. Kurulum
// veri-yeri.txt ve bu-bilgisayar.txt'yi de buraya yazar. Store'a dokunmaz, hata vermez
// (Store ve Local statik alanlarını bununla kurar).
static class AppFiles
{
    static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

    public static string SysDir
    {
        get
        {
            string d = Path.Combine(Dir, "Sistem");
            try
            {
                if (!Directory.Exists(d)) { DirectoryInfo di = Directory.CreateDirectory(d); di.Attributes |= FileAttributes.Hidden; }
            }
            catch { }
            return d;
        }
    }

    public static string Get(string fileName)
    {
        return Path.Combine(SysDir, fileName);
    }
}
