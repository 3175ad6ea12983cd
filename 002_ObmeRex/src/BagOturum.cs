/*
 * Sets up an encrypted, message-authenticated link between two machines over a stream and uses it
 * to copy data files from one folder to the same folder on the peer. BagOturum runs a handshake
 * that mixes an ECDH exchange with a per-machine shared key, then derives separate send and
 * receive keys and frames every message. BagListe finds local data files and caches their hashes.
 * BagHat drains a send queue on its own thread, sending heartbeats when idle, and rebuilds
 * incoming files in a temp file that must pass checks before it is moved into place. Istemci or
 * Sunucu must finish before Gonder or Al is used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Linq;

/// <summary>
/// Veri bağlantısı: iki makine arasında şifreli, değiştirilmesi fark edilen
/// taşıma. Anlaşma iki tarafın bildiği gizli bir anahtardan yapılıyor.
/// </summary>
class BagOturum
{
    /// <summary>
    /// The client's first handshake frame is this prefix followed by its machine name, and the
    /// server requires it with an ordinal comparison.
    /// </summary>
    public const string Merhaba = "EZN-BAG|1|";
    /// <summary>
    /// Largest encrypted frame body that Al accepts. Handshake frames are capped separately by
    /// EnCokElSikisma through HamAl.
    /// </summary>
    public const int EnCokIleti = 2 * 1024 * 1024;
    public const int EnCokElSikisma = 4096;

    readonly Stream s;
    /// <summary>
    /// G keys protect outgoing frames and A keys check incoming ones. Each side's G pair equals the
    /// peer's A pair.
    /// </summary>
    readonly byte[] encG, macG, encA, macA;
    /// <summary>
    /// Per-direction frame counters that start at zero on both sides and rise by one per frame. A
    /// dropped, repeated or reordered frame therefore fails its MAC.
    /// </summary>
    long noG, noA;
    /// <summary>
    /// Serializes GonderBoy so that sequence numbers and stream writes from several threads never
    /// interleave.
    /// </summary>
    readonly object gonderKilidi = new object();
    public string Makine { get; private set; }

    BagOturum(Stream s, string makine, byte[] k, bool istemci)
    {
        this.s = s; this.Makine = makine;
        // For example, the client sends with the "c2h" keys and receives with "h2c". The server
        // gets the opposite pair, so it receives with "c2h".
        string a = istemci ? "c2h" : "h2c", b = istemci ? "h2c" : "c2h";
        encG = Alt(k, a + "-enc"); macG = Alt(k, a + "-mac");
        encA = Alt(k, b + "-enc"); macA = Alt(k, b + "-mac");
    }

    /// <summary>
    /// A subkey is HMAC-SHA256 of the label under the session key. It is 32 bytes, which also sets
    /// AES to its 256-bit key size.
    /// </summary>
    static byte[] Alt(byte[] k, string ad)
    {
        using (var h = new HMACSHA256(k)) return h.ComputeHash(Encoding.ASCII.GetBytes(ad));
    }

    /// <summary>
    /// The \z anchor rejects a trailing newline that $ would allow, so only 1 to 64 letters,
    /// digits, '_' or '-' pass.
    /// </summary>
    public static bool MakineOk(string m)
    {
        // Gelen makine adına güvenilmez.
        return m != null && Regex.IsMatch(m, @"^[A-Za-z0-9_-]{1,64}\z");
    }

    /// <summary>
    /// Order of steps: send hello and own public key, read the server key, derive k, send proof
    /// "C", then expect proof "H". A wrong or "RED" reply throws BagHata "red".
    /// </summary>
    public static BagOturum Istemci(Stream s, string makine, byte[] anahtar)
    {
        return Sar(() =>
        {
            using (var ec = Ecdh())
            {
                byte[] pub = ec.PublicKey.ToByteArray();
                Ham(s, Encoding.UTF8.GetBytes(Merhaba + makine));
                Ham(s, pub);
                byte[] pubH = HamAl(s);
                // Both sides pass the client key before the server key, so the hashed input is
                // identical on each end.
                byte[] k = Anahtar(ec, pubH, anahtar, pub, pubH, makine);
                Ham(s, Eslestirme.Proof(k, "C", pub, pubH));
                byte[] onay = HamAl(s);
                if (!Eslestirme.Same(onay, Eslestirme.Proof(k, "H", pub, pubH)))
                    throw new BagHata("red", "ana bilgisayar kabul etmedi");
                return new BagOturum(s, makine, k, true);
            }
        });
    }

    /// <summary>
    /// The key lookup runs only for names that pass MakineOk. Any other name gets a random key,
    /// just like an unknown machine.
    /// </summary>
    public static BagOturum Sunucu(Stream s, Func<string, byte[]> anahtarBul)
    {
        return Sar(() =>
        {
            string m = Encoding.UTF8.GetString(HamAl(s));
            if (!m.StartsWith(Merhaba, StringComparison.Ordinal)) throw new BagHata("bozuk", "tanınmayan bağlantı");
            m = m.Substring(Merhaba.Length);
            byte[] pubC = HamAl(s);
            var anahtar = MakineOk(m) ? anahtarBul(m) : null;
            bool eslesme = anahtar != null;
            // Bilinmeyen makinede de uydurma anahtarla devam: istemci hangi adımı beğenmediğini bilememesin
            if (!eslesme) { anahtar = new byte[32]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(anahtar); }
            using (var ec = Ecdh())
            {
                byte[] pubH = ec.PublicKey.ToByteArray();
                byte[] k = Anahtar(ec, pubC, anahtar, pubC, pubH, m);
                Ham(s, pubH);
                // The client's proof is read before any rejection, so a wrong key and an unknown
                // machine fail at the same step with the same "RED" reply.
                bool onayOk = Eslestirme.Same(HamAl(s), Eslestirme.Proof(k, "C", pubC, pubH));
                if (!onayOk || !eslesme)
                {
                    Ham(s, Encoding.ASCII.GetBytes("RED"));
                    throw new BagHata("red", "anahtar tutmadı");
                }
                Ham(s, Eslestirme.Proof(k, "H", pubC, pubH));
                return new BagOturum(s, m, k, false);
            }
        });
    }

    /// <summary>
    /// P-256 with the Hash derivation and SHA-256, so DeriveKeyMaterial returns a 32-byte hash of
    /// the shared secret.
    /// </summary>
    static ECDiffieHellmanCng Ecdh()
    {
        var ec = new ECDiffieHellmanCng(256);
        ec.KeyDerivationFunction = ECDiffieHellmanKeyDerivationFunction.Hash;
        ec.HashAlgorithm = CngAlgorithm.Sha256;
        return ec;
    }

    /// <summary>
    /// The session key is HMAC under the machine's shared key over "EZN-BAG", the ECDH result, both
    /// public keys and the name. Without the shared key k cannot be computed, and it is tied to
    /// this exchange and name.
    /// </summary>
    static byte[] Anahtar(ECDiffieHellmanCng ec, byte[] karsi, byte[] cihaz, byte[] pubC, byte[] pubH, string makine)
    {
        byte[] ortak;
        // The peer bytes must be an EccPublicBlob, the format ToByteArray produces. Bad bytes
        // raise CryptographicException, which Sar turns into "bozuk".
        using (var kv = ECDiffieHellmanCngPublicKey.FromByteArray(karsi, CngKeyBlobFormat.EccPublicBlob))
            ortak = ec.DeriveKeyMaterial(kv);
        using (var h = new HMACSHA256(cihaz))
            return h.ComputeHash(Encoding.ASCII.GetBytes("EZN-BAG").Concat(ortak).Concat(pubC).Concat(pubH)
                                         .Concat(Encoding.UTF8.GetBytes(makine)).ToArray());
    }

    /// <summary>
    /// Turns stream, socket and dispose failures into BagHata "koptu", and crypto and argument
    /// failures into "bozuk". Other exceptions, BagHata included, pass through unchanged.
    /// </summary>
    static T Sar<T>(Func<T> f)
    {
        try { return f(); }
        catch (IOException e) { throw new BagHata("koptu", e.Message); }
        catch (SocketException e) { throw new BagHata("koptu", e.Message); }
        catch (ObjectDisposedException) { throw new BagHata("koptu", "kapatıldı"); }
        catch (CryptographicException e) { throw new BagHata("bozuk", e.Message); }
        catch (ArgumentException e) { throw new BagHata("bozuk", e.Message); }
    }

    /// <summary>
    /// Handshake frames are unencrypted: a 4-byte length in BitConverter byte order, then the
    /// payload, then a flush.
    /// </summary>
    static void Ham(Stream s, byte[] d)
    {
        byte[] n = new byte[4 + d.Length];
        Buffer.BlockCopy(BitConverter.GetBytes(d.Length), 0, n, 0, 4);
        Buffer.BlockCopy(d, 0, n, 4, d.Length);
        s.Write(n, 0, n.Length); s.Flush();
    }

    static byte[] HamAl(Stream s)
    {
        int n = BitConverter.ToInt32(OkuN(s, 4), 0);
        // Rejects 0, anything over 4096, and negative values from a set high bit, before any large
        // buffer is allocated.
        if (n < 1 || n > EnCokElSikisma) throw new BagHata("bozuk", "ileti boyu");
        return OkuN(s, n);
    }

    /// <summary>
    /// Read may return fewer bytes than asked for, so it loops until n arrive. A return of 0 means
    /// the peer closed the connection.
    /// </summary>
    static byte[] OkuN(Stream s, int n)
    {
        byte[] d = new byte[n]; int o = 0;
        while (o < n)
        {
            int r = s.Read(d, o, n - o);
            if (r <= 0) throw new BagHata("koptu", "bağlantı kapandı");
            o += r;
        }
        return d;
    }

    /// <summary>
    /// The 8-byte counter is hashed before the data, so the same bytes under a different number
    /// give a different tag.
    /// </summary>
    static byte[] Mac(byte[] key, long no, byte[] buf, int off, int len)
    {
        // Önüne sıra no bastırıyoruz ki bir iletiyi tekrarlayabilen biri bulunamasın
        using (var h = new HMACSHA256(key))
        {
            byte[] n = BitConverter.GetBytes(no);
            h.TransformBlock(n, 0, 8, n, 0);
            h.TransformFinalBlock(buf, off, len);
            return h.Hash;
        }
    }

    public void Gonder(byte tur, byte[] veri)
    {
        GonderBoy(tur, veri, veri.Length);
    }

    /// <summary>
    /// The frame is [4-byte length][16-byte IV][AES-CBC of type byte + first boy bytes][32-byte
    /// MAC]. For an empty heartbeat, 1 plaintext byte pads to 16, so the length is 16+16+32=64, the
    /// smallest value Al accepts.
    /// </summary>
    public void GonderBoy(byte tur, byte[] veri, int boy)
    {
        Sar(() =>
        {
            lock (gonderKilidi)
            {
                byte[] duz = new byte[1 + boy]; duz[0] = tur;
                Buffer.BlockCopy(veri, 0, duz, 1, boy);
                byte[] iv, ct;
                using (var a = new AesCryptoServiceProvider { Key = encG, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
                {
                    // A fresh random IV for each frame, sent in the clear ahead of the ciphertext.
                    a.GenerateIV(); iv = a.IV;
                    using (var t = a.CreateEncryptor()) ct = t.TransformFinalBlock(duz, 0, duz.Length);
                }
                int ib = 16 + ct.Length + 32;
                byte[] ile = new byte[4 + ib];
                Buffer.BlockCopy(BitConverter.GetBytes(ib), 0, ile, 0, 4);
                Buffer.BlockCopy(iv, 0, ile, 4, 16);
                Buffer.BlockCopy(ct, 0, ile, 20, ct.Length);
                // The MAC covers IV and ciphertext but not the length prefix. The length is still
                // bound because Al hashes exactly n-32 bytes. noG advances inside the lock.
                var m = Mac(macG, noG++, ile, 4, 16 + ct.Length);
                Buffer.BlockCopy(m, 0, ile, 20 + ct.Length, 32);
                s.Write(ile, 0, ile.Length); s.Flush();
            }
            return true;
        });
    }

    // Doğrulanamayan ileti atlanmıyor, bağ düşüyor: kopuk akışta hiçbir sonraki kare
    // artık güvenilir olmadığı için tekrar oturuma girilmesi gerekiyor.
    public byte[] Al(out byte tur)
    {
        byte t = 0;
        byte[] d = Sar(() =>
        {
            int n = BitConverter.ToInt32(OkuN(s, 4), 0);
            // 64 is the IV plus one cipher block plus the MAC, the smallest frame GonderBoy can
            // produce.
            if (n < 16 + 16 + 32 || n > EnCokIleti) throw new BagHata("bozuk", "ileti boyu");
            byte[] ile = OkuN(s, n);
            byte[] mac = new byte[32];
            Buffer.BlockCopy(ile, n - 32, mac, 0, 32);
            // The MAC is checked before any decryption, so padding errors never occur on tampered
            // data. noA advances even on failure, but the link then drops.
            if (!Eslestirme.Same(mac, Mac(macA, noA++, ile, 0, n - 32))) throw new BagHata("bozuk", "ileti doğrulanamadı");
            byte[] iv = new byte[16];
            Buffer.BlockCopy(ile, 0, iv, 0, 16);
            byte[] duz;
            // The ciphertext lies between the IV and the MAC, starting at offset 16 with length
            // n-48.
            using (var a = new AesCryptoServiceProvider { Key = encA, IV = iv, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7 })
            using (var c = a.CreateDecryptor()) duz = c.TransformFinalBlock(ile, 16, n - 48);
            if (duz.Length < 1) throw new BagHata("bozuk", "boş ileti");
            t = duz[0];
            byte[] v = new byte[duz.Length - 1];
            Buffer.BlockCopy(duz, 1, v, 0, v.Length);
            return v;
        });
        tur = t;
        return d;
    }
}

/// <summary>
/// File naming, opening, hashing and validation helpers shared by the scanner and the transfer
/// code.
/// </summary>
static class BagDosya
{
    /// <summary>
    /// Files that are empty or larger than 256 MiB are neither listed, sent nor accepted.
    /// </summary>
    public const long EnCok = 256L * 1024 * 1024;
    public static string Ad(string makine) { return "ObmeRex-Veri-" + makine + ".json"; }

    /// <summary>
    /// Matches only names Ad builds from a valid machine name, so a received name cannot contain a
    /// path separator.
    /// </summary>
    public static bool AdOk(string ad)
    {
        return ad != null && Regex.IsMatch(ad, @"^ObmeRex-Veri-[A-Za-z0-9_-]{1,64}\.json\z");
    }

    public static FileStream Ac(string yol)
    {
        // Read access that lets other processes keep writing, renaming or deleting the file while
        // it is open.
        return new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 65536);
    }

    /// <summary>
    /// Uppercase hex with no dashes. For example, {0x0A, 0xFF} becomes "0AFF", the form
    /// DosyaIletisi requires for the announced hash.
    /// </summary>
    public static string Onalti(byte[] b)
    {
        return BitConverter.ToString(b).Replace("-", "");
    }

    /// <summary>
    /// Hashes from the current position to the end. DosyaGonder rewinds afterwards before it sends.
    /// </summary>
    public static string Sha(Stream f)
    {
        using (var h = SHA256.Create()) return Onalti(h.ComputeHash(f));
    }

    /// <summary>
    /// Removes temp files left by interrupted receives. Any failure, including a missing folder, is
    /// ignored.
    /// </summary>
    public static void GeciciTemizle(string klasor)
    {
        try { foreach (string f in Directory.GetFiles(klasor, "bag-*.tmp")) { try { File.Delete(f); } catch { } } }
        catch { }
    }

    /// <summary>
    /// A replaceable check on a received file: the first 60 characters must contain the JSON key
    /// "enc" with value "EVD2".
    /// </summary>
    public static Func<string, bool> Dogrula = delegate (string yol)
    {
        using (var f = new FileStream(yol, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete))
        using (var r = new StreamReader(f, Encoding.UTF8))
        {
            char[] baslik = new char[60];
            int n = r.ReadBlock(baslik, 0, 60);   // hazır bekleyen değil, dolsun diye ReadBlock
            return Regex.IsMatch(new string(baslik, 0, n), @"""enc""\s*:\s*""EVD2""");
        }
    };

}

/// <summary>Sadece dosya adı, boyut, zaman ve hash belleği.</summary>
class BagListe
{
    readonly string klasor;
    /// <summary>
    /// Cache from name to {signature, hash}, where the signature is last-write ticks, a '|', then
    /// the length.
    /// </summary>
    readonly Dictionary<string, string[]> bilinen = new Dictionary<string, string[]>(StringComparer.Ordinal); // ad->[imza,hash]
    public BagListe(string klasor) { this.klasor = klasor; }

    /// <summary>
    /// Returns name to SHA-256 for every acceptable data file. A file whose signature is unchanged
    /// reuses the cached hash without being read again.
    /// </summary>
    public Dictionary<string, string> Tara()
    {
        var bulunan = new Dictionary<string, string>(StringComparer.Ordinal);
        lock (bilinen)
        foreach (string yol in Directory.GetFiles(klasor, "ObmeRex-Veri-*.json"))
        {
            string ad = Path.GetFileName(yol);
            if (!BagDosya.AdOk(ad)) continue;
            try
            {
                var fi = new FileInfo(yol);
                if (!fi.Exists || fi.Length == 0 || fi.Length > BagDosya.EnCok) continue;
                string imza = fi.LastWriteTimeUtc.Ticks + "|" + fi.Length;
                string[] eski;
                // The same signature means the same content for caching purposes, so the cached
                // hash is reused.
                if (bilinen.TryGetValue(ad, out eski) && eski[0] == imza) { bulunan[ad] = eski[1]; continue; }
                string hash;
                // If hashing throws IOException, the last known hash for that name, if any, is
                // still reported.
                using (var f = BagDosya.Ac(yol)) hash = BagDosya.Sha(f);
                fi.Refresh();
                if (!fi.Exists || (fi.LastWriteTimeUtc.Ticks + "|" + fi.Length) != imza) continue; // yarıda yazılıyordur; sonrakinde alınır
                bilinen[ad] = new[] { imza, hash };
                bulunan[ad] = hash;
            }
            catch (IOException) { string[] v; if (bilinen.TryGetValue(ad, out v)) bulunan[ad] = v[1]; }
            catch (UnauthorizedAccessException) { }
        }
        return bulunan;
    }
}

class BagHat
{
    /// <summary>
    /// Message type codes carried in the first plaintext byte of each frame.
    /// </summary>
    public const byte Bilgi = 1, Liste = 2, Iste = 3, Basla = 4, Parca = 5, Bitti = 6, Red = 7, Nabiz = 8;
    public const int Surum = 1;

    /// <summary>
    /// One queue item: a typed message, a file name to send, or a close marker.
    /// </summary>
    class Is { public byte Tur; public byte[] Veri; public string Dosya; public bool Kapat; }

    public bool Kapali { get { return kapali; } }

    /// <summary>
    /// When set, a replaced target keeps its former content as "&lt;name&gt;.onceki".
    /// </summary>
    public bool OncekiniSakla = false;
    /// <summary>
    /// By default every incoming file is refused until the owner replaces this check.
    /// </summary>
    public Func<string, bool> AlabilirMi = delegate (string ad) { return false; };
    public Action<string> DosyaAlindi = delegate { };
    public DateTime SonAlim = DateTime.UtcNow;

    readonly System.Collections.Concurrent.BlockingCollection<Is> kuyruk = new System.Collections.Concurrent.BlockingCollection<Is>();
    /// <summary>
    /// Names already in the queue. A name is removed when dequeued, so a file that changes during
    /// its send can be queued again.
    /// </summary>
    readonly HashSet<string> bekleyen = new HashSet<string>(StringComparer.Ordinal);
    readonly TcpClient tc;
    public readonly BagOturum O;
    readonly string klasor;
    readonly int nabizMs;
    readonly Thread gonderici;
    readonly object kayitKilidi = new object();
    volatile bool kapali;

    /// <summary>
    /// State of the single file being received. Only one receive is in progress at a time.
    /// </summary>
    string alAd, alSha, alYol;
    long alBoy, alinan;
    FileStream alF;
    SHA256 alH;

    public BagHat(TcpClient tc, BagOturum o, string klasor, int nabizMs)
    {
        this.tc = tc; this.O = o; this.klasor = klasor; this.nabizMs = nabizMs;
        // Created here but started only by Baslat, so items queued before that simply wait.
        gonderici = new Thread(GonderDongusu) { IsBackground = true, Name = "baglanti-gonder" };
    }

    public void Baslat() { gonderici.Start(); }

    public void Kuyruk(byte tur, string metin) { Ekle(new Is { Tur = tur, Veri = Encoding.UTF8.GetBytes(metin) }); }

    public void DosyaKuyruk(string ad)
    {
        // A duplicate of a name that is still waiting is dropped.
        lock (bekleyen) { if (!bekleyen.Add(ad)) return; }
        Ekle(new Is { Dosya = ad });
    }

    public void SonundaKapat() { Ekle(new Is { Kapat = true }); }

    void Ekle(Is i)
    {
        // After Kapat calls CompleteAdding, Add throws InvalidOperationException, which is ignored
        // here.
        try { kuyruk.Add(i); }
        catch (InvalidOperationException) { } // kapattıysak önemi yok; biz zaten kopmuşuz
    }

    /// <summary>
    /// Waits up to nabizMs for each item and sends an empty Nabiz frame on timeout. A close marker
    /// or any send failure ends the loop, and every exit calls Kapat.
    /// </summary>
    void GonderDongusu()
    {
        try
        {
            while (!kapali)
            {
                Is i;
                if (!kuyruk.TryTake(out i, nabizMs)) { if (!kapali) O.Gonder(BagHat.Nabiz, new byte[0]); continue; }
                if (i.Kapat) { Thread.Sleep(200); break; }
                if (i.Dosya != null) { lock (bekleyen) { bekleyen.Remove(i.Dosya); } DosyaGonder(i.Dosya); }
                else O.Gonder(i.Tur, i.Veri);
            }
        }
        catch (BagHata) { }
        catch (InvalidOperationException) { }
        catch (Exception e) { Log.Error("Bağlantı gönderimi", e); }
        Kapat();
    }

    /// <summary>
    /// Sends Basla with "name|length|hash", then 256 KiB Parca chunks, then Bitti. The hash is
    /// taken first, so a file that changes meanwhile fails the receiver's length or hash check.
    /// </summary>
    void DosyaGonder(string ad)
    {
        try
        {
            using (FileStream f = BagDosya.Ac(Path.Combine(klasor, ad)))
            {
                long boy = f.Length;
                if (boy == 0 || boy > BagDosya.EnCok) return;
                string hash = BagDosya.Sha(f);
                f.Position = 0;
                O.Gonder(BagHat.Basla, Encoding.UTF8.GetBytes(ad + "|" + boy + "|" + hash));
                byte[] tampon = new byte[256 * 1024];
                int r;
                while (!kapali && (r = f.Read(tampon, 0, tampon.Length)) > 0) O.GonderBoy(BagHat.Parca, tampon, r);
                O.Gonder(BagHat.Bitti, new byte[0]);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Returns true when the type is a file message, even if it was ignored, and false otherwise so
    /// the caller can handle it. A rejected Basla leaves alF null, so its later Parca and Bitti are
    /// skipped.
    /// </summary>
    public bool DosyaIletisi(byte tur, byte[] v)
    {
        if (tur == BagHat.Basla)
        {
            // A new Basla always throws away any unfinished receive and its temp file.
            AlimiBirak();
            string[] p = Encoding.UTF8.GetString(v).Split('|');
            if (p.Length != 3 || !BagDosya.AdOk(p[0])) return true;
            if (!AlabilirMi(p[0])) return true;
            long boy;
            // NumberStyles.None allows digits only, with no sign or spaces. The hash must be 64
            // uppercase hex characters, as Onalti produces.
            if (!long.TryParse(p[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out boy) || boy < 1 || boy > BagDosya.EnCok || !Regex.IsMatch(p[2], @"^[0-9A-F]{64}\z")) return true;
            // The temp file sits in the target folder, so the later Move or Replace stays within
            // one folder.
            string gecici = Path.Combine(klasor, "bag-" + Guid.NewGuid().ToString("N") + ".tmp");
            try { alF = new FileStream(gecici, FileMode.CreateNew, FileAccess.Write, FileShare.None); }
            catch (Exception e) { Log.Info("Bağlantı: geçici dosya açılamadı: " + e.GetType().Name); return true; }
            alAd = p[0]; alBoy = boy; alSha = p[2]; alYol = gecici; alinan = 0; alH = SHA256.Create();
            return true;
        }
        if (tur == BagHat.Parca)
        {
            if (alF == null) return true;        // başlık reddedilmiş ya da hiç gelmemiş; geçiyoruz
            alinan += v.Length;
            // Checked before writing. For example, if the announced size is 10 and chunks of 8 and
            // 8 arrive, the total reaches 16 and the receive is dropped.
            if (alinan > alBoy) { AlimiBirak(); return true; }   // bildirilenden fazla bayt
            try { alF.Write(v, 0, v.Length); }
            catch (IOException) { AlimiBirak(); return true; }
            alH.TransformBlock(v, 0, v.Length, v, 0);
            return true;
        }
        if (tur == BagHat.Bitti)
        {
            if (alF == null) return true;
            // Acceptance needs an exact byte count, a matching hash, a passing Dogrula and a
            // successful move, in that order. The file is closed first because Dogrula reopens it.
            string ad = alAd, gecici = alYol; bool ok = alinan == alBoy;
            try
            {
                alH.TransformFinalBlock(new byte[0], 0, 0);
                ok = ok && BagDosya.Onalti(alH.Hash) == alSha;
                alF.Flush(true); alF.Dispose(); alF = null;
                ok = ok && BagDosya.Dogrula(gecici);
                if (ok) ok = YerineKoy(gecici, Path.Combine(klasor, ad));
                else Log.Info("Bağlantı: gelen dosya doğrulanamadı, atıldı (" + ad + ")");
            }
            catch (IOException e) { ok = false; Log.Info("Bağlantı: gelen dosya yazılamadı: " + e.GetType().Name); }
            finally { AlimiBirak(); }
            // Raised only after cleanup. By then the temp path no longer exists, because the move
            // consumed it.
            if (ok) DosyaAlindi(ad);
            return true;
        }
        return false;
    }

    // Hedefi kullanan varsa kısa aralıklarla tekrar deneniyor.
    bool YerineKoy(string gecici, string hedef)
    {
        // Up to 40 tries with 25 ms sleeps, roughly one second. It stops early if the link closes
        // or the temp file disappears.
        for (int n = 0; n < 40; n++)            // ~1 sn; uzun tutan varsa vazgeçiyoruz
        {
            // Each attempt holds kayitKilidi and rechecks kapali, so once Kapat has taken the lock
            // no new move can start.
            lock (kayitKilidi)
            {
                if (kapali) return false;
                try
                {
                    if (!File.Exists(hedef)) File.Move(gecici, hedef);
                    else File.Replace(gecici, hedef, OncekiniSakla ? hedef + ".onceki" : null, true);
                    return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            if (!File.Exists(gecici)) return false;
            Thread.Sleep(25);
        }
        return false;
    }

    /// <summary>
    /// Safe to repeat: it closes the stream and hash, deletes the temp file if present, and clears
    /// the name.
    /// </summary>
    public void AlimiBirak()
    {
        if (alF != null) { try { alF.Dispose(); } catch { } alF = null; }
        if (alH != null) { alH.Dispose(); alH = null; }
        if (alYol != null) { try { if (File.Exists(alYol)) File.Delete(alYol); } catch { } alYol = null; }
        alAd = null;
    }

    /// <summary>
    /// The empty lock waits for a move already in progress. Completing the queue stops new items,
    /// and closing the socket ends blocked reads and writes.
    /// </summary>
    public void Kapat()
    {
        kapali = true;
        lock (kayitKilidi) { }     // süren bir yerine koyma bitene kadar bekle
        try { kuyruk.CompleteAdding(); } catch { }
        try { tc.Close(); } catch { }
    }

    public void GondericiBekle()
    {
        // Waits up to 5 seconds and skips the wait on the sender thread itself, which cannot join
        // itself.
        if (gonderici.IsAlive && !ReferenceEquals(Thread.CurrentThread, gonderici)) gonderici.Join(5000);
    }
}

class BagDurum
{
    public string Makine, Surum, Adres;
    public DateTime Son;
    public TimeSpan SaatFarki;
}

static class BagBilgi
{
    // UTC tick
    public static string Yaz(string surum) { return BagHat.Surum + "|" + surum + "|" + DateTime.UtcNow.Ticks; }

    /// <summary>
    /// Parses "linkVersion|version|UTC ticks" and caps the version text at 20 characters.
    /// </summary>
    public static bool Oku(byte[] v, out int bagSurumu, out string surum, out TimeSpan fark)
    {
        bagSurumu = 0; surum = ""; fark = TimeSpan.Zero;
        string[] p = Encoding.UTF8.GetString(v).Split('|');
        long ticks;
        if (p.Length < 3 || !int.TryParse(p[0], out bagSurumu) || !long.TryParse(p[2], out ticks) || ticks < 0 || ticks > DateTime.MaxValue.Ticks) return false;
        surum = p[1].Length > 20 ? p[1].Substring(0, 20) : p[1];
        // Peer clock minus local clock. With no real skew the result is slightly negative, by the
        // transit time; a peer 3 s ahead with no delay gives +3 s.
        fark = new DateTime(ticks, DateTimeKind.Utc) - DateTime.UtcNow;
        return true;
    }
}
