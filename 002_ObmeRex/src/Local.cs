/*
 * Keeps three per-computer switches in a small text file of key=1/0 lines. Load reads the file
 * through Parse into the static flags, and Save writes them back through Format. A missing file
 * leaves the defaults, all on, and read or write errors are logged rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Drawing.Printing;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Media;

// Bilgisayar başına ayarlar (bu-bilgisayar.txt, anahtar=1/0 satırları).
static class Local {
    static readonly string File_ = AppFiles.Get("bu-bilgisayar.txt");
    public static bool AutoWa = true, Medula = true, Card = true;
    public static void Load() {
        try { if (!File.Exists(File_)) return; Parse(File.ReadAllLines(File_)); }
        catch (Exception ex) { Log.Error("Bilgisayar ayarları okunamadı", ex); }
    }
    public static void Parse(string[] lines) {
        foreach (var l in lines) {
            // Lines with no '=', with '=' as the first character, or starting with '#' are
            // skipped.
            var i = l.IndexOf('='); if (i <= 0 || l.StartsWith("#")) continue;
            var v = l.Substring(i + 1).Trim();
            // Anything but exactly "0" turns a switch on. For example, "medula=0" turns Medula
            // off, while "medula=" or "medula=no" leave it on.
            bool on = v != "0";
            // Keys are trimmed and compared in lower case. Unknown keys are ignored, and a
            // repeated key takes its last value.
            switch (l.Substring(0, i).Trim().ToLowerInvariant()) {
                case "otomatikwhatsapp": AutoWa = on; break;
                case "medula":           Medula = on; break;
                case "botanikkarti":     Card   = on; break;
            } 
        }
    }
    public static string Format() {
        return "# Bu dosya yalnızca bu bilgisayarın ayarlarıdır (1 = açık, 0 = kapalı)\r\n"
            + "otomatikwhatsapp=" + (AutoWa ? 1 : 0) + "\r\n"
            + "medula="           + (Medula ? 1 : 0) + "\r\n"
            + "botanikkarti="     + (Card   ? 1 : 0) + "\r\n";
    }
    /// <summary>
    /// Replaces the whole file, written as UTF-8 without a byte-order mark.
    /// </summary>
    public static void Save() { try { File.WriteAllText(File_, Format(), new UTF8Encoding(false)); } catch (Exception ex) { Log.Error("Bilgisayar ayarları yazılamadı", ex); } }
}
