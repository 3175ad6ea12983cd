using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

// Zincir mührü. İşlem geçmişinin her satırı aynı bilgisayarın bir önceki satırına bağlanır:
// m = bilgisayar (Store.MachineId), p = önceki satırın h'si, h = SHA-256(p, m, satır).
// Her kayıtta sealData'ya bilgisayar başına son satırlar yazılır, sealHead bir önceki mühre
// bağlanır. Son yazılan mühür veri dosyasının dışında, bu bilgisayarda saklanır (çapa), böylece
// eski bir kopyayla değiştirilen dosya da fark edilir.
static class Chain
{
    public class Sonuc { public bool Ok; public string Detail; }

    public static Sonuc Last;

    const int Surum = 1;
    static readonly string CapaDosya = AppFiles.Get("zincir-capa.txt");

    static string Sha(string s)
    {
        using (SHA256 h = SHA256.Create())
            return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(s))).Replace("-", "").ToLowerInvariant();
    }

    static string Ozet(AuditEntry a)
    {
        return Sha(string.Join("\u001f", a.p ?? "", a.m ?? "", a.time ?? "", a.action ?? "", a.detail ?? "", a.user ?? ""));
    }

    // Bilgisayar başına zincirin son satırı: kendisine başka satır bağlanmamış olan.
    // Liste sırasına bakılmaz (birleştirme satırları zamana göre yeniden dizer).
    static SortedDictionary<string, string> Baslar(Db d)
    {
        var bagli = new HashSet<string>(d.audit.Where(a => a.h != null && a.p != null).Select(a => a.p));
        var b = new SortedDictionary<string, string>(StringComparer.Ordinal);
        foreach (var a in d.audit) if (a.h != null && a.m != null && !bagli.Contains(a.h)) b[a.m] = a.h;
        return b;
    }

    public static void Seal(Db d)
    {
        var baslar = Baslar(d);
        string m = Store.MachineId, son;
        // Mühürsüz satırlar bu bilgisayarın yeni satırlarıdır; zincirin sonuna eklenir.
        foreach (var a in d.audit)
        {
            if (a.h != null) continue;
            a.m = m;
            a.p = baslar.TryGetValue(m, out son) ? son : "";
            a.h = Ozet(a);
            baslar[m] = a.h;
        }
        d.sealV = Surum;
        d.sealCount++;
        d.sealTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        d.sealData = string.Join(";", baslar.Select(kv => kv.Key + "=" + kv.Value));
        d.sealHead = Sha((d.sealHead ?? "") + "|" + d.sealData + "|" + d.sealCount + "|" + d.sealTime);
    }

    /// <summary>Yazılan mührü bu bilgisayarda saklar. Hata vermez (kayıt yazıldıktan sonra çağrılır).</summary>
    public static void Anchor(string head, int count)
    {
        try { File.WriteAllText(CapaDosya, head + "|" + count, new UTF8Encoding(false)); } catch { }
    }

    /// <summary>Atılacak eski satırların, kalan satırların bağlandığı h'leri auditGone'a yazılır;
    /// böylece budama silinme sayılmaz.</summary>
    public static void Forget(Db d, IEnumerable<AuditEntry> dropped)
    {
        var giden = dropped.Where(a => a.h != null).ToList();
        var gidenH = new HashSet<string>(giden.Select(a => a.h));
        var kalanBagli = new HashSet<string>(d.audit.Where(a => a.h == null || !gidenH.Contains(a.h)).Select(a => a.p).Where(p => p != null));
        var bagli = new HashSet<string>(d.audit.Select(a => a.p).Where(p => p != null));
        if (d.auditGone == null) d.auditGone = new List<string>();
        // Kalanların bağlandığı satırlar ve bütün zinciri atılan bilgisayarın son satırı.
        foreach (var a in giden)
            if ((kalanBagli.Contains(a.h) || !bagli.Contains(a.h)) && !d.auditGone.Contains(a.h)) d.auditGone.Add(a.h);
    }

    /// <summary>Zinciri denetler. checkAnchor: bu bilgisayardaki çapayla da karşılaştır.
    /// knownMachines: zinciri eksiksiz olması gereken bilgisayarlar.</summary>
    public static Sonuc Verify(Db d, bool checkAnchor, List<string> knownMachines)
    {
        Func<string, bool> bilinen = x => knownMachines == null || knownMachines.Contains(x);
        var gone = new HashSet<string>(d.auditGone ?? new List<string>());
        var hs = new HashSet<string>(d.audit.Where(a => a.h != null).Select(a => a.h));
        int degisen = 0, silinen = 0, eklenen = 0;
        foreach (var a in d.audit)
        {
            // Mühürsüz ya da bilgisayarı yazılmamış (eski sürüm) satır denetlenmez.
            if (a.h == null || a.m == null) continue;
            if (Ozet(a) != a.h) { degisen++; continue; }
            if (a.p != "" && !hs.Contains(a.p) && !gone.Contains(a.p) && bilinen(a.m)) silinen++;
        }
        if (d.sealV > 0 && d.sealData != null)
        {
            // Mühürdeki son satırlar hâlâ son satır mı?
            var simdi = Baslar(d);
            var muhur = new Dictionary<string, string>();
            foreach (var x in d.sealData.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int i = x.IndexOf('=');
                if (i > 0) muhur[x.Substring(0, i)] = x.Substring(i + 1);
            }
            foreach (var kv in muhur)
            {
                string h;
                if (!bilinen(kv.Key) || (simdi.TryGetValue(kv.Key, out h) && h == kv.Value)) continue;
                if (hs.Contains(kv.Value)) eklenen++;
                else if (!gone.Contains(kv.Value)) silinen++;
            }
            foreach (var kv in simdi) if (!muhur.ContainsKey(kv.Key) && bilinen(kv.Key)) eklenen++;
        }
        var sorun = new List<string>();
        if (silinen > 0) sorun.Add("işlem geçmişinde satır silinmiş (" + silinen + ")");
        if (degisen > 0) sorun.Add("işlem geçmişinde satır değiştirilmiş (" + degisen + ")");
        if (eklenen > 0) sorun.Add("işlem geçmişine mühürsüz satır eklenmiş");
        if (checkAnchor)
        {
            string[] c = null;
            try { if (File.Exists(CapaDosya)) c = File.ReadAllText(CapaDosya).Trim().Split('|'); } catch { }
            int n;
            if (c != null && c.Length == 2 && int.TryParse(c[1], out n))
            {
                if (d.sealCount < n) sorun.Add("veri dosyası daha eski bir kopyayla değiştirilmiş");
                else if (d.sealCount == n && d.sealHead != c[0]) sorun.Add("veri dosyası dışarıdan değiştirilmiş");
            }
        }
        if (sorun.Count > 0) return new Sonuc { Ok = false, Detail = string.Join("; ", sorun) };
        return new Sonuc { Ok = true, Detail = "Zincir sağlam (" + d.audit.Count(a => a.h != null) + " mühürlü satır, " + d.sealCount + ". mühür)" };
    }
}
