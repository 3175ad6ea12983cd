/*
 * Sends the program's MessageBox.Show calls to a themed dialog and falls back to the system
 * message box if that dialog fails. It first picks a usable owner window. ThemedMessage builds the
 * glyph, the message text and the button row, and maps the default and cancel buttons.
 * NewPasswordDialog checks a new password typed twice. Acilis merges startup notifications into
 * one summary. Elevation finds processes that may host the page and checks whether they run with
 * higher rights than this one, and can restart the program elevated.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Media;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

// Uygulamadaki MessageBox.Show çağrıları temalı ThemedMessage kutusuna yönlenir.
static class MessageBox
{
    /// <summary>
    /// Every short overload forwards to the six-argument Show. Defaults are a null owner, an empty
    /// caption, OK, no icon and the first default button.
    /// </summary>
    public static DialogResult Show(string text) { return Show(null, text, "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
    public static DialogResult Show(string text, string caption) { return Show(null, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
    public static DialogResult Show(string text, string caption, MessageBoxButtons b) { return Show(null, text, caption, b, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
    public static DialogResult Show(string text, string caption, MessageBoxButtons b, MessageBoxIcon i) { return Show(null, text, caption, b, i, MessageBoxDefaultButton.Button1); }
    public static DialogResult Show(string text, string caption, MessageBoxButtons b, MessageBoxIcon i, MessageBoxDefaultButton d) { return Show(null, text, caption, b, i, d); }
    // Sahipli aşırı yüklemeler.
    public static DialogResult Show(IWin32Window o, string text) { return Show(o, text, "", MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
    /// <summary>
    /// These owner overloads fill the same defaults but keep the given owner.
    /// </summary>
    public static DialogResult Show(IWin32Window o, string text, string caption) { return Show(o, text, caption, MessageBoxButtons.OK, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
    public static DialogResult Show(IWin32Window o, string text, string caption, MessageBoxButtons b) { return Show(o, text, caption, b, MessageBoxIcon.None, MessageBoxDefaultButton.Button1); }
    public static DialogResult Show(IWin32Window o, string text, string caption, MessageBoxButtons b, MessageBoxIcon i) { return Show(o, text, caption, b, i, MessageBoxDefaultButton.Button1); }

    /// <summary>
    /// Null text or caption becomes an empty string. Any exception, from the constructor or from
    /// ShowDialog, is logged and the stock message box is shown with the original arguments, so the
    /// caller still gets a DialogResult.
    /// </summary>
    public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton def)
    {
        // Temalı kutu açılamazsa sistemin kutusuna düşülür.
        try
        {
            using (var dlg = new ThemedMessage(text ?? "", caption ?? "", buttons, icon, def))
            {
                owner = PickOwner(owner);
                // With no owner, CenterParent has nothing to centre on. The dialog switches to
                // CenterScreen and a taskbar button so it stays visible.
                if (owner == null) { dlg.ShowInTaskbar = true; dlg.StartPosition = FormStartPosition.CenterScreen; }
                return owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
            }
        }
        catch (Exception ex) { Log.Error("Uyarı kutusu", ex); return System.Windows.Forms.MessageBox.Show(text, caption, buttons, icon, def); }
    }

    // Sahip seçimi: geçerli, görünür, küçültülmemiş, kenarlıklı bir form; yoksa kutu sahipsiz açılır.
    public static IWin32Window PickOwner(IWin32Window owner)
    {
        // A null owner stays null, so the caller opens the dialog unowned.
        if (owner == null) return null;
        var c = owner as Control; if (c == null) return owner; // Control olmayan sahip olduğu gibi kalır
        Func<Form, bool> uygun = (f => f != null && !f.IsDisposed && f.Visible
            && f.WindowState != FormWindowState.Minimized && f.FormBorderStyle != FormBorderStyle.None);
        // FindForm gives the form that contains a control; the "as Form" fallback covers the case
        // where the control is itself a form. A disposed control gives null.
        var top = c.IsDisposed ? null : (c.FindForm() ?? c as Form);
        while (top != null && top.Owner != null && !uygun(top)) top = top.Owner;
        if (uygun(top)) return top;
        // Fallback order is the active form, then the newest open form that passes the test,
        // because the list is reversed. If none passes, null is returned.
        var a = Form.ActiveForm;
        if (uygun(a)) return a;
        // Açık formlardan uygun olan en sonuncusu.
        return Application.OpenForms.Cast<Form>().Reverse().FirstOrDefault(uygun);
    }

}

// Temaya uyan ileti kutusu.
class ThemedMessage : Form
{
    /// <summary>
    /// Theme.Init runs before any property is set, and Theme.Apply runs after the form's own
    /// properties are set but before child controls are added.
    /// </summary>
    public ThemedMessage(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon, MessageBoxDefaultButton def)
    {
        Theme.Init();
        Text = caption.Length > 0 ? caption : "ObmeRex";
        // The font never goes below 10 points. If U.FontSize is 9, Math.Max gives 10.
        Font = new System.Drawing.Font(U.FontName, Math.Max(10f, U.FontSize));
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        // KeyPreview lets the form's KeyDown see Ctrl+C even when a button has focus.
        KeyPreview = true;
        // The form sizes itself to the layout panel, so the dialog grows with long text.
        AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        // If the icon cannot be extracted, the form keeps its default icon.
        try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Theme.Apply(this);

        // Simge: glif + renk.
        string g = ""; Color gc = Theme.Text;
        // Error, Stop, Warning and Information share values with Hand, Exclamation and Asterisk,
        // so they reach the same cases. None leaves g empty, and no glyph label is added.
        switch (icon)
        {
            case MessageBoxIcon.Hand: g = "✖"; gc = U.Red; break;
            case MessageBoxIcon.Exclamation: g = "⚠"; gc = Theme.Dark ? Color.FromArgb(255, 190, 90) : Color.FromArgb(200, 120, 0); break;
            case MessageBoxIcon.Question: g = "?"; gc = U.Accent; break;
            case MessageBoxIcon.Asterisk: g = "ℹ"; gc = U.Accent; break;
        }

        // Column 0 holds the glyph and column 1 the message. Row 1 holds the button row across
        // both columns.
        var lay = new TableLayoutPanel { AutoSize = true, ColumnCount = 2, Padding = new Padding(U.P(18), U.P(16), U.P(18), U.P(10)) };
        if (g.Length > 0)
            lay.Controls.Add(new Label { Text = g, ForeColor = gc, Font = new System.Drawing.Font(U.FontName, 20, FontStyle.Bold), AutoSize = true, Margin = new Padding(0, 0, U.P(12), 0) }, 0, 0);

        // A maximum width with zero height makes the label wrap long text at that width and grow
        // downward.
        var msg = new Label { Text = text, AutoSize = true, MaximumSize = new Size(U.P(520), 0), Margin = new Padding(0, U.P(4), 0, U.P(8)) };
        lay.Controls.Add(msg, g.Length > 0 ? 1 : 0, 0);
        // Without a glyph, the message starts in column 0 and spans both columns.
        if (g.Length == 0) lay.SetColumnSpan(msg, 2);

        var btnRow = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, U.P(10), 0, 0) };
        var opts = new List<KeyValuePair<string, DialogResult>>();
        // OK and any value not listed fall to the default, which gives a single OK button.
        switch (buttons)
        {
            case MessageBoxButtons.OKCancel: opts.Add(Kv("Tamam", DialogResult.OK)); opts.Add(Kv("Vazgeç", DialogResult.Cancel)); break;
            case MessageBoxButtons.YesNo: opts.Add(Kv("Evet", DialogResult.Yes)); opts.Add(Kv("Hayır", DialogResult.No)); break;
            case MessageBoxButtons.YesNoCancel: opts.Add(Kv("Evet", DialogResult.Yes)); opts.Add(Kv("Hayır", DialogResult.No)); opts.Add(Kv("Vazgeç", DialogResult.Cancel)); break;
            case MessageBoxButtons.RetryCancel: opts.Add(Kv("Tekrar dene", DialogResult.Retry)); opts.Add(Kv("Vazgeç", DialogResult.Cancel)); break;
            case MessageBoxButtons.AbortRetryIgnore: opts.Add(Kv("Durdur", DialogResult.Abort)); opts.Add(Kv("Tekrar dene", DialogResult.Retry)); opts.Add(Kv("Yoksay", DialogResult.Ignore)); break;
            default: opts.Add(Kv("Tamam", DialogResult.OK)); break;
        }
        // Button2 maps to 1, Button3 to 2, anything else to 0. An index beyond the button count is
        // reset, so Button3 with YesNo selects the first button.
        var defIdx = def == MessageBoxDefaultButton.Button2 ? 1 : def == MessageBoxDefaultButton.Button3 ? 2 : 0;
        if (defIdx >= opts.Count) defIdx = 0;
        var btns = new List<Button>();
        for (int k = 0; k < opts.Count; k++)
        {
            // Only the first option gets the accent colour. Each button's DialogResult closes the
            // modal dialog with that result.
            var b = U.Btn(opts[k].Key, k == 0 ? U.Accent : (Color?)null);
            b.DialogResult = opts[k].Value;
            b.MinimumSize = new Size(U.P(96), U.P(32));
            btns.Add(b);
        }
        // Sağdan sola akışta ilk düğme solda kalsın diye ters sırayla eklenir.
        foreach (var b in btns.AsEnumerable().Reverse()) btnRow.Controls.Add(b);
        // The button row sits in row 1 across both columns and fills it, so the right-to-left flow
        // lines the buttons up on the right.
        lay.Controls.Add(btnRow, 0, 1); lay.SetColumnSpan(btnRow, 2);

        Controls.Add(lay);
        // Enter clicks the default button.
        AcceptButton = btns[defIdx];
        // Escape targets the first Cancel or No button. For YesNoCancel that is No at index 1.
        // AbortRetryIgnore has neither, so Escape does nothing there. A lone OK button also
        // answers Escape.
        int cxIdx = opts.FindIndex(x => x.Value == DialogResult.Cancel || x.Value == DialogResult.No);
        CancelButton = (cxIdx >= 0) ? btns[cxIdx] : (opts.Count == 1 ? btns[0] : null);
        // Focus is set on Shown because controls cannot take focus before the form is visible.
        Shown += delegate { btns[defIdx].Focus(); };

        // Ctrl+C = ileti panoya
        KeyDown += delegate(object s, KeyEventArgs e)
        {
            // Copies the caption, a blank line and the text. A clipboard failure, for example
            // while another program holds it, is ignored.
            if (e.Control && e.KeyCode == Keys.C) { try { Clipboard.SetText(caption + "\r\n\r\n" + text); } catch { } }
        };

        // The sound plays while the dialog is being built, before it appears, and only for Hand
        // and Exclamation (and their aliases).
        if (icon == MessageBoxIcon.Hand) SystemSounds.Hand.Play();
        else if (icon == MessageBoxIcon.Exclamation) SystemSounds.Exclamation.Play();
    }

    private static KeyValuePair<string, DialogResult> Kv(string t, DialogResult r) { return new KeyValuePair<string, DialogResult>(t, r); }
}

// Kurtarma anahtarıyla girişten sonra yeni açılış şifresi (iki kez yazılır).
class NewPasswordDialog : DialogBase
{
    /// <summary>
    /// Both boxes are created in the constructor through Field and hide their characters.
    /// </summary>
    private TextBox t1, t2;
    /// <summary>
    /// Pw returns the first box as typed. It does not depend on how the dialog closed.
    /// </summary>
    public string Pw { get { return t1.Text; } }
    public NewPasswordDialog() : base("Yeni açılış şifresi", 1)
    {
        Note("Kurtarma anahtarıyla girdiniz. Lütfen yeni bir açılış şifresi belirleyin.\nEski kurtarma anahtarı da geçersiz olur; Sistem durumu penceresinden yenisini yazdırın.");
        t1 = Field<TextBox>("Yeni şifre", new TextBox { UseSystemPasswordChar = true });
        t2 = Field<TextBox>("Yeni şifre tekrar", new TextBox { UseSystemPasswordChar = true });
        var ok = AddButtons("Kaydet");
        // The checks run in order, so only one message appears. Setting DialogResult to None keeps
        // the form open after a rejected entry.
        ok.Click += delegate
        {
            // Length is checked first, so a 3-character password is rejected even when both boxes
            // match.
            if (t1.Text.Length < 4) { MessageBox.Show(this, "Şifre en az 4 karakter olmalı.", Text); DialogResult = DialogResult.None; return; }
            if (t1.Text != t2.Text) { MessageBox.Show(this, "Şifreler birbirini tutmuyor.", Text); DialogResult = DialogResult.None; return; }
        };
    }
}

// Açılışta çıkan bildirimler tek özet halinde toplanır.
static class Acilis
{
    public const int SureMs = 15000;

    /// <summary>
    /// One notification: display time in milliseconds, title, body, a tag and a tray icon.
    /// </summary>
    public class Bildirim { public int Ms; public string Baslik, Yazi, Etiket; public ToolTipIcon Simge; }

    // Aynı başlıktan gelenlerin yalnız sonuncusu kalır; pano ekrandaysa orada zaten
    // görünen başlıklar atlanır. Birden çok bildirim kalırsa tek bir özet döner.
    public static Bildirim Ozet(List<Bildirim> l, bool panoEkranda)
    {
        // The Panoda filter applies only when panoEkranda is true. GroupBy keeps groups in
        // first-seen order, and Last takes the latest entry per title. Example: [A, B, A2] becomes
        // [A2, B]. A null title never matches Panoda.
        var son = l.Where(b => !panoEkranda || !Panoda.Contains(b.Baslik))
                   .GroupBy(b => b.Baslik).Select(g => g.Last()).ToList();
        // An empty result gives null. A single remaining notification is returned unchanged.
        if (son.Count <= 1) return son.FirstOrDefault();
        // Leading characters that are neither letters nor digits, such as symbols or spaces, are
        // stripped from each title before joining.
        var ozet = string.Join(" · ", son.Select(b => Regex.Replace(b.Baslik ?? "", @"^[^\p{L}\p{N}]+", "")));
        // Text over 200 characters is cut to 198 and an ellipsis is added, giving 199 characters.
        if (ozet.Length > 200) ozet = ozet.Substring(0, 198) + "…";
        // The summary shows for 12000 ms and its title is the count. It gets the warning icon if
        // any remaining notification had one.
        return new Bildirim { Ms = 12000, Baslik = son.Count + " bildirim", Yazi = ozet + "\nAyrıntı için tıklayın.", Etiket = "ozet",
            Simge = son.Any(b => b.Simge == ToolTipIcon.Warning) ? ToolTipIcon.Warning : ToolTipIcon.Info };
    }

    // Saf: açılışta hatırlatma penceresi açılsın mı.
    public static bool HatirlatmaAc(Settings s, bool gorunur, bool acilVar)
        => s.remOnStart && gorunur && acilVar;

    // Hoşgeldin kutusu yalnız tur adımı yoksa gösterilir.
    public static bool HosgeldinKutusu(string[] adimlar) => adimlar.Contains("hosgeldin") && !adimlar.Contains("tur");

    // Panoda zaten gösterilen başlıklar.
    static readonly string[] Panoda = { "💊 İlaç hatırlatması", "⏳ Miad uyarısı", "⚠ Bilgisayar dışında yedek yok", "⚠ Otomasyon / Medula okunamıyor" };
}

// ObmeRex yönetici olarak çalışmazken Medula sayfasını barındıran program yönetici olarak
// açılmışsa Windows o sayfanın okunmasına izin vermez; bu durum burada tespit edilir.
static class Elevation
{
    /// <summary>
    /// Win32 imports for the process token, window enumeration and class-name lookups used below.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] static extern bool CloseHandle(IntPtr h);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr proc, uint access, out IntPtr token);
    [DllImport("advapi32.dll", SetLastError = true)] static extern bool GetTokenInformation(IntPtr token, int cls, out int info, int len, out int ret);
    [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc f, IntPtr l);
    [DllImport("user32.dll")] static extern bool EnumChildWindows(IntPtr p, EnumProc f, IntPtr l);
    [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] static extern int GetWindowThreadProcessId(IntPtr h, out int pid);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassName(IntPtr h, System.Text.StringBuilder s, int n);
    delegate bool EnumProc(IntPtr h, IntPtr l);

    /// <summary>
    /// These are the limited-information process access right and the token query right, enough to
    /// read elevation without full access.
    /// </summary>
    const uint QueryLimited = 0x1000, TokenQuery = 8;
    const int TokenElevation = 20; // TOKEN_INFORMATION_CLASS.TokenElevation

    /// <summary>
    /// Cached elevation of this process; it stays null until Self is first read.
    /// </summary>
    static bool? self;

    // Bu süreç yönetici olarak çalışıyor mu?
    public static bool Self
    {
        // Computed once, then reused for the life of the process.
        get { if (self == null) self = IsElevated(Process.GetCurrentProcess().Id); return self.Value; }
    }

    /// <summary>
    /// Returns false if the process cannot be opened, for example because it has exited. It reads
    /// the elevation value as a 4-byte int: nonzero means elevated, and a failed query gives false.
    /// Both handles are closed in finally blocks.
    /// </summary>
    public static bool IsElevated(int pid)
    {
        IntPtr h = OpenProcess(QueryLimited, false, pid);
        if (h == IntPtr.Zero) return false;
        try
        {
            IntPtr tok;
            if (!OpenProcessToken(h, TokenQuery, out tok)) return true; // belirteci açılamıyorsa yönetici sayılır
            try
            {
                int elev, ret;
                return GetTokenInformation(tok, TokenElevation, out elev, 4, out ret) && elev != 0;
            }
            finally { CloseHandle(tok); }
        }
        finally { CloseHandle(h); }
    }

    // pid'li süreç bu süreçten daha yüksek yetkiyle mi çalışıyor?
    public static bool IsHigher(int pid)
    {
        // An elevated process has nothing above it, and this process is never higher than itself.
        if (Self) return false;
        if (pid == Process.GetCurrentProcess().Id) return false;
        return IsElevated(pid);
    }

    // Medula sayfasını barındırabilecek süreçler (PID → ad):
    // "Internet Explorer_Server" sınıflı pencereleri olanlar ve adı "Botanik" ile başlayanlar.
    public static List<KeyValuePair<int, string>> MedulaHosts()
    {
        // The set removes duplicates when one process owns several matching windows.
        var pids = new HashSet<int>();
        EnumProc childOne = delegate(IntPtr c, IntPtr l)
        {
            var sb = new System.Text.StringBuilder(64);
            // The class name is read into a 64-character buffer and compared exactly.
            GetClassName(c, sb, 64);
            if (sb.ToString() == "Internet Explorer_Server") { int pid; GetWindowThreadProcessId(c, out pid); pids.Add(pid); }
            return true;
        };
        EnumProc top = delegate(IntPtr h, IntPtr l)
        {
            // Only visible top-level windows are searched, but EnumChildWindows also walks their
            // nested descendants.
            if (IsWindowVisible(h)) EnumChildWindows(h, childOne, IntPtr.Zero);
            return true;
        };
        EnumWindows(top, IntPtr.Zero);
        GC.KeepAlive(childOne); GC.KeepAlive(top); // geri çağrılar sürerken delegeler toplanmasın
        // Adı "Botanik" ile başlayan süreçler de (IE penceresi olmasa bile)
        foreach (var pr in Process.GetProcesses())
        {
            // Reading ProcessName can throw for a process that has exited or is protected, so that
            // process is skipped.
            try { if (pr.ProcessName.StartsWith("Botanik", StringComparison.OrdinalIgnoreCase)) pids.Add(pr.Id); }
            catch { }
        }
        int me = Process.GetCurrentProcess().Id;
        var list = new List<KeyValuePair<int, string>>();
        foreach (int pid in pids)
        {
            // This process is left out. A pid whose process is gone by now is dropped when its
            // name lookup fails.
            if (pid == me) continue;
            string nm = "";
            try { nm = Process.GetProcessById(pid).ProcessName; } catch { continue; }
            list.Add(new KeyValuePair<int, string>(pid, nm));
        }
        return list;
    }

    // Saf: bu süreç yöneticiyse boş liste; değilse daha yüksek yetkili süreçlerin adları.
    public static List<string> BlockedNames(bool selfElevated, List<KeyValuePair<int, string>> hosts, Func<int, bool> higher)
    {
        // higher is passed in, so this method makes no process queries of its own. Names are
        // deduplicated case-insensitively, keeping the first casing seen.
        if (selfElevated) return new List<string>();
        return hosts.Where(h => higher(h.Key)).Select(h => h.Value).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    // Kullanıcıya gösterilen açıklama.
    public static string Message(List<string> names)
    {
        // Names are joined with commas. An empty list still gives the fixed explanation, with no
        // leading name.
        return string.Join(", ", names) + " yönetici olarak çalışıyor, ObmeRex ise çalışmıyor. "
         + "Windows bu durumda ObmeRex'un o programdaki Medula sayfasını, hasta adını ve tutarı okumasına izin vermez "
         + "(ilaç hatırlatmaları, uyarı notu, renklendirme ve \"Borca yaz\" çalışmaz).\n\n"
         + "Çözüm: ObmeRex'u da yönetici olarak açmak.";
    }

    // Yönetici olarak yeniden başlatır; UAC reddedilirse ya da başlatılamazsa false.
    public static bool RestartElevated(string args)
    {
        try
        {
            // The runas verb with shell execute asks Windows for elevation and passes the same
            // arguments. True means only that the new process started; this process keeps running.
            var psi = new ProcessStartInfo(Application.ExecutablePath, args) { Verb = "runas", UseShellExecute = true };
            Process.Start(psi);
            return true;
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            // Other native error codes are logged. Exceptions that are not Win32Exception
            // propagate to the caller.
            if (ex.NativeErrorCode != 1223) Log.Error("Yönetici olarak başlatma", ex); // 1223 = UAC red
            return false;
        }
    }
}
