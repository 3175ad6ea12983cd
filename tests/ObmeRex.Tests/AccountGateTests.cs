using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

// Açılıştaki hesap kapısı (Program.AccountGate, Main'in çağırdığı gibi) ve deneme süresi (Lic.Evaluate).
// Pencereler modaldır: insan yerine bir zamanlayıcı doldurup düğmeye basar.
public class AccountGateTests
{
    const string User = "eczane@example.com", Right = "1234", WrongError = "Kullanıcı adı ya da şifre yanlış.";
    bool online = true;
    int logins;

    // Hesap.TestPost yerine: tek hesaplı sunucu; ağ yoksa null (Hesap bunu bağlantı hatası sayar).
    Dictionary<string, object> Server(string path, Dictionary<string, object> body)
    {
        if (!online) return null;
        Assert.Equal("/api/giris", path);
        logins++;
        if ((string)body["u"] == User && (string)body["p"] == Right)
            return new Dictionary<string, object> { { "ok", true }, { "eczane", "Test Eczanesi" }, { "jeton", "j1" } };
        return new Dictionary<string, object> { { "ok", false }, { "kod", "yanlis" }, { "hata", WrongError } };
    }

    Program.Gate Gate(params Func<Form, bool>[] steps)
    {
        Hesap.TestPost = Server;
        try { return Drive(() => Program.AccountGate(false, false), steps); }
        finally { Hesap.TestPost = null; }
    }

    // Each tick hands the topmost visible window to the current step; a step returns true when done.
    // After 30 s every window is cancelled so a stuck dialog fails the test instead of hanging it.
    static T Drive<T>(Func<T> run, Func<Form, bool>[] steps)
    {
        int i = 0;
        var clock = Stopwatch.StartNew();
        using (var timer = new Timer { Interval = 150 })
        {
            timer.Tick += delegate
            {
                // A tray balloon (Mono shows it as a form) is not one of the run's windows.
                var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name != "BalloonWindow");
                if (top == null) return;
                if (clock.Elapsed.TotalSeconds > 30) { top.BeginInvoke((Action)(() => top.DialogResult = DialogResult.Cancel)); return; }
                if (i < steps.Length && steps[i](top)) i++;
            };
            timer.Start();
            T r = run();
            timer.Stop();
            Assert.Equal(steps.Length, i);
            return r;
        }
    }

    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

    static bool Login(Form f, string user, string pw)
    {
        if (!(f is AccountLoginDialog)) return false;
        var boxes = All(f).OfType<TextBox>().ToList();
        boxes.First(b => !b.UseSystemPasswordChar).Text = user;
        boxes.First(b => b.UseSystemPasswordChar).Text = pw;
        var go = All(f).OfType<Button>().First(b => b.Text == "Giriş");
        // Posted, so the tick returns before the sign-in (and any message box it opens) runs.
        f.BeginInvoke((Action)go.PerformClick);
        return true;
    }

    static string Shown(Form f) { return string.Join("\n", All(f).OfType<Label>().Where(l => l.Visible).Select(l => l.Text)); }

    [Fact]
    public void RightPasswordOpens()
    {
        Hesap.SignOut();
        var gate = Gate(f => Login(f, User, Right));
        Assert.NotNull(gate);
        Assert.Equal(Right, gate.AccountPw);
        Assert.Equal(User, Hesap.Session.user);
    }

    [Fact]
    public void WrongPasswordAsksAgainWithServerError()
    {
        Hesap.SignOut();
        AccountLoginDialog first = null;
        string seen = null;
        var gate = Gate(
            f => { first = f as AccountLoginDialog; return Login(f, User, "9999"); },
            f => { if (f != first || !Shown(f).Contains(WrongError)) return false; seen = Shown(f); return Login(f, User, Right); });
        Assert.Contains(WrongError, seen);
        Assert.Equal(2, logins);
        Assert.NotNull(gate);
        Assert.Equal(Right, gate.AccountPw);
    }

    // A Begin again right after End (the next sign-in try) must not leave the first welcome window open.
    [Fact]
    public void WelcomeEndClosesEveryWindowBeginOpened()
    {
        Welcome.Begin(System.Drawing.Rectangle.Empty);
        Welcome.End(false);
        Welcome.Begin(System.Drawing.Rectangle.Empty);
        System.Threading.Thread.Sleep(1500);
        Welcome.End(false);
        System.Threading.Thread.Sleep(1500);
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => All(f).Any(c => c.Text == "ObmeRex açılıyor…"));
    }

    [DllImport("libX11")] static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11")] static extern int XSetInputFocus(IntPtr display, IntPtr window, int revertTo, IntPtr time);
    [DllImport("libX11")] static extern int XFlush(IntPtr display);

    // The sign-in dialog has the input focus (as a window manager gives it; Mono then ignores the
    // close of other forms): End must still take the welcome window away.
    [Fact]
    public void WelcomeEndClosesWindowWhileAModalDialogIsActive()
    {
        Form active = null;
        bool open = true;
        var dialog = new Form { Text = "Giriş" };
        using (var timer = new Timer { Interval = 200 })
        {
            int tick = 0;
            timer.Tick += delegate
            {
                tick++;
                if (tick == 1) { var x = XOpenDisplay(IntPtr.Zero); XSetInputFocus(x, dialog.Handle, 1, IntPtr.Zero); XFlush(x); }
                if (tick == 3) Welcome.Begin(System.Drawing.Rectangle.Empty);
                if (tick == 10) { active = Form.ActiveForm; Welcome.End(false); }
                if (tick == 20)
                {
                    open = Application.OpenForms.Cast<Form>().Any(f => All(f).Any(c => c.Text == "ObmeRex açılıyor…"));
                    timer.Stop();
                    dialog.Close();
                }
            };
            dialog.Shown += delegate { timer.Start(); };
            dialog.ShowDialog();
        }
        Assert.Same(dialog, active);
        Assert.False(open);
    }

    [Fact]
    public void NoNetworkWithinGraceStillOpens()
    {
        Hesap.SignOut();
        Hesap.TestPost = Server;
        try { Assert.True(Hesap.Login(User, Right).Ok); } finally { Hesap.TestPost = null; }   // son çevrimiçi giriş: az önce
        online = false;
        string note = null;
        var gate = Gate(
            f => Login(f, User, Right),
            f => { if (f is AccountLoginDialog) return false; note = Shown(f); f.BeginInvoke((Action)(() => f.DialogResult = DialogResult.OK)); return true; });
        Assert.NotNull(gate);
        Assert.Equal(Right, gate.AccountPw);
        Assert.Contains("internetsiz giriş", note);
    }

    // Lic keeps the earliest trial start in the current user's registry (Mono: $HOME/.mono/registry),
    // and Mono reads HOME once per process; so this runs in a child process with its own HOME.
    [Fact]
    public void TrialBegun31DaysAgoIsExpiredAndReadOnly()
    {
        string home = Path.Combine(Path.GetTempPath(), "obmerex-lic-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        try
        {
            // CodeBase, not Location: the runner may load a shadow copy that has no ObmeRex.dll beside it.
            string dll = new Uri(typeof(AccountGateTests).Assembly.CodeBase).LocalPath;
            var psi = new ProcessStartInfo("csharp",
                "-e \"print(System.Reflection.Assembly.LoadFrom(\\\"" + dll + "\\\").GetType(\\\"AccountGateTests\\\").GetMethod(\\\"TrialChild\\\").Invoke(null, null));\"")
                { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.EnvironmentVariables["HOME"] = home;
            using (var p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.Equal("Expired True", output.Trim());
            }
            // The trial start went to the child's registry, not to this machine's.
            Assert.True(Directory.Exists(Path.Combine(home, ".mono", "registry")));
        }
        finally { try { Directory.Delete(home, true); } catch { } }
    }

    // Runs in the child process started above.
    public static string TrialChild()
    {
        var s = new Settings { trialStart = DateTime.Today.AddDays(-31).ToString("yyyy-MM-dd") };
        bool changed;
        var st = Lic.Evaluate(s, out changed);
        return st.Mode + " " + Lic.ReadOnly;
    }
}
