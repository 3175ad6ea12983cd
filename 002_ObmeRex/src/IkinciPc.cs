using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

// İkinci bilgisayar yardımcıları: ortak klasöre süre sınırlı ulaşma, ana bilgisayarın ağ adresiyle
// yeniden deneme; ana bilgisayarda uyku engeli.
static class IkinciPc
{
    [DllImport("kernel32.dll")]
    static extern uint SetThreadExecutionState(uint esFlags);
    const uint ES_CONTINUOUS = 0x80000000, ES_SYSTEM_REQUIRED = 0x00000001;

    /// <summary>Ana bilgisayarın ağ adresi (ikinci bilgisayar bağlanırken yazılır).</summary>
    public static string AdresDosyasi { get { return AppFiles.Get("ana-adres.txt"); } }

    public static string AdresOku(string dosya)
    {
        try { return File.Exists(dosya) ? Bag.AdresDuzelt(File.ReadAllText(dosya)) : null; }
        catch { return null; }
    }

    /// <summary>
    /// Klasör süre içinde görünüyor mu? ShareGate.Up gibi ayrı iş parçacığında bakar (ağ yolu uzun
    /// takılabilir), ama klasörü "düşmüş" işaretlemez.
    /// </summary>
    public static bool Ulasilir(string klasor, int ms)
    {
        bool ok = false;
        var th = new Thread(() => { try { ok = Directory.Exists(klasor); } catch { } }) { IsBackground = true, Name = "ulasilir" };
        th.Start();
        return th.Join(ms) && ok;
    }

    /// <summary>\\AD\paylasim\... yolunu kayıtlı adresle (\\10.0.0.5\paylasim\...) dener; ulaşılırsa onu döner.</summary>
    public static string Ulasilan(string unc, int ms)
    {
        string ip = AdresOku(AdresDosyasi);
        if (ip == null || unc == null || !unc.StartsWith(@"\\")) return null;
        int i = unc.IndexOf('\\', 2);
        string yol = @"\\" + ip + (i < 0 ? "" : unc.Substring(i));
        return Ulasilir(yol, ms) ? yol : null;
    }

    /// <summary>Ortak veri bu bilgisayarın kendi sabit diskinde mi (yani ana bilgisayar mı)?</summary>
    public static bool UyanikGerekli(bool shared, string dataDir)
    {
        if (!shared || string.IsNullOrEmpty(dataDir) || dataDir.StartsWith(@"\\")) return false;
        try { return new DriveInfo(Path.GetPathRoot(dataDir)).DriveType == DriveType.Fixed; }
        catch { return false; }
    }

    static Thread bekci;

    /// <summary>
    /// Program açıkken bilgisayar uykuya girmez (çağıran iş parçacığı yaşadıkça). Ağ türü "Ortak"a
    /// dönerse ya da paylaşım kapanırsa bir kez uyarır.
    /// </summary>
    public static void UyanikTut()
    {
        try { SetThreadExecutionState(ES_CONTINUOUS | ES_SYSTEM_REQUIRED); }
        catch (Exception e) { Log.Error("Uyku engeli", e); }
        if (bekci != null) return;
        bekci = new Thread(() =>
        {
            // Only a change from the state seen at start warns, so a PC set up without a share
            // is never told it closed.
            bool ortak = Eslestirme.NetworkIsPublic(), paylasim = Eslestirme.PaylasimVar("ObmeRexOrtak", @"C:\ObmeRexOrtak");
            while (true)
            {
                Thread.Sleep(TimeSpan.FromMinutes(5));
                bool o = Eslestirme.NetworkIsPublic(), p = Eslestirme.PaylasimVar("ObmeRexOrtak", @"C:\ObmeRexOrtak");
                string uyari = o && !ortak ? "Bu bilgisayarın ağı Windows'ta \"Ortak ağ\" oldu; ikinci bilgisayar ortak klasöre ulaşamaz. Ayarlar → Eczanedeki 2. bilgisayar'dan yeniden hazırlayın."
                    : paylasim && !p ? "Ortak klasörün (ObmeRexOrtak) ağ paylaşımı kapandı; ikinci bilgisayar ulaşamaz. Ayarlar → Eczanedeki 2. bilgisayar'dan yeniden hazırlayın."
                    : null;
                ortak = o; paylasim = p;
                if (uyari == null) continue;
                Log.Info(uyari);
                MessageBox.Show(uyari, "ObmeRex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }) { IsBackground = true, Name = "ana-bekci" };
        bekci.Start();
    }
}
