/*
 * Keeps one client connection to the host alive on a background thread. Dongu calls BirBaglanti
 * over and over. BirBaglanti gets an endpoint from the bul callback, turns away non-LAN addresses,
 * connects within five seconds, runs the session handshake and then hands the socket to Calis.
 * Calis reads messages until the line closes, while a second thread running Esitle compares the
 * peer's list with a scan of the local folder and queues requests or the machine's own file. The
 * durum string ("yok", "bagli", "red", "surum") is shared between these threads. Baslat starts the
 * work and Dispose stops it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

// İstemci: ana bilgisayarla bağlantıyı kurar, tutar, koparsa artan aralıklarla yeniden dener.
internal class BagIstemci : IDisposable
{
    string klasor, makine, surum, kendi;
    byte[] anahtar;
    Func<IPEndPoint> bul;
    BagListe liste;
    volatile bool dur;
    volatile BagHat hat;
    volatile string durum = "yok";
    volatile string karsiSurum = "";
    /// <summary>
    /// Kept as ticks so that Interlocked can write and read it as one 64-bit value.
    /// </summary>
    long saatFarki;
    Thread dongu;
    /// <summary>
    /// TaramaMs paces Esitle, SessizMs is the receive timeout after the handshake and the send
    /// timeout, and ElSikismaMs is the receive timeout during the handshake.
    /// </summary>
    public int TaramaMs = 1000, NabizMs = 10000, SessizMs = 30000, ElSikismaMs = 10000;
    /// <summary>
    /// The retry wait starts at DenemeMs and doubles after each failed session up to DenemeEnCokMs;
    /// TekrarMs stops the same name and hash from being queued again too soon.
    /// </summary>
    public int DenemeMs = 5000, DenemeEnCokMs = 60000, TekrarMs = 10000;
    readonly ManualResetEvent durSinyali = new ManualResetEvent(false);

    public string Durum { get { return durum; } }
    public bool Bagli { get { return durum == "bagli"; } }
    public string KarsiSurum { get { return karsiSurum; } }
    public TimeSpan SaatFarki { get { return new TimeSpan(Interlocked.Read(ref saatFarki)); } }
    public bool Tamam { get; private set; }
    public bool IlkAlim;             // ilk alımda kendi dosyası da ana bilgisayardan alınır, gönderilmez

    public event Action<string> Alindi;
    public event Action<IPEndPoint> Baglandi;

    public BagIstemci(string klasor, string makine, byte[] anahtar, Func<IPEndPoint> bul, string surum)
    {
        this.klasor = klasor; this.makine = makine; this.anahtar = anahtar;
        this.bul = bul; this.surum = surum;
        kendi = BagDosya.Ad(makine);
        liste = new BagListe(klasor);
    }

    public void Baslat() { BagDosya.GeciciTemizle(klasor); dongu = new Thread(Dongu) { IsBackground = true, Name = "baglanti" }; dongu.Start(); }

    void Dongu()
    {
        // Backoff trace with the defaults: failures wait 5000, then 10000, 20000, 40000, then
        // 60000 from there on; a successful session resets the wait to 5000.
        int d = DenemeMs;
        while (!dur)
        {
            bool oldu = false;
            try { oldu = BirBaglanti(); }
            catch (Exception x) { Log.Error("Bağlantı", x); if (durum == "bagli") durum = "yok"; }
            if (oldu) d = DenemeMs;
            // Waiting on durSinyali instead of sleeping lets Dispose end the wait at once.
            if (durSinyali.WaitOne(d)) return;
            if (!oldu) d = Math.Min(DenemeEnCokMs, d * 2);
        }
    }

    bool BirBaglanti()
    {
        IPEndPoint ep = null;
        try { ep = bul(); }
        catch (Exception x) { Log.Info("Ana bilgisayar aranamadı: " + x.GetType().Name); }
        // "red" stays set through failed lookups and connects until a session reaches Calis.
        if (ep == null || !Eslestirme.IsLan(ep.Address)) { if (durum != "red") durum = "yok"; return false; }
        using (TcpClient tc = new TcpClient())
        {
            BagOturum o;
            try
            {
                // BeginConnect with a five-second wait acts as a connect timeout; on timeout the
                // using block disposes the client.
                IAsyncResult r = tc.BeginConnect(ep.Address, ep.Port, null, null);
                if (!r.AsyncWaitHandle.WaitOne(5000)) { if (durum != "red") durum = "yok"; return false; }
                tc.EndConnect(r);
                tc.NoDelay = true;
                tc.ReceiveTimeout = ElSikismaMs;
                tc.SendTimeout = SessizMs;
                o = BagOturum.Istemci(tc.GetStream(), makine, anahtar);
            }
            catch (SocketException) { if (durum != "red") durum = "yok"; return false; }
            catch (BagHata x)
            {
                // A rejection is logged only on the first change to "red", not on every retry.
                if (x.Neden == "red")
                {
                    if (durum != "red") Log.Info("Ana bilgisayar bu bilgisayarı kabul etmedi (bağlantı kaldırılmış olabilir)");
                    durum = "red";
                }
                else if (durum != "red") durum = "yok";
                return false;
            }
            // Its result decides in Dongu whether the backoff is reset.
            return Calis(tc, o, ep);
        }
    }

    bool Calis(TcpClient tc, BagOturum o, IPEndPoint ep)
    {
        tc.ReceiveTimeout = SessizMs;
        BagHat h = new BagHat(tc, o, klasor, NabizMs);
        // İlk alımda kendi dosyası da alınır; sonra kendi dosyası yalnız buradan gönderilir.
        h.AlabilirMi = ad => IlkAlim || !string.Equals(ad, kendi, StringComparison.OrdinalIgnoreCase);
        // The handler is copied to a local before the null check, and its exceptions are logged so
        // that a subscriber cannot end the session.
        h.DosyaAlindi = ad => { var a = Alindi; if (a != null) { try { a(ad); } catch (Exception x) { Log.Error("Bağlantı bildirimi", x); } } };
        // hat is published before dur is checked, so a Dispose running at the same time either
        // finds hat and closes it or is seen here.
        hat = h;
        if (dur) { h.Kapat(); return false; }
        h.Baslat();
        h.Kuyruk(BagHat.Bilgi, BagBilgi.Yaz(surum));
        Dictionary<string, string> karsi = new Dictionary<string, string>(StringComparer.Ordinal);
        bool listeGeldi = false, surumRed = false;
        ManualResetEvent bitti = new ManualResetEvent(false);
        Thread es = new Thread(() => Esitle(h, karsi, () => listeGeldi, bitti)) { IsBackground = true, Name = "baglanti-tarama" };
        es.Start();
        try
        {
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
                    // A Bilgi that cannot be read, or that carries another protocol version, ends
                    // the session with durum "surum".
                    if (!BagBilgi.Oku(v, out s, out u, out f) || s != BagHat.Surum) { surumRed = true; break; }
                    karsiSurum = u;
                    Interlocked.Exchange(ref saatFarki, f.Ticks);
                }
                else if (tip == BagHat.Liste)
                {
                    // Each list replaces the old one. Lines are "name|hash", and lines with the
                    // wrong field count or a name that fails AdOk are dropped, so "a|x\nbad" keeps
                    // only a.
                    lock (karsi)
                    {
                        karsi.Clear();
                        string m = Encoding.UTF8.GetString(v);
                        foreach (string s in m.Split('\n'))
                        {
                            string[] p = s.Split('|');
                            if (p.Length == 2 && BagDosya.AdOk(p[0])) karsi[p[0]] = p[1];
                        }
                        listeGeldi = true;
                    }
                    // The first list of a session marks it "bagli" and raises Baglandi once.
                    if (durum != "bagli")
                    {
                        durum = "bagli";
                        var b = Baglandi;
                        if (b != null) { try { b(ep); } catch (Exception x) { Log.Error("Bağlantı bildirimi", x); } }
                    }
                }
                else if (tip == BagHat.Red)
                {
                    // Only a Red whose text starts with "surum" counts as a version rejection; any
                    // other Red just ends the session.
                    if (!Encoding.UTF8.GetString(v).StartsWith("surum", StringComparison.Ordinal)) break;
                    surumRed = true;
                    break;
                }
                else
                    h.DosyaIletisi(tip, v);
            }
        }
        catch (BagHata) { }
        finally
        {
            // bitti is set before the line is closed so that Esitle leaves its loop, and it is
            // then joined for up to five seconds.
            hat = null;
            durum = surumRed ? "surum" : "yok";
            bitti.Set();
            h.Kapat();
            h.AlimiBirak();
            h.GondericiBekle();
            es.Join(5000);
        }
        // Only a session that received a list and had no version rejection counts as a success for
        // the backoff.
        return surumRed == false && listeGeldi != false;
    }

    // Karşının listesini kendi klasörüyle karşılaştırır: farklı olanları ister, kendi dosyası değiştiyse gönderir;
    // aynı ad ve hash için istek TekrarMs içinde yinelenmez.
    void Esitle(BagHat h, Dictionary<string, string> karsi, Func<bool> hazir, ManualResetEvent bitti)
    {
        Dictionary<string, string> son = new Dictionary<string, string>(StringComparer.Ordinal);
        Dictionary<string, DateTime> sonZaman = new Dictionary<string, DateTime>(StringComparer.Ordinal);
        // Returns false when the same name and hash were queued less than TekrarMs ago. Example: a
        // with hash x queued at 0 ms is skipped at 1000 ms and queued again after 10000 ms, or at
        // once if its hash changes.
        Func<string, string, bool> kuyruga = (ad, sha) =>
        {
            string k;
            if (son.TryGetValue(ad, out k) && k == sha && (DateTime.UtcNow - sonZaman[ad]).TotalMilliseconds < TekrarMs) return false;
            son[ad] = sha;
            sonZaman[ad] = DateTime.UtcNow;
            return true;
        };
        int aralikMs;
        do
        {
            if (h.Kapali) break;
            if (hazir())
            try
            {
                Dictionary<string, string> bizim = liste.Tara(), karsiKopya;
                // The peer's list is copied under its lock so that the comparison does not hold
                // the lock.
                lock (karsi) karsiKopya = new Dictionary<string, string>(karsi, StringComparer.Ordinal);
                int say = 0;
                string e, q;
                // Outside IlkAlim, the own file is sent when it exists locally and the peer lacks
                // it or has a different hash.
                if (!IlkAlim && bizim.TryGetValue(kendi, out e) && !(karsiKopya.TryGetValue(kendi, out q) && q == e))
                    if (kuyruga(kendi, e)) h.DosyaKuyruk(kendi);
                // Other files are requested when they are missing locally or their hashes differ;
                // the own file is requested only during IlkAlim and only if it is absent locally.
                foreach (KeyValuePair<string, string> kv in karsiKopya)
                    if (!string.Equals(kv.Key, kendi, StringComparison.OrdinalIgnoreCase) || (IlkAlim && !bizim.ContainsKey(kv.Key)))
                        if (!bizim.TryGetValue(kv.Key, out e) || e != kv.Value)
                        {
                            say++;
                            if (kuyruga(kv.Key, kv.Value)) h.Kuyruk(BagHat.Iste, kv.Key);
                        }
                // say also counts entries that kuyruga suppressed, so Tamam is set only when
                // nothing differs at all.
                if (IlkAlim && say == 0) Tamam = true;   // her şey alındı
            }
            catch (IOException) { }
            catch (Exception x) { Log.Error("Bağlantı eşitleme", x); }
            // It polls every 50 ms until the first list arrives; bitti ends the loop when Calis
            // finishes.
            aralikMs = hazir() ? TaramaMs : 50;   // liste gelene dek sık bakılır
        } while (!bitti.WaitOne(aralikMs));
    }

    public void Dispose()
    {
        dur = true;
        durSinyali.Set();
        BagHat c = hat;
        if (c != null) c.Kapat();
        // The thread does not join itself, which avoids waiting on its own exit when Dispose runs
        // on the loop thread.
        if (dongu != null && Thread.CurrentThread != dongu) dongu.Join(8000);
    }
}
