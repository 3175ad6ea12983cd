using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Ana bilgisayar: ağdaki aramaya cevap verir (UDP), doğru kodu yazan bilgisayara bilgiyi verir (TCP).
// Kod 3 kez yanlış yazılırsa yanar; NewCode gelene dek doğru kod da kabul edilmez.
sealed class EslesmeSunucu : IDisposable
{
    const int EnCokYanlis = 3;
    readonly string[] payload;
    readonly string hostName;
    readonly int udpPort, tcpPort;
    readonly object kilit = new object();
    string code;
    int yanlis;
    UdpClient udp;
    TcpListener tcp;
    volatile bool dur;

    /// <summary>Eşleşen bilgisayarın adı; iş parçacığından çağrılır.</summary>
    public event Action<string> Paired;
    /// <summary>
    /// Veri paylaşımı sürümü: [makine adı, cihaz kimliği] alır, ikinci bilgisayara verilecek
    /// bilgiyi döner. Verilmişse aramaya "BAG1" ile cevap verilir ve payload yerine bu gider.
    /// </summary>
    public Func<string[], string[]> BagYukle { get; set; }
    public bool CodeBurned { get { lock (kilit) return yanlis >= EnCokYanlis; } }

    public EslesmeSunucu(string code, string[] payload, string hostName, int udpPort, int tcpPort)
    {
        this.code = code; this.payload = payload; this.hostName = hostName;
        this.udpPort = udpPort; this.tcpPort = tcpPort;
    }

    public void Start()
    {
        udp = new UdpClient(new IPEndPoint(IPAddress.Any, udpPort));
        tcp = new TcpListener(IPAddress.Any, tcpPort);
        tcp.Start();
        new Thread(AramaDongusu) { IsBackground = true, Name = "eslesme-arama" }.Start();
        new Thread(KabulDongusu) { IsBackground = true, Name = "eslesme-kabul" }.Start();
    }

    public void NewCode(string code)
    {
        lock (kilit) { this.code = code; yanlis = 0; }
    }

    void AramaDongusu()
    {
        while (!dur)
        {
            IPEndPoint ep = null;
            byte[] m;
            try { m = udp.Receive(ref ep); }
            catch { if (dur) break; Thread.Sleep(200); continue; }
            if (!Eslestirme.IsLan(ep.Address) || Encoding.UTF8.GetString(m) != Eslestirme.Ara) continue;
            byte[] c = Encoding.UTF8.GetBytes(Eslestirme.Burada + hostName + "|" + tcpPort + (BagYukle != null ? "|BAG1" : ""));
            try { udp.Send(c, c.Length, ep); } catch (SocketException) { }
        }
    }

    void KabulDongusu()
    {
        while (!dur)
        {
            TcpClient c;
            try { c = tcp.AcceptTcpClient(); }
            catch
            {
                // As in BagSunucu: after Dispose the accept error ends the loop.
                if (dur) break;
                Thread.Sleep(200);
                continue;
            }
            IPAddress ip = ((IPEndPoint)c.Client.RemoteEndPoint).Address;
            if (!Eslestirme.IsLan(ip)) { c.Close(); continue; }
            new Thread(() =>
            {
                try { Baglandi(c); }
                catch (Exception x) { if (!dur) Log.Error("Eşleşme", x); }
                finally { try { c.Close(); } catch { } }
            }) { IsBackground = true, Name = "eslesme-oku" }.Start();
        }
    }

    void Baglandi(TcpClient c)
    {
        c.ReceiveTimeout = 10000; c.SendTimeout = 10000;
        var s = c.GetStream();
        string[] x = Eslestirme.Oku(s);
        // [Merhaba, kod, makine] (klasör) ya da [Merhaba, kod, makine, cihaz kimliği] (veri paylaşımı).
        if (x == null || x.Length < 3 || x[0] != Eslestirme.Merhaba) { Eslestirme.Yaz(s, new[] { "RED", "bozuk" }); return; }
        lock (kilit)
        {
            if (yanlis >= EnCokYanlis) { Eslestirme.Yaz(s, new[] { "RED", "yandi" }); return; }
            if (!Eslestirme.Same(Encoding.UTF8.GetBytes(x[1] ?? ""), Encoding.UTF8.GetBytes(code)))
            {
                yanlis++;
                Log.Info("Eşleşme: yanlış kod (" + yanlis + ")");
                Eslestirme.Yaz(s, new[] { "RED", yanlis >= EnCokYanlis ? "yandi" : "kod" });
                return;
            }
        }
        var yukle = BagYukle;
        string makine = x[2];
        string[] cevap;
        if (yukle != null)
        {
            if (x.Length != 4) { Eslestirme.Yaz(s, new[] { "RED", "bozuk" }); return; }
            cevap = yukle(new[] { x[2], x[3] });
            // Bag.YeniBilgisayar gives [BAG1, ana, atanan ad, anahtar, port]; the assigned name is reported.
            if (cevap.Length > 2) makine = cevap[2];
        }
        else cevap = payload;
        var ok = new string[cevap.Length + 1];
        ok[0] = "OK";
        Array.Copy(cevap, 0, ok, 1, cevap.Length);
        Eslestirme.Yaz(s, ok);
        var p = Paired;
        if (p != null) p(makine);
    }

    public void Dispose()
    {
        dur = true;
        try { if (tcp != null) tcp.Stop(); } catch { }
        try { if (udp != null) udp.Close(); } catch { }
    }
}
