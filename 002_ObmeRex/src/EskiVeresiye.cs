/*
 * Reads a backup file from another veresiye program and merges it into `db` as customers and
 * transactions. `Ac` unpacks the backup into named, deflate-compressed entries, and `Oku` opens
 * each entry with `MiniSqlite` to fill a `Veri` with the firm name, cards and movements. `Onizle`
 * and `Aktar` both call `Esle` to link cards to existing customers: `Onizle` only counts, while
 * `Aktar` adds customers, movement transactions and per-card balance-difference lines. Every id
 * created here embeds `Veri.Anahtar`, so importing the same firm's backup again skips rows that
 * already exist.
 */
using System.Collections.Generic;
using System.Linq;

internal static class EskiVeresiye {
  // ---------------------------------------------------------------- okuma

  public static System.Collections.Generic.Dictionary<string, byte[]> Ac(byte[] b) {
    // The file starts with a 4-byte length n, then n bytes of header text that must contain
    // "Yedek". Then come records, each holding a 4-byte int, a 4-byte name length, the UTF-8 name,
    // 12 bytes whose last 4 give the packed length, and the packed data. The result maps names to
    // unpacked bytes, case-insensitively, and a later duplicate name overwrites an earlier one.
    var sozluk = new System.Collections.Generic.Dictionary<string, byte[]>(System.StringComparer.OrdinalIgnoreCase);
    int n = System.BitConverter.ToInt32(b, 0);
    string bas = System.Text.Encoding.GetEncoding(1254).GetString(b, 4, System.Math.Max(0, System.Math.Min(n, b.Length - 4)));
    if (n <= 0 || n > 4096 || !bas.Contains("Yedek")) throw new System.IO.InvalidDataException("Bu dosya tanınan bir veresiye programı yedeği değil.");
    // Skips the length prefix, the header text and one more 4-byte field; with n = 20 the first
    // record starts at offset 28.
    int at = 4 + n + 4;
    var boyutlar = new System.Collections.Generic.Dictionary<string, long>(System.StringComparer.OrdinalIgnoreCase);
    while (at + 8 <= b.Length) {
      int adBoyu = System.BitConverter.ToInt32(b, at + 4);
      // Two zero ints in a row end the record chain; the loop also stops when fewer than 8 bytes
      // remain.
      if (adBoyu == 0 && System.BitConverter.ToInt32(b, at) == 0) break;
      if (adBoyu <= 0 || adBoyu > 1024 || at + 8 + adBoyu + 12 > b.Length) throw new System.IO.InvalidDataException("Yedek dosyası bozuk ya da yarım.");
      string isim = System.Text.Encoding.UTF8.GetString(b, at + 8, adBoyu);
      int p = at + 8 + adBoyu, paket = System.BitConverter.ToInt32(b, p + 8);
      byte[] ilk = Unz(b, p + 12, paket);
      at = p + 12 + paket;
      // FILE:LIST lines look like "name<TAB>...=size": the name runs up to the first tab and the
      // size follows the last '='. For example, "a.db\tx=4096" stores a.db → 4096. Only entries
      // read after this list can find their sizes in it.
      if (isim == "FILE:LIST") {
        string[] satirlar = System.Text.Encoding.UTF8.GetString(ilk).Split(new char[] { '\r', '\n' }, System.StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < satirlar.Length; i++) {
          string s = satirlar[i]; int tab = s.IndexOf('\t'), esit = s.LastIndexOf('=');
          long boy;
          if (tab > 0 && esit > tab && long.TryParse(s.Substring(esit + 1).Trim(), out boy)) boyutlar[s.Substring(0, tab)] = boy;
        }
        continue;
      }
      long cozulmus;
      // With no listed size, the first chunk's length is expected, so no continuation chunks are
      // read.
      if (!boyutlar.TryGetValue(isim, out cozulmus)) cozulmus = ilk.Length;
      var parcalar = new System.IO.MemoryStream();
      parcalar.Write(ilk, 0, ilk.Length);
      // çözülmüş boyut beklenen değere ulaşana dek sonraki 'FILE' zincirini topla
      while (parcalar.Length < cozulmus && at + 4 <= b.Length) {
        // A continuation chunk has no name, only a 4-byte length and packed data. For example,
        // with an expected size of 100000 and a first chunk that unpacks to 65536 bytes, chunks
        // are read until the total reaches at least 100000.
        int len2 = System.BitConverter.ToInt32(b, at);
        if (len2 <= 0 || at + 4 + len2 > b.Length) throw new System.IO.InvalidDataException("Yedek dosyası bozuk ya da yarım.");
        byte[] parcali = Unz(b, at + 4, len2);
        parcalar.Write(parcali, 0, parcali.Length);
        at += 4 + len2;
      }
      // Rejects both overshooting the listed size and running out of file before reaching it.
      if (parcalar.Length != cozulmus) throw new System.IO.InvalidDataException("Yedek dosyası yarım (" + System.IO.Path.GetFileName(isim) + ").");
      sozluk[isim] = parcalar.ToArray();
    }
    return sozluk;
  }

  // Parçanın ilk 2 baytı (başlık) atlanır, kalanı deflate olarak çözülür.
  private static byte[] Unz(byte[] b, int at, int len) {
    using (var ms = new System.IO.MemoryStream(b, at + 2, len - 2))
    using (var def = new System.IO.Compression.DeflateStream(ms, System.IO.Compression.CompressionMode.Decompress))
    using (var outMs = new System.IO.MemoryStream()) { def.CopyTo(outMs); return outMs.ToArray(); }
  }

  /// <summary>
  /// Every extracted entry is treated as a SQLite database. The Firma table sets the firm name, and
  /// when several entries have one, the last entry wins. Cards and movements from all entries that
  /// have both CariKart and Data are appended to the same lists.
  /// </summary>
  public static Veri Oku(string path) {
    var dosyalar = Ac(System.IO.File.ReadAllBytes(path));
    var v = new Veri();
    foreach (var kv in dosyalar) {
      using (var s = new MiniSqlite(kv.Value)) {
        if (s.TabloVar("Firma")) {
          foreach (object[] r in s.Satirlar("select Unvan, ID, Donem from Firma limit 1"))
            v.Firma = (((r[0] as string) ?? "").Trim());
        }
        if (!s.TabloVar("CariKart") || !s.TabloVar("Data")) continue;
        foreach (object[] r in s.Satirlar("select ID, Unvan, Gsm, Tel, Adres, Yetkili, CNot, Bakiye from CariKart order by ID")) {
          // boş ya da tek harfli adlı kartlar aktarılmaz
          string u = System.Text.RegularExpressions.Regex.Replace(((r[1] as string) ?? "").Trim(), @"\s+", " ");
          // Whitespace is collapsed before the length check, so a name like "  A " counts as
          // nameless.
          if (u.Length < 2) { v.AdsizKart++; continue; }
          v.Kartlar.Add(new Kart {
            Id = L(r[0]), Ad = u, Gsm = S(r[2]), Tel = S(r[3]), Adres = S(r[4]), Yetkili = S(r[5]), Not = S(r[6]), Bakiye = D(r[7]),
          });
        }
        // Movements are not filtered here; `Alinir` decides later which ones are imported.
        foreach (object[] r in s.Satirlar("select ID, CariKartID, Tarih, Saat, Tur, Aciklama, Borc, Alacak from Data order by Tarih, Saat, ID"))
          v.Hareketler.Add(new Hareket {
            Id = L(r[0]), KartId = L(r[1]), Tarih = S(r[2]), Saat = S(r[3]), Tur = S(r[4]), Aciklama = S(r[5]), Borc = D(r[6]), Alacak = D(r[7]),
          });
      }
    }
    // A backup whose cards all had nameless entries still passes this check.
    if (v.Kartlar.Count == 0 && v.AdsizKart == 0) throw new System.IO.InvalidDataException("Yedekte hasta listesi bulunamadı.");
    // Aktarılan kayıtların kimliği firmaya bağlı: farklı firmaların yedekleri birbirine karışmasın
    using (var sh = System.Security.Cryptography.SHA1.Create())
      v.Anahtar = System.BitConverter.ToString(sh.ComputeHash(System.Text.Encoding.UTF8.GetBytes(U.Norm(v.Firma))))
                    .Replace("-", "").Substring(0, 8).ToLowerInvariant();
    return v;
  }

  /// <summary>
  /// A null becomes "", and a non-string value is converted with the invariant culture; the result
  /// is trimmed.
  /// </summary>
  static string S(object o) { return ((o as string) ?? (o == null ? "" : System.Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture))).Trim(); }
  /// <summary>
  /// A double is truncated; any other type, text included, gives 0.
  /// </summary>
  static long L(object o) { return o is long ? (long)o : (o is double ? (long)(double)o : 0L); }
  /// <summary>
  /// A long is taken as is, a double is rounded to 2 decimals, a string goes through
  /// `MainForm.Dec`, and anything else gives 0.
  /// </summary>
  static decimal D(object o) { return o is long ? (long)o : (o is double ? System.Math.Round((decimal)(double)o, 2) : (o is string ? MainForm.Dec((string)o) : 0m)); }

  // ---------------------------------------------------------- eşleştirme

  static string Telefon(Kart k) {
    // Tries the formatted GSM number, then the formatted phone number, and falls back to the raw
    // GSM number if it is non-empty, otherwise the raw phone number.
    string t = MainForm.PhoneFmt(k.Gsm);
    if (t.Length == 0) t = MainForm.PhoneFmt(k.Tel);
    if (t.Length == 0) t = k.Gsm.Length > 0 ? k.Gsm : k.Tel;
    return t;
  }

  // Her kart, önceki aktarımdaki kişiye ya da ad ve telefonla eşleşen mevcut kişiye bağlanır.
  static System.Collections.Generic.Dictionary<long, Customer> Esle(Db db, Veri v, out System.Collections.Generic.HashSet<long> varOlan) {
    // A customer whose id equals the card's `KartId` (from an earlier import) is reused but not
    // counted in `varOlan`. Otherwise, customers with the same joined name are candidates, and
    // only a "var" result with a non-null customer links the card and counts in `varOlan`.
    // Unmatched cards are left out of the map.
    var map = new System.Collections.Generic.Dictionary<long, Customer>();
    varOlan = new System.Collections.Generic.HashSet<long>();
    // Grouping before `ToDictionary` keeps the first customer for each id, so duplicate ids do not
    // throw.
    var ideKisi = System.Linq.Enumerable.ToDictionary(System.Linq.Enumerable.GroupBy(db.customers, c => c.id), g => g.Key, g => System.Linq.Enumerable.First(g));
    var adKisi = db.customers.GroupBy(c => Kisi.AdBitisik(c.name)).ToDictionary(g => g.Key, g => g.ToList());
    // Counts how many backup cards share each joined name; `Aktarma` receives this count.
    var adSayisi = v.Kartlar.GroupBy(k => Kisi.AdBitisik(U.TitleName(k.Ad))).ToDictionary(g => g.Key, g => g.Count());
    foreach (Kart k in v.Kartlar) {
      Customer c;
      if (ideKisi.TryGetValue(KartId(v, k), out c)) { map[k.Id] = c; continue; }
      string kAd = U.TitleName(k.Ad);
      string kBit = Kisi.AdBitisik(kAd);
      List<Customer> aday;
      Customer bulundu;
      if (!adKisi.TryGetValue(kBit, out aday)) continue;
      if (Kisi.Aktarma(Kisi.Esle(aday, kAd, "", "", Telefon(k)), Telefon(k), adSayisi[kBit], out bulundu) != "var" || bulundu == null) continue;
      map[k.Id] = bulundu; varOlan.Add(k.Id);
    }
    return map;
  }

  static string KartId(Veri v, Kart k) { return "ev" + v.Anahtar + "-k" + k.Id; }
  static string HareketId(Veri v, Hareket h) { return "ev" + v.Anahtar + "-h" + h.Id; }

  /// <summary>
  /// The first 10 characters of `Tarih` become the transaction date in `Aktar`, hence the length
  /// rule.
  /// </summary>
  static bool Alinir(Hareket h, System.Collections.Generic.HashSet<long> kartlar) {
    return kartlar.Contains(h.KartId) && (h.Borc > 0 || h.Alacak > 0) && h.Tarih.Length >= 10;
  }

  /// <summary>
  /// Reads `db` but adds nothing to it; `Atlanan` is all movements minus the accepted ones.
  /// </summary>
  public static Sonuc Onizle(Db db, Veri v) {
    System.Collections.Generic.HashSet<long> varOlan;
    Esle(db, v, out varOlan);
    var kart = new System.Collections.Generic.HashSet<long>(System.Linq.Enumerable.Select(v.Kartlar, k => k.Id));
    return new Sonuc {
      VarOlan = varOlan.Count,
      Hareket = System.Linq.Enumerable.Count(v.Hareketler, h => Alinir(h, kart)),
      Atlanan = v.Hareketler.Count - System.Linq.Enumerable.Count(v.Hareketler, h => Alinir(h, kart)),
      Borclu = System.Linq.Enumerable.Count(v.Kartlar, k => k.Bakiye > 0),
      Borc = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(v.Kartlar, k => k.Bakiye > 0), k => k.Bakiye),
    };
  }

  /// <summary>
  /// Cards are handled first so every card has a customer in `map` before the movement loop indexes
  /// `map[h.KartId]`. `Alinir` limits that loop to ids of backup cards.
  /// </summary>
  public static Sonuc Aktar(Db db, Veri v, string bugun) {
    var sonuc = new Sonuc();
    System.Collections.Generic.HashSet<long> varOlan;
    var map = Esle(db, v, out varOlan);
    // `Add` returns false for an id that already exists, which skips rows imported earlier and
    // duplicate ids within the backup.
    var mevcut = new System.Collections.Generic.HashSet<string>(System.Linq.Enumerable.Select(db.tx, t => t.id));
    var kart = new System.Collections.Generic.HashSet<long>(System.Linq.Enumerable.Select(v.Kartlar, k => k.Id));
    string o = System.DateTime.Now.ToString("o");

    foreach (Kart k in v.Kartlar) {
      Customer c;
      if (map.TryGetValue(k.Id, out c)) {
        if (varOlan.Contains(k.Id)) sonuc.VarOlan++;
        // mevcut kişide telefon yoksa yedektekiyle doldurulur
        if (c.phone == null || c.phone.Trim().Length == 0) c.phone = Telefon(k);
        continue;
      }
      var parca = new System.Collections.Generic.List<string>();
      parca.Add("Eski veresiye programından aktarıldı");
      if (k.Adres.Length > 0) parca.Add("Adres: " + k.Adres);
      if (k.Not.Length > 0) parca.Add(k.Not);
      // For a card with address "X" and no note, the note becomes "Eski veresiye programından
      // aktarıldı · Adres: X".
      var c0 = new Customer { id = KartId(v, k), name = U.TitleName(k.Ad), phone = Telefon(k), note = string.Join(" · ", parca), created = o };
      if (k.Yetkili.Length > 0) c0.relName = k.Yetkili;
      db.customers.Add(c0); map[k.Id] = c0; sonuc.YeniHasta++;
    }

    var toplam = new System.Collections.Generic.Dictionary<long, decimal>();
    foreach (Hareket h in v.Hareketler) {
      if (!Alinir(h, kart)) continue;
      // A row with both amounts uses only `Borc`. The signed total is updated before the duplicate
      // check, so rows imported earlier still count toward the balance comparison.
      decimal t = h.Borc > 0 ? h.Borc : h.Alacak;
      decimal e; toplam.TryGetValue(h.KartId, out e);
      toplam[h.KartId] = e + (h.Borc > 0 ? t : -t);
      string id = HareketId(v, h);
      if (!mevcut.Add(id)) continue;
      string tar = h.Tarih.Substring(0, 10);
      // "09:30" becomes "09:30:00", while "9:30" or an empty time becomes "00:00:00".
      string saat = System.Text.RegularExpressions.Regex.IsMatch(h.Saat, @"^\d\d:\d\d(:\d\d)?$") ? (h.Saat.Length == 5 ? h.Saat + ":00" : h.Saat) : "00:00:00";
      // An empty description is replaced with "Alacak dekontu" when the normalized type contains
      // "alacak".
      string acik = h.Aciklama.Length > 0 ? h.Aciklama : (U.Norm(h.Tur).Contains("alacak") ? "Alacak dekontu" : "");
      db.tx.Add(new Tx { id = id, customerId = map[h.KartId].id, type = h.Borc > 0 ? "borc" : "odeme", amount = t, desc = acik,
        qty = 0, rxNo = "", payMethod = "", date = tar, created = tar + "T" + saat });
      sonuc.Hareket++;
    }

    foreach (Kart k in v.Kartlar) {
      decimal islenen; toplam.TryGetValue(k.Id, out islenen);
      // For example, Bakiye 150 with a 200 debt and an 80 payment gives a total of 120 and a
      // difference of 30, which adds a 30 "borc" line dated `bugun`. Differences under 0.01 are
      // ignored.
      decimal fark = k.Bakiye - islenen;
      if (System.Math.Abs(fark) < 0.01m) continue;
      // The "-f" id allows at most one difference line per card across repeated imports.
      string id = "ev" + v.Anahtar + "-f" + k.Id;
      if (!mevcut.Add(id)) continue;
      db.tx.Add(new Tx { id = id, customerId = map[k.Id].id, type = fark > 0 ? "borc" : "odeme", amount = System.Math.Abs(fark),
        desc = "Devir farkı (eski program)", qty = 0, rxNo = "", payMethod = "", date = bugun, created = o });
      sonuc.FarkSatiri++; sonuc.Fark += fark;
    }
    // Counts and sums only cards with a positive balance, the same way `Onizle` does.
    sonuc.Borclu = System.Linq.Enumerable.Count(v.Kartlar, k => k.Bakiye > 0);
    sonuc.Borc = System.Linq.Enumerable.Sum(System.Linq.Enumerable.Where(v.Kartlar, k => k.Bakiye > 0), k => k.Bakiye);
    return sonuc;
  }

  // ------------------------------------------------------------- modeller

  public class Kart { public long Id; public string Ad = ""; public string Tel = "", Gsm = "", Adres = "", Yetkili = "", Not = ""; public decimal Bakiye; }
  /// <summary>
  /// `Tarih` and `Saat` hold the raw text from the Data table; `Borc` and `Alacak` are non-negative
  /// in the rows `Alinir` accepts.
  /// </summary>
  public class Hareket { public long Id; public long KartId; public string Tarih = "", Saat = "", Tur = "", Aciklama = ""; public decimal Borc, Alacak; }
  public class Veri { public System.Collections.Generic.List<Kart> Kartlar = new System.Collections.Generic.List<Kart>(); public System.Collections.Generic.List<Hareket> Hareketler = new System.Collections.Generic.List<Hareket>(); public int AdsizKart; public string Firma = "", Anahtar = ""; }
  public class Sonuc {
    /// <summary>
    /// `YeniHasta` counts added customers and `VarOlan` counts name/phone matches. `Atlanan` is
    /// filled only by `Onizle`, and `FarkSatiri` counts the difference lines added.
    /// </summary>
    public int YeniHasta, VarOlan, Hareket, Atlanan, Borclu, FarkSatiri;
    /// <summary>
    /// `Fark` is the signed sum of the differences, where positive means debt added.
    /// </summary>
    public decimal Borc, Fark;
  }
}
