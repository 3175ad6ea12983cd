/*
 * Two pairing dialogs, one for each side. EslesmeAnaForm readies the main computer, using either
 * the shared-folder plan or, when a bagBaslat callback is given, the firewall and data-sharing
 * connection. It then runs an EslesmeSunucu that offers a code renewed every ten minutes and
 * passes the paired machine back to the UI thread. EslesmeIkinciForm broadcasts on port 47811 to
 * find a host and takes the first reply. It sends the typed code either through PairBag, which
 * yields a BagAna, or through Pair followed by Connect, which yields a UNC path. Both forms run
 * slow work on a background thread while the UI thread polls it with Application.DoEvents, so
 * clicks and closing stay live during the wait.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

/// <summary>İkinci bilgisayar kurulum arayüzü.</summary>
class EslesmeAnaForm : Form
{
    readonly Label lStep, lCode, lHint, lStatus;
    readonly Button bNew, bClose;
    EslesmeSunucu srv;
    /// <summary>
    /// Current pairing code; FreshCode hands each new value to srv.NewCode so the shown code and
    /// the accepted code stay the same.
    /// </summary>
    string code;
    /// <summary>
    /// Deadline of the current code; Tick compares against it once a second and renews the code
    /// when it has passed.
    /// </summary>
    DateTime expires;
    readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 1000 };
    /// <summary>
    /// Set by OnPaired; once it is non-null, Tick stops touching the hint text.
    /// </summary>
    public string PairedMachine { get; private set; }

    /// <summary>
    /// With a null callback, Shown runs Prepare (the shared-folder setup) instead of PrepareBag.
    /// </summary>
    public EslesmeAnaForm() : this(null) { }

    // Veri paylaşımı sürümünde verilir; hata metni döner, başarıda null.
    readonly Func<string> bagBaslat;

    public EslesmeAnaForm(Func<string> bagBaslat)
    {
        this.bagBaslat = bagBaslat;
        Text = "İkinci bilgisayarı bağla";
        Font = new Font(U.FontName, 10.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(U.P(560), U.P(400));

        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U.P(24)) };
        body.Controls.Add(new Label { Text = "İkinci bilgisayarı bağla", Font = new Font(U.FontName, 15f, FontStyle.Bold), AutoSize = true });

        lStep = new Label { AutoSize = true, MaximumSize = new Size(U.P(500), 0), Margin = new Padding(0, U.P(8), 0, U.P(8)),
            Text = "Bu bilgisayar hazırlanıyor…" };
        lCode = new Label { AutoSize = true, Font = new Font("Consolas", 40f, FontStyle.Bold), ForeColor = U.Accent, Margin = new Padding(0, U.P(4), 0, U.P(4)), Text = "" };
        lHint = new Label { AutoSize = true, MaximumSize = new Size(U.P(500), 0), Text = "" };
        lStatus = new Label { AutoSize = true, MaximumSize = new Size(U.P(500), 0), Margin = new Padding(0, U.P(10), 0, 0), ForeColor = Theme.SubText };
        body.Controls.AddRange(new Control[] { lStep, lCode, lHint, lStatus });

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = U.P(58), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(16), U.P(10), U.P(16), U.P(10)) };
        bClose = U.Btn("Kapat"); bClose.Click += (s, e) => Close();
        bNew = U.Btn("Yeni kod"); bNew.Enabled = false; bNew.Click += (s, e) => FreshCode();
        bar.Controls.AddRange(new Control[] { bClose, bNew });

        Controls.Add(body); Controls.Add(bar);
        Theme.Apply(this);
        tick.Tick += (s, e) => Tick();
        // Setup starts on Shown rather than in the constructor, so the window is visible and can
        // own the MessageBox before the blocking wait loop begins.
        Shown += (s, e) => { if (bagBaslat != null) PrepareBag(); else Prepare(); };
        // srv stays null when setup failed or was cut short, hence the check before Dispose.
        FormClosed += (s, e) => { tick.Stop(); if (srv != null) srv.Dispose(); };
    }

    void Prepare()
    {
        // The question is only asked on a public network; both the network state and the user's
        // answer go into HostPlan.
        bool ortak = Eslestirme.NetworkIsPublic();
        bool ortakKarar = false;
        if (ortak)
            ortakKarar = MessageBox.Show(this,
                "Bu bilgisayarın ağı Windows'ta \"Ortak ağ\" (kafe, otel gibi) olarak işaretli. Bu durumda ikinci bilgisayar klasöre ulaşamaz.\n\n" +
                "Eczanenin kendi modemi / Wi-Fi'si ise \"Özel ağ\" yapalım mı?", "Ağ türü",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;

        string sifre;
        try
        {
            // If obtaining the password throws, setup stops before any host plan step runs.
            sifre = Eslestirme.PaylasimSifresi(AppFiles.Get("paylasim.dat"));
        }
        catch (Exception ex)
        {
            lStep.Text = "⚠ Paylaşım şifresi saklanamadı: " + ex.Message;
            Log.Error("Paylaşım şifresi", ex);
            return;
        }
        // PlanAyikla gets the full plan along with whether the ObmeRexPaylasim account and the
        // ObmeRexOrtak share at C:\ObmeRexOrtak already exist.
        var plan = Eslestirme.PlanAyikla(Eslestirme.HostPlan(@"C:\ObmeRexOrtak", "ObmeRexOrtak", "ObmeRexPaylasim",
            sifre, ortak, ortakKarar, Application.ExecutablePath), WinUser.Var("ObmeRexPaylasim"),
            Eslestirme.PaylasimVar("ObmeRexOrtak", @"C:\ObmeRexOrtak"));
        string err = null;
        // RunHostPlan runs off the UI thread, so each progress text is marshalled with
        // BeginInvoke; the empty catch ignores a failed invoke once the window is gone.
        var th = new Thread(() => err = Eslestirme.RunHostPlan(plan, s => { try { BeginInvoke(new Action(() => lStep.Text = s + "…")); } catch { } }))
        { IsBackground = true };
        UseWaitCursor = true; th.Start();
        // DoEvents keeps the form responsive but also lets the user close it mid-wait, which is
        // why IsDisposed is checked after the loop.
        while (th.IsAlive) { Application.DoEvents(); Thread.Sleep(50); }
        UseWaitCursor = false;
        // Closed during the wait: no pairing server is started, as nothing would release it.
        if (IsDisposed) return;

        if (err != null)
        {
            lStep.Text = "⚠ " + err + "\n\nPencereyi kapatıp tekrar deneyin. Olmazsa Ayarlar'daki elle kurulum adımlarını kullanın.";
            Log.Info("İkinci bilgisayar hazırlığı: " + err);
            return;
        }

        try
        {
            // The server holds the machine name, share name, account name and password as its
            // payload. Port 47811 matches the second form's discovery broadcast, and 47812 matches
            // that form's default pairing port.
            srv = new EslesmeSunucu(code = Eslestirme.NewCode(),
                new[] { Environment.MachineName, "ObmeRexOrtak", "ObmeRexPaylasim", sifre }, Environment.MachineName, 47811, 47812);
            // BeginInvoke makes OnPaired run on the UI thread; an invoke that fails after disposal
            // is ignored.
            srv.Paired += m => { try { BeginInvoke(new Action(() => OnPaired(m))); } catch { } };
            srv.Start();
        }
        catch (Exception ex)
        {
            lStep.Text = "⚠ Eşleştirme başlatılamadı: " + ex.Message;
            Log.Error("Eşleştirme sunucusu", ex);
            return;
        }

        lStep.Text = "✔ Bu bilgisayar hazır (" + Environment.MachineName + ").\n\nİkinci bilgisayarda ObmeRex'u açın → \"Ana bilgisayara bağlan\" → bu kodu yazın:";
        lCode.Text = Spaced(code);
        expires = DateTime.Now.AddMinutes(10);
        bNew.Enabled = true;
        tick.Start();
        // Calling Tick at once fills the countdown hint without waiting a second for the timer.
        Tick();
    }

    /// <summary>Veri paylaşımı sürümü: güvenlik duvarını hazırlar, bağlantıyı başlatır ve eşleştirme sunucusunu açar.</summary>
    void PrepareBag()
    {
        string uyari = null;
        // DuvarHazirla's result is used if non-null; otherwise DuvarEngeli is asked, given the
        // count from DuvarEngelSayisi. Any resulting text is shown later only as a status warning
        // and does not stop setup.
        var t = new Thread(() => uyari = Bag.DuvarHazirla(Application.ExecutablePath) ?? Bag.DuvarEngeli(Bag.DuvarEngelSayisi(Application.ExecutablePath)))
        { IsBackground = true };
        UseWaitCursor = true; t.Start();
        while (t.IsAlive) { Application.DoEvents(); Thread.Sleep(50); }
        UseWaitCursor = false;
        if (IsDisposed) return;

        // bagBaslat runs on the UI thread after the firewall wait; a null result means the
        // connection started.
        string err = bagBaslat();
        if (err != null) { lStep.Text = "⚠ Bağlantı başlatılamadı: " + err + "\n\nProgramı kapatıp açın ve tekrar deneyin."; return; }
        try
        {
            // No payload strings here. Instead, BagYukle passes its x[0] and x[1] to
            // Bag.YeniBilgisayar along with Bag.KayitDosya, Store.MachineId and
            // BagSunucu.VarsayilanPort.
            srv = new EslesmeSunucu(code = Eslestirme.NewCode(), new string[0],
                Environment.MachineName, 47811, 47812);
            srv.BagYukle = x => Bag.YeniBilgisayar(Bag.KayitDosya, Store.MachineId, x[0], x[1], BagSunucu.VarsayilanPort);
            srv.Paired += m => { try { BeginInvoke(new Action(() => OnPaired(m))); } catch { } };
            srv.Start();
        }
        catch (Exception ex)
        {
            lStep.Text = "⚠ Eşleştirme başlatılamadı: " + ex.Message;
            Log.Error("Eşleştirme sunucusu", ex);
            return;
        }
        lStep.Text = "✔ Bu bilgisayar hazır (" + Environment.MachineName + ").\n\nDiğer bilgisayarda ObmeRex'u açın → \"Ana bilgisayara bağlan\" → bu kodu yazın:";
        lCode.Text = Spaced(code);
        if (uyari != null) lStatus.Text = "⚠ " + uyari;
        expires = DateTime.Now.AddMinutes(10);
        bNew.Enabled = true; tick.Start(); Tick();
    }

    /// <summary>
    /// Inserts a space after the third character, e.g. "482913" becomes "482 913"; the input needs
    /// at least three characters.
    /// </summary>
    static string Spaced(string c) { return c.Substring(0, 3) + " " + c.Substring(3); }

    /// <summary>
    /// Does nothing until a server exists. It clears lStatus, which also removes any firewall
    /// warning set by PrepareBag.
    /// </summary>
    void FreshCode()
    {
        if (srv == null) return;
        code = Eslestirme.NewCode();
        srv.NewCode(code);
        lCode.Text = Spaced(code);
        expires = DateTime.Now.AddMinutes(10);
        lStatus.Text = "";
    }
    /// <summary>
    /// The burned-code check comes before the expiry check, so a code locked by wrong attempts is
    /// not silently replaced; the user must press Yeni kod.
    /// </summary>
    void Tick()
    {
        if (srv == null || PairedMachine != null) return;
        if (srv.CodeBurned) { lHint.Text = "Kod 3 kez yanlış yazıldı. \"Yeni kod\"a basın."; return; }
        TimeSpan left = expires - DateTime.Now;
        if (left <= TimeSpan.Zero) { FreshCode(); return; }
        // Example: 245 seconds left gives TotalMinutes 4.08, cast to 4, and Seconds 5, shown as
        // "4:05".
        lHint.Text = "Kod " + (int)left.TotalMinutes + ":" + left.Seconds.ToString("00") + " dakika geçerli. Pencere açık kalmalı.";
    }

    /// <summary>
    /// Stopping the timer and disabling Yeni kod freezes the code state; the server itself keeps
    /// running until FormClosed disposes it.
    /// </summary>
    void OnPaired(string machine)
    {
        PairedMachine = machine;
        tick.Stop();
        lStep.Text = "✔ " + machine + " bağlandı.";
        lCode.Text = "";
        lHint.Text = "İkinci bilgisayar şimdi kendini yeniden açacak ve bir kez eczane şifresini soracak. Bu pencereyi kapatabilirsiniz.";
        bNew.Enabled = false;
        Log.Info("İkinci bilgisayar bağlandı: " + machine);
    }
}

/// <summary>İkinci bilgisayar tarafı: kod yaz, ağın adresini ve gizli şifreyi al, klasöre bağlan.</summary>
class EslesmeIkinciForm : Form
{
    readonly Label lFound, lErr;
    readonly TextBox tCode;
    readonly Button bGo, bSearch;
    /// <summary>
    /// Null means no host has been chosen; Go refuses to pair until Search sets it.
    /// </summary>
    string hostIp;
    string hostName;
    /// <summary>
    /// Default pairing port, overwritten by Search from the reply; if that field does not parse,
    /// TryParse leaves it 0.
    /// </summary>
    int hostPort = 47812;
    /// <summary>
    /// True only when the reply has a fourth field equal to "BAG1"; it selects the PairBag branch
    /// in Go.
    /// </summary>
    bool hostBag;

    /// <summary>Veri paylaşımı bağlandıysa çağıran bunu okur; yoksa null kalır.</summary>
    public BagAna BagSonuc { get; private set; }

    /// <summary>Sonuç: [UNC, ad, HOSTIP] — bulunamazsa null.</summary>
    public string[] Result { get; private set; }

    public EslesmeIkinciForm()
    {
        Text = "Ana bilgisayara bağlan";
        Font = new Font(U.FontName, 10.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(U.P(540), U.P(360));

        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U.P(24)) };
        body.Controls.Add(new Label { Text = "Ana bilgisayara bağlan", Font = new Font(U.FontName, 15f, FontStyle.Bold), AutoSize = true });
        body.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(U.P(480), 0), Margin = new Padding(0, U.P(6), 0, U.P(8)),
            ForeColor = Theme.SubText,
            Text = "Ana bilgisayarda: Ayarlar → Eczanedeki 2. bilgisayar → \"➕ İkinci bilgisayarı bağla\". Ekranda çıkan 6 haneli kodu buraya yazın." });

        lFound = new Label { AutoSize = true, MaximumSize = new Size(U.P(480), 0), Font = new Font(U.FontName, 10.5f, FontStyle.Bold), Text = "Ana bilgisayar aranıyor…" };
        body.Controls.Add(lFound);

        body.Controls.Add(new Label { Text = "Kod", AutoSize = true, Margin = new Padding(0, U.P(12), 0, U.P(2)), Font = new Font(U.FontName, 9.5f, FontStyle.Bold) });
        tCode = new TextBox { Width = U.P(180), Font = new Font("Consolas", 22f, FontStyle.Bold), MaxLength = 7 };
        body.Controls.Add(tCode);

        lErr = new Label { AutoSize = true, MaximumSize = new Size(U.P(480), 0), ForeColor = System.Drawing.Color.FromArgb(200, 70, 60), Margin = new Padding(0, U.P(8), 0, 0) };
        body.Controls.Add(lErr);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = U.P(58), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(16), U.P(10), U.P(16), U.P(10)) };
        bGo = U.Btn("Bağlan", U.Accent); bGo.Click += (s, e) => Go();
        var bClose = U.Btn("Vazgeç"); bClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        bSearch = U.Btn("Yeniden ara"); bSearch.Click += (s, e) => Search();
        bar.Controls.AddRange(new Control[] { bGo, bClose, bSearch });

        Controls.Add(body); Controls.Add(bar);
        AcceptButton = bGo;
        Theme.Apply(this);
        Shown += (s, e) => { Search(); tCode.Focus(); };
    }

    void Search()
    {
        lFound.Text = "Ana bilgisayar aranıyor…";
        hostIp = null;
        bSearch.Enabled = false;
        List<string[]> found = null;
        // A thrown exception is only logged and leaves found null, which is reported the same way
        // as no reply.
        var th = new Thread(() => { try { found = Eslestirme.Find(IPAddress.Broadcast, 47811, 2500); } catch (Exception ex) { Log.Info("Ana bilgisayar arama: " + ex.Message); } })
        { IsBackground = true };
        th.Start(); while (th.IsAlive) { Application.DoEvents(); Thread.Sleep(50); }
        bSearch.Enabled = true;

        if (found == null || found.Count == 0)
        {
            lFound.Text = "⚠ Ana bilgisayar bulunamadı. Ana bilgisayarda \"İkinci bilgisayarı bağla\" penceresi açık mı? İki bilgisayar aynı modeme / Wi-Fi'ye bağlı mı? Sonra \"Yeniden ara\"ya basın.";
            return;
        }
        // Each reply is read as name, IP, port and an optional marker; when several hosts answer,
        // only the first is used.
        string[] bulunan = found[0];
        hostName = bulunan[0]; hostIp = bulunan[1];
        int.TryParse(bulunan[2], out hostPort);
        hostBag = bulunan.Length > 3 && bulunan[3] == "BAG1";
        lFound.Text = "✔ Ana bilgisayar bulundu: " + hostName +
            (found.Count > 1 ? "  (ağda " + found.Count + " tane var; ilki seçildi)" : "");
    }

    void Go()
    {
        lErr.Text = "";
        if (hostIp == null) { lErr.Text = "Önce ana bilgisayar bulunmalı (\"Yeniden ara\")."; return; }
        // Keeping only digits lets "482 913" as displayed be typed back (MaxLength 7 fits the
        // space); any result other than six digits is rejected before any network call.
        string code = new string(tCode.Text.Where(char.IsDigit).ToArray());
        if (code.Length != 6) { lErr.Text = "Kod 6 rakam olmalı."; return; }

        // Disabling Bağlan stops a second attempt from starting through DoEvents re-entry while
        // this one is pending.
        bGo.Enabled = false; UseWaitCursor = true;
        string[] info = null; string err = null;
        if (hostBag)
        {
            BagAna g = null;
            // PairBag reports ordinary failures through its out err; a thrown exception is also
            // turned into err and logged.
            var tb = new Thread(() => { try { g = Eslestirme.PairBag(hostIp, hostPort, code, Environment.MachineName, Bag.Kimlik(Bag.KimlikDosya), out err); } catch (Exception ex) { err = ex.Message; Log.Error("Eşleşme", ex); } }) { IsBackground = true };
            tb.Start(); while (tb.IsAlive) { Application.DoEvents(); Thread.Sleep(50); }
            // On this path Result stays null and the caller reads BagSonuc instead.
            if (g != null) { BagSonuc = g; DialogResult = DialogResult.OK; Close(); return; }
            UseWaitCursor = false; bGo.Enabled = true;
            lErr.Text = err ?? "Bağlanılamadı.";
            return;
        }
        var t1 = new Thread(() => info = Eslestirme.Pair(hostIp, hostPort, code, out err)) { IsBackground = true };
        t1.Start(); while (t1.IsAlive) { Application.DoEvents(); Thread.Sleep(50); }

        if (info != null)
        {
            lFound.Text = "Ana bilgisayarın klasörüne bağlanılıyor…";
            string unc = null;
            // Connect reports success with a null error and hands back the UNC path through unc.
            var t2 = new Thread(() => err = Eslestirme.Connect(info, hostIp, out unc)) { IsBackground = true };
            t2.Start(); while (t2.IsAlive) { Application.DoEvents(); Thread.Sleep(50); }
            // Result holds the UNC path, the first string of the host's info, and the host IP.
            if (err == null) { Result = new[] { unc, info[0], hostIp }; DialogResult = DialogResult.OK; Close(); return; }
        }
        // Reached when Pair returned nothing or Connect failed; the form is re-enabled and shows
        // err, or a generic text if none was set.
        UseWaitCursor = false;
        bGo.Enabled = true;
        lErr.Text = err ?? "Bağlanılamadı.";
    }
}
