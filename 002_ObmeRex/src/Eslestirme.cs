using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

/// <summary>
/// İkinci bilgisayarı ana bilgisayara kodla bağlama: ağda arama (UDP), kodla eşleşme (TCP),
/// ana bilgisayarın Windows paylaşımını hazırlama ve ikinci bilgisayarda klasöre bağlanma.
/// </summary>
static class Eslestirme
{
    public const string Ara = "EZN-ESLES-ARA|1";
    public const string Burada = "EZN-ESLES-BURADA|1|";
    public const string Merhaba = "EZN-ESLES|1";
    /// <summary>
    /// Same entropy idea as Bag.Tuz; it must never change, or paylasim.dat stops decrypting.
    /// </summary>
    static readonly byte[] Tuz = Encoding.UTF8.GetBytes("ObmeRex-paylasim");

    // Eczane ağı: Bag.DuvarKomutu'ndaki güvenlik duvarı kuralının izin verdiği özel aralıklar.
    public static bool IsLan(IPAddress a)
    {
        if (a == null) return false;
        if (a.IsIPv4MappedToIPv6) a = a.MapToIPv4();
        if (a.AddressFamily != AddressFamily.InterNetwork) return false;
        byte[] b = a.GetAddressBytes();
        // 10.0.0.0/8, 172.16.0.0/12, 192.168.0.0/16, 169.254.0.0/16.
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
    }

    // El sıkışma kanıtı: rol ("C" istemci, "H" ana) ve iki açık anahtar, oturum anahtarıyla imzalanır.
    public static byte[] Proof(byte[] key, string role, byte[] pubClient, byte[] pubHost)
    {
        using (var h = new HMACSHA256(key))
            return h.ComputeHash(Encoding.ASCII.GetBytes("EZN-BAG-" + role).Concat(pubClient).Concat(pubHost).ToArray());
    }

    // Sabit sürede karşılaştırma; boy farkı ya da null eşit sayılmaz.
    public static bool Same(byte[] a, byte[] b)
    {
        if (a == null || b == null || a.Length != b.Length) return false;
        int d = 0;
        for (int i = 0; i < a.Length; i++) d |= a[i] ^ b[i];
        return d == 0;
    }

    public static string NewCode()
    {
        return (BitConverter.ToUInt32(Crypto.Rand(4), 0) % 1000000).ToString("000000");
    }

    /// <summary>Ağa yayın yapar; cevap veren ana bilgisayarlar: [ad, adres, tcpPort, ("BAG1")].</summary>
    public static List<string[]> Find(IPAddress broadcast, int udpPort, int timeoutMs)
    {
        var bulunan = new List<string[]>();
        using (var u = new UdpClient(0) { EnableBroadcast = true })
        {
            byte[] ara = Encoding.UTF8.GetBytes(Ara);
            u.Send(ara, ara.Length, new IPEndPoint(broadcast, udpPort));
            var son = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                int kalan = (int)(son - DateTime.UtcNow).TotalMilliseconds;
                if (kalan <= 0) break;
                u.Client.ReceiveTimeout = kalan;
                IPEndPoint ep = null;
                byte[] cevap;
                try { cevap = u.Receive(ref ep); }
                catch (SocketException) { break; }
                // The address is the one the answer came from, so it is the one this computer
                // reaches. Only LAN addresses count, and each address once.
                string m = Encoding.UTF8.GetString(cevap);
                if (!IsLan(ep.Address) || !m.StartsWith(Burada, StringComparison.Ordinal)) continue;
                string[] p = m.Substring(Burada.Length).Split('|');
                int port;
                if (p.Length < 2 || !int.TryParse(p[1], out port)) continue;
                string adres = ep.Address.MapToIPv4().ToString();
                if (bulunan.Any(x => x[1] == adres)) continue;
                var satir = new List<string> { p[0], adres, p[1] };
                if (p.Length > 2 && p[2] == "BAG1") satir.Add("BAG1");
                bulunan.Add(satir.ToArray());
            }
        }
        return bulunan;
    }

    /// <summary>Klasör paylaşımı sürümü: kodu yollar, ana bilgisayarın verdiği [ad, paylaşım, kullanıcı, şifre] döner.</summary>
    public static string[] Pair(string hostIp, int tcpPort, string code, out string err)
    {
        var c = Konus(hostIp, tcpPort, new[] { Merhaba, code, Environment.MachineName }, out err);
        if (c == null) return null;
        if (c.Length != 5) { err = "Ana bilgisayarın cevabı anlaşılamadı."; return null; }
        return c.Skip(1).ToArray();
    }

    /// <summary>Veri paylaşımı sürümü: kod, makine adı ve cihaz kimliği yollanır; ana bilgisayarın verdiği bağlantı bilgisi döner.</summary>
    public static BagAna PairBag(string hostIp, int tcpPort, string code, string machine, string deviceId, out string err)
    {
        var c = Konus(hostIp, tcpPort, new[] { Merhaba, code, machine, deviceId }, out err);
        if (c == null) return null;
        var a = Bag.Coz(c.Skip(1).ToArray());
        if (a == null) { err = "Ana bilgisayarın cevabı anlaşılamadı."; return null; }
        // Bag.Uygula connects to this address; nothing else fills it in.
        a.adres = hostIp;
        return a;
    }

    // Tek istek, tek cevap. Cevap "OK" ile başlamıyorsa err dolar, null döner.
    static string[] Konus(string hostIp, int tcpPort, string[] istek, out string err)
    {
        err = null;
        IPAddress ip;
        if (!IPAddress.TryParse(hostIp ?? "", out ip) || !IsLan(ip)) { err = "Ana bilgisayarın adresi eczane ağında değil (" + hostIp + ")."; return null; }
        string[] c;
        try
        {
            using (var tc = new TcpClient())
            {
                var r = tc.BeginConnect(ip, tcpPort, null, null);
                if (!r.AsyncWaitHandle.WaitOne(5000)) { err = "Ana bilgisayara bağlanılamadı (cevap yok). Ana bilgisayarda bağlama penceresi açık mı?"; return null; }
                tc.EndConnect(r);
                tc.ReceiveTimeout = 15000; tc.SendTimeout = 15000;
                var s = tc.GetStream();
                Yaz(s, istek);
                c = Oku(s);
            }
        }
        catch (Exception e) when (e is SocketException || e is IOException)
        {
            err = "Ana bilgisayara bağlanılamadı: " + e.Message;
            return null;
        }
        if (c != null && c.Length > 0 && c[0] == "OK") return c;
        string neden = c != null && c.Length > 1 ? c[1] : null;
        err = neden == "kod" ? "Kod yanlış. Ana bilgisayardaki kodu yeniden yazın."
            : neden == "yandi" ? "Kod 3 kez yanlış yazıldı. Ana bilgisayarda \"Yeni kod\"a basıp yeni kodu yazın."
            : "Ana bilgisayarın cevabı anlaşılamadı.";
        return null;
    }

    // Bir satır JSON dizisi; en çok 4096 bayt.
    internal static void Yaz(Stream s, string[] d)
    {
        byte[] b = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(d) + "\n");
        s.Write(b, 0, b.Length); s.Flush();
    }
    internal static string[] Oku(Stream s)
    {
        var m = new MemoryStream();
        while (true)
        {
            int c = s.ReadByte();
            if (c < 0) throw new IOException("bağlantı kapandı");
            if (c == '\n') break;
            if (m.Length >= 4096) throw new IOException("ileti boyu");
            m.WriteByte((byte)c);
        }
        try { return new JavaScriptSerializer().Deserialize<string[]>(Encoding.UTF8.GetString(m.ToArray())); }
        catch (ArgumentException) { return null; }
        catch (InvalidOperationException) { return null; }
    }

    /// <summary>İkinci bilgisayar: paylaşıma verilen kullanıcıyla bağlanır. Önce bilgisayar adıyla, olmazsa adresle; başarıda null.</summary>
    public static string Connect(string[] info, string hostIp, out string unc)
    {
        unc = null;
        string hata = null;
        foreach (var host in new[] { info[0], hostIp }.Where(h => !string.IsNullOrEmpty(h)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string yol = @"\\" + host + @"\" + info[1], cikti;
            try
            {
                // A session left open with the old password makes Windows refuse the new one
                // ("erişim engellendi"), so it is closed first.
                Komut("net", "use \"" + yol + "\" /delete /y", out cikti);
                int kod = Komut("net", "use \"" + yol + "\" \"" + info[3] + "\" /user:\"" + info[0] + "\\" + info[2] + "\" /persistent:yes", out cikti);
                if (kod == 0 && IkinciPc.Ulasilir(yol, 5000)) { unc = yol; return null; }
                hata = "Ana bilgisayarın klasörüne bağlanılamadı (" + yol + ", kod " + kod + "). " + cikti.Trim() +
                    "\nAna bilgisayarda bağlama penceresini kapatıp yeniden açın, sonra yeni kodla tekrar deneyin.";
            }
            catch (Exception e) { hata = "Windows komutu çalıştırılamadı (net use): " + e.Message; }
        }
        return hata;
    }

    /// <summary>Ağ türü Windows'ta "Ortak" mı? Anlaşılamazsa false.</summary>
    public static bool NetworkIsPublic()
    {
        try
        {
            string cikti;
            int kod = Komut("powershell", "-NoProfile -NonInteractive -Command \"@(Get-NetConnectionProfile | Where-Object { $_.NetworkCategory -eq 'Public' }).Count\"", out cikti);
            int n;
            return kod == 0 && int.TryParse(cikti.Trim(), out n) && n > 0;
        }
        catch (Exception e) { Log.Info("Ağ türü okunamadı: " + e.Message); return false; }
    }

    /// <summary>Paylaşım kullanıcısının şifresi: dosyada (bu bilgisayara kilitli) varsa o, yoksa yeni üretilip saklanır.</summary>
    public static string PaylasimSifresi(string dosya)
    {
        try
        {
            if (File.Exists(dosya))
            {
                var eski = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(dosya), Tuz, DataProtectionScope.LocalMachine));
                if (eski.Length >= 14) return eski;
            }
        }
        catch (Exception e) { Log.Info("Paylaşım şifresi okunamadı, yenisi üretiliyor: " + e.GetType().Name); }
        // 11 random characters plus a fixed upper, lower and digit meet Windows' complexity rule;
        // 14 in all, because net user asks a question for longer passwords.
        const string harf = "ABCDEFGHJKLMNPQRSTUVWXYZabcdefghijkmnopqrstuvwxyz23456789";
        string sifre = new string(Crypto.Rand(11).Select(b => harf[b % harf.Length]).ToArray()) + "Ek7";
        // Thrown errors reach the caller: without a stored password nothing is set up.
        File.WriteAllBytes(dosya, ProtectedData.Protect(Encoding.UTF8.GetBytes(sifre), Tuz, DataProtectionScope.LocalMachine));
        return sifre;
    }

    /// <summary>
    /// Ana bilgisayarı hazırlama adımları: [tür, yazı, program, argümanlar]. Tür "kullanici" ve
    /// "paylasim" olanlar PlanAyikla'da, zaten varsa çıkarılır.
    /// </summary>
    public static List<string[]> HostPlan(string dir, string share, string user, string password,
        bool publicNetwork, bool makePrivate, string exePath)
    {
        var p = new List<string[]>();
        p.Add(new[] { "klasor", "Ortak klasör hazırlanıyor", null, dir });
        p.Add(new[] { "kullanici", "Paylaşım kullanıcısı ekleniyor", "net", "user \"" + user + "\" \"" + password + "\" /add /passwordchg:no /expires:never" });
        // The password is set again even for an existing user, so it matches what is handed out.
        p.Add(new[] { "sifre", "Paylaşım kullanıcısının şifresi yazılıyor", "net", "user \"" + user + "\" \"" + password + "\"" });
        p.Add(new[] { "sifre", "Şifrenin süresi kapatılıyor", "powershell", "-NoProfile -NonInteractive -Command \"Set-LocalUser -Name '" + user + "' -PasswordNeverExpires $true\"" });
        p.Add(new[] { "paylasim", "Klasör ağda paylaşılıyor", "net", "share " + share + "=\"" + dir + "\" /grant:" + user + ",CHANGE" });
        p.Add(new[] { "izin", "Klasör izinleri veriliyor", "icacls", "\"" + dir + "\" /grant \"" + user + "\":(OI)(CI)M" });
        if (publicNetwork && makePrivate)
            p.Add(new[] { "ag", "Ağ türü \"Özel\" yapılıyor", "powershell", "-NoProfile -NonInteractive -Command \"Get-NetConnectionProfile | Where-Object { $_.NetworkCategory -eq 'Public' } | Set-NetConnectionProfile -NetworkCategory Private\"" });
        p.Add(new[] { "duvar", "Güvenlik duvarında dosya paylaşımı açılıyor", "netsh", "advfirewall firewall add rule name=\"ObmeRex paylasim\" dir=in action=allow protocol=TCP localport=445 profile=any remoteip=localsubnet,10.0.0.0/8,172.16.0.0/12,192.168.0.0/16,169.254.0.0/16" });
        p.Add(new[] { "duvar", "Güvenlik duvarında ObmeRex'a izin veriliyor", "netsh", Bag.DuvarKomutu(exePath) });
        return p;
    }

    public static List<string[]> PlanAyikla(List<string[]> plan, bool userExists, bool shareExists)
    {
        return plan.Where(s => !(userExists && s[0] == "kullanici") && !(shareExists && s[0] == "paylasim")).ToList();
    }

    /// <summary>Paylaşım var ve o klasörü mü gösteriyor?</summary>
    public static bool PaylasimVar(string share, string dir)
    {
        try
        {
            string cikti;
            return Komut("net", "share " + share, out cikti) == 0 && cikti.IndexOf(dir.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase) >= 0;
        }
        catch { return false; }
    }

    /// <summary>Adımları sırayla çalıştırır; ilk hatada durur, hata metnini döner. Başarıda null.</summary>
    public static string RunHostPlan(List<string[]> plan, Action<string> progress)
    {
        foreach (var s in plan)
        {
            if (progress != null) progress(s[1]);
            try
            {
                if (s[0] == "klasor") { Directory.CreateDirectory(s[3]); continue; }
                string cikti;
                int kod = Komut(s[2], s[3], out cikti);
                if (kod != 0)
                    return s[1] + " olmadı (kod " + kod + "). " + cikti.Trim();
            }
            catch (Exception e) { Log.Error("Ana bilgisayar hazırlığı: " + s[1], e); return s[1] + " olmadı: " + e.Message; }
        }
        return null;
    }

    // Windows komutu, Bag.Netsh gibi: pencere açmadan, çıktısı okunarak; 60 sn'de bitmezse -1.
    static int Komut(string exe, string args, out string cikti)
    {
        var p = new ProcessStartInfo(exe, args) { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var s = Process.Start(p))
        {
            var hata = s.StandardError.ReadToEndAsync();
            cikti = s.StandardOutput.ReadToEnd();
            if (!s.WaitForExit(60000)) { try { s.Kill(); } catch { } return -1; }
            cikti += hata.Result;
            return s.ExitCode;
        }
    }
}
