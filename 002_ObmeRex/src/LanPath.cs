using System;
using System.IO;

// Kurulum (001_part) bu dosyayı da derler: program ile kurulum aynı kuralı kullanır.
static class LanPath
{
    public static bool Allowed(string path, out string why)
    {
        why = LanProblem(path);
        return why == null;
    }

    // Ortak klasör yerel bir ağda mı? Buluta/USB'ye giden yollar reddedilir.
    public static string LanProblem(string path)
    {
        // Lowercasing, switching to backslashes and adding a trailing backslash let "\box\" match
        // a folder named Box even at the end of the path. A cloud word anywhere in the path
        // refuses it, including on a UNC share.
        string low = path.ToLowerInvariant().Replace('/', '\\') + "\\";
        string[] bulut = { "onedrive", "google drive", "googledrive", "my drive", "drive'ım",
                           "dropbox", "icloud", "yandex", "box sync", "\\box\\", "megasync",
                           "pcloud", "lifebox", "dijital mekan", "nextcloud", "owncloud", "davwwwroot", "@ssl", "sharepoint" };
        foreach (string a in bulut) if (low.Contains(a)) return "Bulut klasörü kullanılamaz; ana bilgisayarın ağ klasörünü seçin (ör. \\\\TEZGAH-PC\\ObmeRexOrtak).";
        if (low.StartsWith("\\\\"))
        {
            // The host of a UNC path: "\\TEZGAH-PC\ObmeRexOrtak" gives "tezgah-pc". An '@' in the
            // host means a user or port form, so it is treated as an internet connection.
            string host = low.TrimStart('\\').Split('\\')[0];
            if (host.Contains("@")) return "İnternet üzerinden bağlantı kullanılamaz.";
            System.Net.IPAddress ip;
            if (System.Net.IPAddress.TryParse(host, out ip))
            { byte[] o = ip.GetAddressBytes();
              if (o.Length != 4 || !((o[0] == 10) || (o[0] == 192 && o[1] == 168) || (o[0] == 172 && o[1] >= 16 && o[1] <= 31)))
                  return "Bu adres eczanenin yerel ağında değil."; }
            else if (host.Contains(".") && !host.EndsWith(".local") && !host.EndsWith(".lan") && !host.EndsWith(".home"))
                return "Bu bir internet adresine benziyor; ana bilgisayarın adını kullanın.";
            return null;
        }
        // UNC paths have already returned above, so the first character is read as a drive letter.
        // Only a removable drive is refused; an unreadable drive passes.
        try { if (path.Length >= 2 && new DriveInfo(path.Substring(0, 1)).DriveType == DriveType.Removable) return "USB bellek kullanılamaz."; } catch { }
        return null;
    }
}
