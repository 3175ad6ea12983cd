/*
 * Runs the host side. KabulDongusu accepts TCP clients and drops non-LAN addresses, addresses with
 * too many recent failures, and connections beyond the cap on pending handshakes. Each accepted
 * client gets its own thread running Baglandi, which does the handshake under a timer, registers
 * the session in baglar by machine name (closing any older one) and reads messages until the line
 * closes. TaramaDongusu rescans the folder every TaramaMs, or sooner when a received file sets
 * tara, and queues a changed list to each session marked Tanisti. baglar and hatalar are only
 * touched under their own locks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// Ana bilgisayar: dinler, bağlantılarla el sıkışır, klasörünü tarar ve değişince tüm tanışmış bağlılara listeyi yollar.
internal class BagSunucu : IDisposable
{
    public const int VarsayilanPort = 47813;
    /// <summary>
    /// EnCokHata failures within KapaliDk minutes block an address; EnCokBekleyen caps how many
    /// handshakes can run at once.
    /// </summary>
    const int EnCokHata = 10, KapaliDk = 5, EnCokBekleyen = 64;

    string klasor, surum;
    /// <summary>
    /// Looked up by machine name; Baglandi stops serving a machine for which it returns null.
    /// </summary>
    Func<string, byte[]> anahtar;
    IPAddress bind;
    int port;
    public int Port { get; private set; }
    public int TaramaMs = 1000, NabizMs = 10000, SessizMs = 30000, ElSikismaMs = 10000;
    BagListe liste;
    TcpListener tcp;
    volatile bool dur;
    readonly Dictionary<string, Bag> baglar = new Dictionary<string, Bag>(StringComparer.Ordinal);
    readonly Dictionary<string, DateTime[]> hatalar = new Dictionary<string, DateTime[]>();
    readonly AutoResetEvent tara = new AutoResetEvent(false);
    /// <summary>
    /// Raised in KabulDongusu before each handshake thread starts and lowered in the finally block
    /// of Baglandi.
    /// </summary>
    int bekleyenEl;
    string sonListe = "";

    class Bag
    {
        public BagHat Hat;
        public BagDurum D;
        /// <summary>
        /// Set by the first valid Bilgi; only after that are lists sent and file messages handled.
        /// </summary>
        public volatile bool Tanisti;
    }

    public BagSunucu(string klasor, Func<string, byte[]> anahtar, IPAddress bind, int port, string surum)
    {
        this.klasor = klasor; this.anahtar = anahtar; this.bind = bind; this.port = port; this.surum = surum;
        liste = new BagListe(klasor);
    }

    public void Baslat()
    {
        BagDosya.GeciciTemizle(klasor);
        tcp = new TcpListener(bind, port);
        tcp.Start();
        // Reads the port that was actually bound, which differs from port when 0 was passed.
        Port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        new Thread(KabulDongusu) { IsBackground = true, Name = "baglanti-kabul" }.Start();
        new Thread(TaramaDongusu) { IsBackground = true, Name = "baglanti-tarama" }.Start();
    }

    // El sıkışmış ve açık bağlantılar.
    public List<BagDurum> Bagli()
    {
        // The BagDurum objects in baglar are returned, with Son refreshed from SonAlim.
        lock (baglar)
            return baglar.Values
                .Where(b => b.Tanisti && !b.Hat.Kapali)
                .Select(b => { b.D.Son = b.Hat.SonAlim; return b.D; })
                .ToList();
    }

    // Kaldır: bağlantı kesilir.
    public void Kes(string makine)
    {
        Bag b;
        lock (baglar)
        {
            if (!baglar.TryGetValue(makine, out b)) return;
            // The entry is removed first so that the finally block in Baglandi finds nothing left
            // to remove, and the line is then closed outside the lock.
            baglar.Remove(makine);
        }
        b.Hat.Kapat();
    }

    void KabulDongusu()
    {
        while (!dur)
        {
            TcpClient c;
            try { c = tcp.AcceptTcpClient(); }
            catch
            {
                if (dur) break;
                Thread.Sleep(200);
                continue;
            }
            IPAddress ip = ((IPEndPoint)c.Client.RemoteEndPoint).Address;
            if (!Eslestirme.IsLan(ip) || AdresKapali(ip) || bekleyenEl >= EnCokBekleyen)
            {
                c.Close();
                continue;
            }
            Interlocked.Increment(ref bekleyenEl);
            new Thread(() =>
            {
                try { Baglandi(c, ip); }
                catch (Exception x) { if (!dur) Log.Error("Bağlantı", x); }
                finally { try { c.Close(); } catch { } }
            }) { IsBackground = true, Name = "baglanti-oku" }.Start();
        }
    }

    // Bir adres art arda bozuk konuşursa 5 dakika dinlenmez.
    bool AdresKapali(IPAddress ip)
    {
        lock (hatalar)
        {
            DateTime[] h;
            if (!hatalar.TryGetValue(ip.ToString(), out h)) return false;
            // Timestamps older than KapaliDk minutes are pruned; ten or more that remain keep the
            // address blocked.
            DateTime[] yeni = h.Where(t => (DateTime.UtcNow - t).TotalMinutes < KapaliDk).ToArray();
            if (yeni.Length == 0) hatalar.Remove(ip.ToString());
            else hatalar[ip.ToString()] = yeni;
            return yeni.Length >= EnCokHata;
        }
    }

    void HataSay(IPAddress ip)
    {
        lock (hatalar)
        {
            DateTime[] h;
            hatalar.TryGetValue(ip.ToString(), out h);
            hatalar[ip.ToString()] = (h ?? new DateTime[0]).Concat(new[] { DateTime.UtcNow }).ToArray();
        }
    }

    void Baglandi(TcpClient c, IPAddress ip)
    {
        BagOturum o;
        Timer zaman = null;
        try
        {
            c.NoDelay = true;
            c.ReceiveTimeout = ElSikismaMs;
            c.SendTimeout = SessizMs;
            // Closes the socket if the handshake runs past ElSikismaMs, so a blocked read fails.
            zaman = new Timer(_ => { try { c.Close(); } catch { } }, null, ElSikismaMs, Timeout.Infinite);
            o = BagOturum.Sunucu(c.GetStream(), anahtar);
            if (!zaman.Change(Timeout.Infinite, Timeout.Infinite)) return;
        }
        catch (BagHata x)
        {
            // "koptu" does not count as a failure; every other handshake error counts toward the
            // block.
            if (x.Neden != "koptu") { HataSay(ip); Log.Info("Bağlantı reddedildi (" + x.Neden + ")"); }
            return;
        }
        finally
        {
            if (zaman != null) zaman.Dispose();
            Interlocked.Decrement(ref bekleyenEl);
        }
        // A successful handshake clears the failure history for that address.
        lock (hatalar) hatalar.Remove(ip.ToString());

        string kendi = BagDosya.Ad(o.Makine);
        BagHat h = new BagHat(c, o, klasor, NabizMs) { OncekiniSakla = true };
        // The host accepts only the file named for the connecting machine.
        h.AlabilirMi = ad => string.Equals(ad, kendi, StringComparison.Ordinal);
        h.DosyaAlindi = _ => tara.Set();
        Bag nb = new Bag { Hat = h, D = new BagDurum { Makine = o.Makine, Adres = ip.ToString(), Surum = "" } };
        Bag eski;
        lock (baglar)
        {
            baglar.TryGetValue(o.Makine, out eski);
            // A newer session for the same machine replaces the older one, which is closed outside
            // the lock.
            baglar[o.Makine] = nb;
        }
        if (eski != null) eski.Hat.Kapat();
        c.ReceiveTimeout = SessizMs;
        h.Baslat();
        h.Kuyruk(BagHat.Bilgi, BagBilgi.Yaz(surum));

        try
        {
            if (anahtar(o.Makine) == null) return;
            while (!dur && !h.Kapali)
            {
                byte tip;
                byte[] v = o.Al(out tip);
                h.SonAlim = DateTime.UtcNow;
                if (tip == BagHat.Bilgi)
                {
                    int s;
                    string u;
                    TimeSpan f;
                    if (!BagBilgi.Oku(v, out s, out u, out f) || s != BagHat.Surum)
                    {
                        // The client's Calis recognizes the "surum" prefix as a version rejection;
                        // SonundaKapat is then called on the line.
                        h.Kuyruk(BagHat.Red, "surum|" + BagHat.Surum);
                        h.SonundaKapat();
                        continue;
                    }
                    nb.D.Surum = u;
                    nb.D.SaatFarki = f;
                    if (!nb.Tanisti)
                    {
                        nb.Tanisti = true;
                        // The current list is sent once here; later lists come from TaramaDongusu.
                        h.Kuyruk(BagHat.Liste, ListeMetni(liste.Tara()));
                    }
                }
                else if (nb.Tanisti && !h.DosyaIletisi(tip, v) && tip == BagHat.Iste)
                {
                    string ad = Encoding.UTF8.GetString(v);
                    if (BagDosya.AdOk(ad)) h.DosyaKuyruk(ad);
                }
            }
        }
        catch (BagHata x) { if (x.Neden == "bozuk") Log.Info("Bağlantı kesildi (bozuk ileti): " + o.Makine); }
        finally
        {
            h.Kapat();
            h.AlimiBirak();
            lock (baglar)
            {
                Bag s;
                // The entry is removed only if it is still this session, so a replacement
                // registered in the meantime stays.
                if (baglar.TryGetValue(o.Makine, out s) && s == nb) baglar.Remove(o.Makine);
            }
        }
    }

    // Ad-sıralı “ad|hash” satırları.
    static string ListeMetni(Dictionary<string, string> l)
    {
        // Ordinal ordering gives fixed text for the same contents, e.g. {b:2, a:1} becomes
        // "a|1\nb|2", so TaramaDongusu sees only real changes.
        return string.Join("\n", l.OrderBy(k => k.Key, StringComparer.Ordinal).Select(k => k.Key + "|" + k.Value));
    }

    void TaramaDongusu()
    {
        while (!dur)
        {
            try
            {
                string d = ListeMetni(liste.Tara());
                if (d != sonListe)
                {
                    sonListe = d;
                    List<Bag> b;
                    lock (baglar) b = baglar.Values.Where(x => x.Tanisti).ToList();
                    foreach (Bag x in b) x.Hat.Kuyruk(BagHat.Liste, d);
                }
            }
            catch (IOException) { }
            catch (Exception x) { Log.Error("Bağlantı taraması", x); }
            // Waits up to TaramaMs, or less when a received file sets tara.
            tara.WaitOne(TaramaMs);
        }
    }

    public void Dispose()
    {
        dur = true;
        tara.Set();
        // Stopping the listener makes AcceptTcpClient throw, and KabulDongusu then ends because
        // dur is set.
        try { if (tcp != null) tcp.Stop(); } catch { }
        List<Bag> hep;
        lock (baglar) { hep = baglar.Values.ToList(); baglar.Clear(); }
        foreach (Bag x in hep) x.Hat.Kapat();
    }
}
