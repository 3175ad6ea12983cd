/*
 * Shows a fixed-size window that installs the ObmeRex program for the current user. The
 * constructor builds the form: it proposes a target folder from an existing Run entry or a known
 * install location, and a shared LAN folder from where the installer itself runs. CheckShared
 * checks the shared folder again whenever its text changes. Pressing Kur runs Install, which stops
 * if the program is running from the target folder. Otherwise it writes the exe, the icon and
 * per-computer settings, creates shortcuts, sets or removes the Run entry, then starts the program
 * and closes. All state lives in the form's controls, and embedded files are read through Res.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

partial class Kurulum : Form
{
    /// <summary>
    /// Legacy value name under the per-user Run key, still reused by Install when it is free or
    /// already ours.
    /// </summary>
    const string RunAdi = "EczaneVeresiyeDefteri";
    /// <summary>
    /// New name, used as the Run value name, the default install folder name and the title text.
    /// </summary>
    const string RunAdiYeni = "ObmeRex";
    static readonly Color Deep = Color.FromArgb(15, 110, 86);
    static readonly Color Ink = Color.FromArgb(27, 27, 27);
    static readonly Color Sub = Color.FromArgb(96, 96, 96);

    /// <summary>
    /// Install and CheckShared read the user's choices from these controls, so they must be created
    /// before either runs.
    /// </summary>
    TextBox tDir, tShared;
    CheckBox cDesk, cAuto, cHome;
    Label lInfo;

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Kurulum());
    }

    /// <summary>
    /// Folder of the running installer exe, used by GuessShared and YanindakiProgram.
    /// </summary>
    readonly string here = Path.GetDirectoryName(Application.ExecutablePath);

    Kurulum()
    {
        Text = "ObmeRex Kurulum";
        Font = new Font("Segoe UI", 10f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = Color.White;
        AutoScaleMode = AutoScaleMode.Dpi;
        // A missing resource makes Res return null, so the Icon constructor throws and the form
        // keeps its default icon.
        try { using (Stream s = Res("obmerex.ico")) Icon = new Icon(s); } catch { }
        ClientSize = new Size(640, 560);

        PictureBox logo = new PictureBox{ Location = new Point(28, 24), Size = new Size(64, 64), SizeMode = PictureBoxSizeMode.Zoom };
        try { logo.Image = Image.FromStream(Res("logo.png")); } catch { }
        Label baslik = new Label{ Text = RunAdiYeni, Font = new Font("Segoe UI", 22f, FontStyle.Bold), ForeColor = Deep, AutoSize = true, Location = new Point(104, 22) };
        Label alt = new Label{ Text = "Eczane hasta, veresiye ve ilaç takip sistemi – kurulum", ForeColor = Sub, AutoSize = true, Location = new Point(108, 64) };
        Controls.AddRange(new Control[]{ logo, baslik, alt });

        // Controls are stacked downward from this running offset; each block adds its own height
        // to y.
        int y = 112;
        Controls.Add(new Label{ Text = "Kurulacak klasör", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Location = new Point(28, y) });
        y += 26;
        string onceki = null;
        // The legacy Run value is read first. The new name is read only when the legacy value does
        // not point at an existing ObmeRex exe.
        try { using (RegistryKey k = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) if (k != null) { onceki = k.GetValue(RunAdi) as string; if (!BizimExe(RunExe(onceki))) onceki = k.GetValue(RunAdiYeni) as string; } } catch { }
        tDir = new TextBox { Location = new Point(28, y), Width = 470,
            Text = DefaultDir(onceki, Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Environment.SystemDirectory.Length > 0 ? Path.GetPathRoot(Environment.SystemDirectory) : "") };
        Button degistir = new Button { Text = "Değiştir...", Location = new Point(508, y - 1), Width = 104, Height = 28 };
        degistir.Click += delegate
        {
            using (FolderBrowserDialog fd = new FolderBrowserDialog { ShowNewFolderButton = true })
                if (fd.ShowDialog(this) == DialogResult.OK) tDir.Text = Path.Combine(fd.SelectedPath, RunAdiYeni);
        };
        Controls.AddRange(new Control[]{ tDir, degistir });
        y += 46;

        Controls.Add(new Label{ Text = "Eczanedeki ana bilgisayarın ortak klasörü (ikinci bilgisayar için)", Font = new Font(Font, FontStyle.Bold), AutoSize = true, Location = new Point(28, y) });
        y += 26;
        Controls.Add(new Label{ Text = "Ör. \\\\TEZGAH-PC\\ObmeRexOrtak – yalnızca eczanenin kendi ağı; bulut / USB kabul edilmez.\n" +
                                    "Boş bırakırsanız program bu bilgisayarda tek başına çalışır.", ForeColor = Sub, AutoSize = true, Location = new Point(28, y) });
        y += 46;
        tShared = new TextBox { Location = new Point(28, y), Width = 470, Text = GuessShared() };
        Button sec = new Button { Text = "Seç...", Location = new Point(508, y - 1), Width = 104, Height = 28 };
        sec.Click += delegate
        {
            using (FolderBrowserDialog fd = new FolderBrowserDialog { ShowNewFolderButton = true, Description = "Eczanedeki bilgisayarla aynı ortak klasörü seçin" })
                if (fd.ShowDialog(this) == DialogResult.OK) tShared.Text = fd.SelectedPath;
        };
        Controls.AddRange(new Control[]{ tShared, sec });
        y += 34;
        y += 10;

        cDesk = new CheckBox { Text = "Masaüstüne kısayol koy", Checked = true, AutoSize = true, Location = new Point(28, y) };
        y += 28;
        cAuto = new CheckBox { Text = "Bilgisayar açılınca program saat yanında başlasın", Checked = true, AutoSize = true, Location = new Point(28, y) };
        y += 28;
        cHome = new CheckBox { Text = "İkinci bilgisayar: otomatik WhatsApp, Medula kaydı ve otomasyon kartı burada kapalı olsun",
                               Checked = GuessShared().Length > 0, AutoSize = true, Location = new Point(28, y) };
        y += 38;
        Controls.AddRange(new Control[]{ cDesk, cAuto, cHome });

        lInfo = new Label { AutoSize = false, Size = new Size(584, 44), Location = new Point(28, y), ForeColor = Sub };
        Controls.Add(lInfo);

        Button kur = new Button { Text = "Kur", Size = new Size(140, 38), Location = new Point(472, 500), BackColor = Deep,
                                  ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = new Font(Font, FontStyle.Bold) };
        kur.FlatAppearance.BorderSize = 0;
        Button vazgec = new Button { Text = "Vazgeç", Size = new Size(110, 38), Location = new Point(352, 500) };
        vazgec.Click += delegate { Close(); };
        // Kur is also the AcceptButton, so Enter runs Install as well.
        kur.Click += delegate { Install(); };
        Controls.AddRange(new Control[]{ kur, vazgec });
        AcceptButton = kur;
        CancelButton = vazgec;
        // The shared folder is checked again on every change, and once now, so lInfo already
        // describes the guessed value when the form opens.
        tShared.TextChanged += delegate { CheckShared(); };
        CheckShared();
    }

    /// <summary>
    /// Lookup order: the folder of the exe in an existing Run entry, then %LocalAppData%\ObmeRex
    /// if an exe is already there, then ObmeRex at the system drive root (C:\ if that is unknown).
    /// </summary>
    static string DefaultDir(string runValue, string localAppData, string systemRoot)
    {
        // Example: the Run value "\"D:\Eczane\ObmeRex\ObmeRex.exe\" /tray" with that file present
        // gives D:\Eczane\ObmeRex.
        try { if (!string.IsNullOrEmpty(runValue)) { string exe = RunExe(runValue); if (BizimExe(exe)) return Path.GetDirectoryName(exe); } } catch { }
        try { if (!string.IsNullOrEmpty(localAppData)) { string d = Path.Combine(localAppData, RunAdiYeni); if (File.Exists(Path.Combine(d, "ObmeRex.exe")) || File.Exists(Path.Combine(d, "Veresiye.exe"))) return d; } } catch { }
        return Path.Combine(string.IsNullOrEmpty(systemRoot) ? @"C:\" : systemRoot, RunAdiYeni);
    }
    static string RunExe(string runValue)
    {
        // Null or empty input gives "", which BizimExe rejects, so callers need no null check.
        if (string.IsNullOrEmpty(runValue)) return "";
        string v = runValue.Trim();
        // A quoted value gives the text between the quotes: "\"C:\A B\ObmeRex.exe\" /tray" gives
        // C:\A B\ObmeRex.exe. A missing closing quote gives "". An unquoted value is cut at the
        // first space.
        return v.StartsWith("\"") ? v.Substring(1, Math.Max(0, v.IndexOf('"', 1) - 1)) : v.Split(' ')[0];
    }
    static bool BizimExe(string path)
    {
        try
        {
            // A path to a missing file is never ours, whatever its name.
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            string ad = Path.GetFileName(path);
            if (string.Equals(ad, "ObmeRex.exe", StringComparison.OrdinalIgnoreCase)) return true;
            // Veresiye.exe counts as ours only inside a folder named ObmeRex, so an unrelated
            // Veresiye.exe is never taken or deleted. The file must exist either way.
            return string.Equals(ad, "Veresiye.exe", StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path.GetFileName(Path.GetDirectoryName(path)), RunAdiYeni, StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }
    static string YanindakiProgram(string here)
    {
        try
        {
            string exe = Path.Combine(here, "ObmeRex.exe");
            // Only ObmeRex.exe is looked for beside the installer; a Veresiye.exe there is
            // ignored.
            if (!File.Exists(exe)) return null;
            FileVersionInfo i = FileVersionInfo.GetVersionInfo(exe);
            // The neighbouring exe is used only if its FileDescription, trimmed, is exactly
            // "ObmeRex" (case-sensitive). Otherwise the embedded copy is installed.
            return string.Equals((i.FileDescription ?? "").Trim(), RunAdiYeni, StringComparison.Ordinal) ? exe : null;
        }
        catch { return null; }
    }

    string GuessShared()
    {
        try
        {
            // An installer started from \\PC\ObmeRexOrtak\guncelleme proposes \\PC\ObmeRexOrtak as
            // the shared folder; any other location proposes nothing.
            if (string.Equals(Path.GetFileName(here), "guncelleme", StringComparison.OrdinalIgnoreCase))
                return Path.GetDirectoryName(here);
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Collects existing cloud-sync folders as label and path pairs; Google Drive is probed under
    /// My Drive and Drive'ım at the root of each ready drive.
    /// </summary>
    static List<KeyValuePair<string, string>> Clouds()
    {
        List<KeyValuePair<string, string>> res = new List<KeyValuePair<string, string>>();
        Action<string, string> add = (n, d) =>
        { try { if (!string.IsNullOrEmpty(d) && Directory.Exists(d) && !res.Any(x => x.Value == d)) res.Add(new KeyValuePair<string, string>(n, d)); } catch { } };
        add("OneDrive", Environment.GetEnvironmentVariable("OneDrive"));
        string me = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        add("Dropbox", Path.Combine(me, "Dropbox"));
        add("Google Drive", Path.Combine(me, "Google Drive"));
        try
        { foreach (DriveInfo d in DriveInfo.GetDrives()) if (d.IsReady)
                foreach (string ad in new[] { "My Drive", "Drive'ım" }) add("Google Drive", Path.Combine(d.RootDirectory.FullName, ad)); }
        catch { }
        return res;
    }

    void CheckShared()
    {
        string d = tShared.Text.Trim();
        // The checks run from cheapest to costliest and stop at the first problem: empty text, a
        // LanPath.LanProblem message, an unreachable folder, then the data file count.
        if (d.Length == 0) { lInfo.Text = "Ortak klasör seçilmedi: program bu bilgisayarda ayrı verilerle çalışır."; lInfo.ForeColor = Sub; return; }
        string sorun = LanPath.LanProblem(d);
        if (sorun != null) { lInfo.Text = "✖ " + sorun; lInfo.ForeColor = Color.FromArgb(200, 50, 40); return; }
        if (!Directory.Exists(d)) { lInfo.Text = "⚠ Klasöre ulaşılamıyor. Ana bilgisayar açık mı, klasör ağda paylaşıldı mı?"; lInfo.ForeColor = Color.FromArgb(190, 100, 0); return; }
        // Both file name patterns are counted and added, e.g. two ObmeRex-Veri files and one
        // veresiye-veri file give 3; a listing error leaves 0 and shows the warning.
        int sayi = 0; try { sayi = Directory.GetFiles(d, "ObmeRex-Veri*.json").Length + Directory.GetFiles(d, "veresiye-veri*.json").Length; } catch { }
        if (sayi == 0) { lInfo.Text = "⚠ Bu klasörde henüz ObmeRex verisi yok. Ana bilgisayarda \"Bu bilgisayar ana bilgisayar olsun\" seçildi mi?"; lInfo.ForeColor = Color.FromArgb(190, 100, 0); }
        else   { lInfo.Text = "✔ Klasörde " + sayi + " bilgisayarın ObmeRex verisi bulundu. İlk açılışta eczanedeki açılış şifreniz sorulacak."; lInfo.ForeColor = Deep; }
    }

    void Install()
    {
        string hedef = tDir.Text.Trim();
        string ortak = tShared.Text.Trim();
        try
        {
            if (hedef.Length == 0) { MessageBox.Show(this, "Kurulacak klasörü seçin.", Text); return; }
            // The same LanPath.LanProblem check as in CheckShared runs again here, so a path typed
            // just before pressing Kur is still checked.
            if (ortak.Length > 0) { string sorun = LanPath.LanProblem(ortak); if (sorun != null) { MessageBox.Show(this, sorun, "Bu klasör kullanılamaz", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; } }
            string exe = Path.Combine(hedef, "ObmeRex.exe");
            string exeEski = Path.Combine(hedef, "Veresiye.exe");
            // Both process names are checked against both exe names in the target folder; a
            // process whose module path cannot be read is skipped by the catch.
            foreach (string ad in new[] { RunAdiYeni, "Veresiye" })
                foreach (Process p in Process.GetProcessesByName(ad))
                    try { string pe = p.MainModule.FileName; if (string.Equals(pe, exe, StringComparison.OrdinalIgnoreCase) || string.Equals(pe, exeEski, StringComparison.OrdinalIgnoreCase)) { MessageBox.Show(this, "ObmeRex bu bilgisayarda açık. Saat yanındaki simgeye sağ tıklayıp kapatın, sonra tekrar Kur'a basın.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information); return; } } catch { }
            Directory.CreateDirectory(hedef);
            // The icon, veri-yeri.txt and bu-bilgisayar.txt all go into this hidden Sistem folder,
            // so it must exist before those writes.
            string sistem = Path.Combine(hedef, "Sistem"); DirectoryInfo di = Directory.CreateDirectory(sistem); di.Attributes |= FileAttributes.Hidden;
            // Paket içinde ObmeRex.exe varsa onunla kur; değilse gömülü varsayılanla.
            string yaninda = YanindakiProgram(here);
            // Comparing full paths stops the exe from being copied onto itself when the installer
            // runs from the target folder; that exe is then kept as it is.
            if (yaninda != null && !string.Equals(Path.GetFullPath(yaninda), Path.GetFullPath(exe), StringComparison.OrdinalIgnoreCase) && !string.Equals(Path.GetFullPath(yaninda), Path.GetFullPath(exeEski), StringComparison.OrdinalIgnoreCase))
            { File.Copy(yaninda, exe, true); File.SetLastWriteTimeUtc(exe, File.GetLastWriteTimeUtc(yaninda)); }
            else if (yaninda == null) { using (Stream kaynak = Res("ObmeRex.exe")) using (FileStream cikti = File.Create(exe)) kaynak.CopyTo(cikti); }
            // Eski Veresiye Defteri sürümündeki exe adı kalmışsa kaldır
            if (BizimExe(exeEski)) { try { File.Delete(exeEski); } catch { } }
            // The icon is rewritten on every install and then referenced by both shortcuts.
            string ico = Path.Combine(sistem, "obmerex.ico");
            using (Stream kaynak = Res("obmerex.ico")) using (FileStream cikti = File.Create(ico)) kaynak.CopyTo(cikti);
            // An icon left in the install folder itself is removed, since the icon now lives under
            // Sistem.
            if (File.Exists(Path.Combine(hedef, "obmerex.ico"))) { try { File.Delete(Path.Combine(hedef, "obmerex.ico")); } catch { } }
            if (ortak.Length > 0)
            {
                Directory.CreateDirectory(ortak);
                // The file holds only the shared folder path, written as UTF-8 without a byte
                // order mark.
                File.WriteAllText(Path.Combine(sistem, "veri-yeri.txt"), ortak, new UTF8Encoding(false));
            }
            if (cHome.Checked)
                File.WriteAllText(Path.Combine(sistem, "bu-bilgisayar.txt"), "# Bu dosya yalnızca bu bilgisayarın ayarlarıdır (1 = açık, 0 = kapalı)\r\notomatikwhatsapp=0\r\nmedula=0\r\nbotanikkarti=0\r\n", new UTF8Encoding(false));
            if (cDesk.Checked)
                Shortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ObmeRex.lnk"), exe, hedef, ico);
            // The Start menu shortcut is always created, whatever the desktop checkbox says.
            string smLink = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ObmeRex.lnk");
            Shortcut(smLink, exe, hedef, ico);
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
            {
                string cur = k.GetValue(RunAdi) as string;
                // The legacy Run name is reused if it is absent, points at our exe, or points at a
                // missing path containing "obmerex". If it belongs to another program, the new
                // name is used so that entry is left alone.
                bool eski = cur == null || BizimExe(RunExe(cur)) || (!File.Exists(RunExe(cur)) && RunExe(cur).ToLowerInvariant().Contains("obmerex"));
                string ad = eski ? RunAdi : RunAdiYeni;
                // The quoted form lets RunExe read the path back even when it has spaces. When
                // autostart is off, only the chosen name is removed, and only if present, since
                // DeleteValue throws on a missing value.
                if (cAuto.Checked) k.SetValue(ad, "\"" + exe + "\" /tray"); else if (k.GetValue(ad) != null) k.DeleteValue(ad);
            }
            MessageBox.Show(this, "✔ ObmeRex kuruldu.\n\nKlasör: " + hedef + (ortak.Length > 0 ? "\nOrtak klasör: " + ortak + "\n\nİlk açılışta eczanedeki açılış şifreniz bir kez sorulacak." : "") + "\n\nProgram şimdi açılıyor.", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The program starts with the install folder as its working folder; closing this form
            // then ends the installer, because it is the Application.Run form.
            Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = hedef });
            Close();
        }
        catch (UnauthorizedAccessException) { MessageBox.Show(this, "Bu klasöre yazma izni yok:\n" + hedef + "\n\n\"Değiştir...\" ile başka bir klasör seçip tekrar Kur'a basın.", Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        catch (Exception ex) { MessageBox.Show(this, "Kurulum tamamlanamadı:\n" + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error); }
    }

    /// <summary>
    /// Builds a .lnk through the shell link COM object and saves it via IPersistFile; any failure
    /// is swallowed, so a missing shortcut never stops the install.
    /// </summary>
    static void Shortcut(string lnk, string target, string dir, string ico)
    {
        try
        {
            IShellLinkW l = (IShellLinkW)new ShellLinkObj();
            l.SetPath(target);
            l.SetWorkingDirectory(dir);
            l.SetIconLocation(ico, 0);
            l.SetDescription("ObmeRex - Eczane takip sistemi");
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)l).Save(lnk, true);
        }
        catch { }
    }

    /// <summary>
    /// Methods must stay in exactly this order, because COM calls go by slot position; reordering
    /// or removing one would call the wrong method.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder f, int cch, IntPtr fd, int flags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name, int cch);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder dir, int cch);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder args, int cch);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path, int cch, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string rel, int reserved);
        void Resolve(IntPtr hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>
    /// The name must match the manifest resource name exactly; an unknown name returns null, which
    /// makes the caller throw.
    /// </summary>
    static Stream Res(string name) { return Assembly.GetExecutingAssembly().GetManifestResourceStream(name); }
}
