using System;
using System.Diagnostics;

// Yerel Windows hesapları.
static class WinUser
{
    /// <summary>Bu adla yerel bir Windows hesabı var mı ("net user ad" başarılıysa var).
    /// Komut çalışmazsa yok sayılır.</summary>
    public static bool Var(string userName)
    {
        try
        {
            var p = new ProcessStartInfo("net", "user \"" + userName + "\"") { CreateNoWindow = true, UseShellExecute = false, RedirectStandardOutput = true };
            using (var s = Process.Start(p))
            {
                s.StandardOutput.ReadToEnd();
                if (!s.WaitForExit(20000)) { try { s.Kill(); } catch { } return false; }
                return s.ExitCode == 0;
            }
        }
        catch { return false; }
    }
}
