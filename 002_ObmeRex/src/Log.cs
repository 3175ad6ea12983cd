using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

// Hata günlüğü (Sistem\hata-gunlugu.txt). Hiçbir zaman hata vermez; her iş parçacığından çağrılabilir.
static class Log
{
    static readonly object kilit = new object();
    static readonly string dosya = AppFiles.Get("hata-gunlugu.txt");
    static bool gosteriliyor;

    public static string File_ { get { return dosya; } }

    public static void Info(string message) { Yaz(message); }

    public static void Error(string context, Exception ex) { Yaz(context + ": " + (ex == null ? "" : ex.ToString())); }

    static void Yaz(string satir)
    {
        try
        {
            lock (kilit)
            {
                // 1 MB'ı geçince eskisi ".1" adıyla bir kopya saklanır, yenisi baştan başlar.
                FileInfo fi = new FileInfo(dosya);
                if (fi.Exists && fi.Length > 1024 * 1024)
                {
                    if (File.Exists(dosya + ".1")) File.Delete(dosya + ".1");
                    File.Move(dosya, dosya + ".1");
                }
                File.AppendAllText(dosya, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + satir + Environment.NewLine, new UTF8Encoding(false));
            }
        }
        catch { }
    }

    /// <summary>Yakalanmayan hatalar günlüğe yazılır; pencere iş parçacığındaki hata program kapanmadan bildirilir.</summary>
    public static void Hook()
    {
        try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); } catch { }
        Application.ThreadException += delegate(object s, ThreadExceptionEventArgs e)
        {
            Error("Beklenmeyen hata", e.Exception);
            // Aynı hata art arda gelirse kutu üst üste açılmaz.
            if (gosteriliyor) return;
            gosteriliyor = true;
            try
            {
                MessageBox.Show("Beklenmeyen bir hata oldu, program çalışmaya devam ediyor.\n\n" + e.Exception.Message + "\n\nAyrıntı hata günlüğünde:\n" + dosya,
                    "ObmeRex", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch { }
            finally { gosteriliyor = false; }
        };
        AppDomain.CurrentDomain.UnhandledException += delegate(object s, UnhandledExceptionEventArgs e)
        {
            Error("Beklenmeyen hata" + (e.IsTerminating ? " (program kapanıyor)" : ""), e.ExceptionObject as Exception);
        };
    }
}
