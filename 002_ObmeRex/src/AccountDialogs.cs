using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// Eczane hesabıyla giriş: kullanıcı adı (e-posta / telefon ya da personel adı) ve şifre.
// "Giriş"e basınca Try denenir; true dönerse pencere OK ile kapanır, false dönerse açık kalır (hatayı Try yazar).
class AccountLoginDialog : DialogBase
{
    TextBox tUser, tPw; CheckBox chkRemember; Label lError;
    public Func<AccountLoginDialog, bool> Try { get; set; }
    public string User { get { return tUser.Text; } }
    public string Pw { get { return tPw.Text; } }
    public bool Remember { get { return chkRemember.Checked; } }

    /// <summary>
    /// note (ör. "Kayıtlı şifre artık geçerli değil…") açılışta hata satırında gösterilir. Hatırlanan
    /// şifre verildiyse şifre kutusu dolu ve "Şifreyi hatırla" işaretli gelir.
    /// </summary>
    public AccountLoginDialog(string user, string note, string rememberedPw) : base("ObmeRex – Giriş", 1)
    {
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true; TopMost = true;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Span(new BrandPanel { Width = FieldW, Height = U.P(62), LogoSize = U.P(44), Sub = "Eczane takip sistemi", Margin = new Padding(0, 0, 0, U.P(8)) });
        tUser = Field("Kullanıcı adı (e-posta ya da telefon; personel: adınız)", new TextBox { Text = user ?? "" });
        tPw = Field("Şifre", new TextBox { UseSystemPasswordChar = true, Text = rememberedPw ?? "" });
        chkRemember = new CheckBox { Text = "Şifreyi hatırla", AutoSize = true, Checked = rememberedPw != null, Margin = new Padding(0, U.P(8), 0, 0) };
        Span(chkRemember);
        lError = new Label { AutoSize = true, MaximumSize = new Size(FieldW, 0), ForeColor = U.Red, Margin = new Padding(0, U.P(8), 0, 0) };
        Span(lError);
        ShowError(note);
        Note("Hesabınız yoksa: obmerex.example/kayit  ·  Yardım: destek@obmerex.example");
        var ok = AddButtons("Giriş");
        // The button closes nothing by itself: the dialog closes with OK only when Try accepts.
        // (Under Mono a modal form closes as soon as OK is set, so setting None afterwards is too late.)
        ok.DialogResult = DialogResult.None;
        ok.Click += delegate
        {
            if (User.Trim().Length == 0 || Pw.Length == 0) { ShowError("Kullanıcı adını ve şifreyi yazın."); return; }
            ShowError(null);
            // Sunucu cevabı beklenirken "Hoş geldiniz" karşılaması görünür; giriş olmazsa kapanır.
            Welcome.Begin(Bounds);
            bool accepted;
            Cursor = Cursors.WaitCursor;
            try { accepted = Try == null || Try(this); }
            finally { Cursor = Cursors.Default; }
            if (accepted) DialogResult = DialogResult.OK;
            else Welcome.End(false);
        };
        // Kullanıcı adı doluysa imleç şifreye gider.
        Shown += delegate { (tUser.Text.Length == 0 ? tUser : tPw).Focus(); };
    }

    public void ShowError(string message)
    {
        lError.Text = message ?? "";
        lError.Visible = lError.Text.Length > 0;
    }
}

// Başvuru onay bekliyor: hesap onaylanana kadar aralıklarla yeniden giriş denenir.
// Onaylanınca OK ile kapanır (Result girişin sonucu); Vazgeç beklemeyi bırakır.
class PendingApprovalDialog : DialogBase
{
    const int AskMs = 20000;
    readonly string user, pw;
    readonly System.Windows.Forms.Timer timer;
    Label lState;
    bool busy;
    public Hesap.Result Result { get; private set; }

    public PendingApprovalDialog(string user, string pw) : base("ObmeRex – Başvurunuz inceleniyor", 1)
    {
        this.user = user; this.pw = pw;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true; TopMost = true;
        Span(new Label { Text = "⏳ Başvurunuz inceleniyor", AutoSize = true, Font = new Font(U.FontName, U.FontSize + 3, FontStyle.Bold), Margin = new Padding(0, 0, 0, U.P(8)) });
        Span(new Label { Text = "ObmeRex ekibi başvurunuzu onaylayınca program kendiliğinden açılır; bu pencereyi açık bırakabilirsiniz.\n\nKullanıcı adı: " + user,
            AutoSize = true, MaximumSize = new Size(FieldW, 0) });
        lState = new Label { AutoSize = true, MaximumSize = new Size(FieldW, 0), ForeColor = Color.Gray, Margin = new Padding(0, U.P(10), 0, 0) };
        Span(lState);
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, U.P(12), 0, 0) };
        var cancel = U.Btn("Vazgeç", null); cancel.DialogResult = DialogResult.Cancel;
        panel.Controls.Add(cancel);
        Span(panel); CancelButton = cancel;
        timer = new System.Windows.Forms.Timer { Interval = AskMs };
        timer.Tick += delegate { Ask(); };
        Shown += delegate { timer.Start(); };
        FormClosed += delegate { timer.Stop(); };
        Disposed += delegate { timer.Dispose(); };
    }

    void Ask()
    {
        // One request at a time; a slow server (12 s timeout) must not pile up requests.
        if (busy) return;
        busy = true;
        lState.Text = "Denetleniyor…";
        new Thread(delegate ()
        {
            Hesap.Result r;
            try { r = Hesap.Login(user, pw); }
            catch (Exception ex) { Log.Error("Başvuru onayı denetimi", ex); r = new Hesap.Result { NetError = true, Error = ex.Message }; }
            // BeginInvoke throws once the dialog is gone; the answer is then dropped.
            try { BeginInvoke(new Action(delegate () { Answer(r); })); } catch { }
        }) { IsBackground = true }.Start();
    }

    void Answer(Hesap.Result r)
    {
        busy = false;
        if (IsDisposed) return;
        Result = r;
        if (r.Ok) { timer.Stop(); DialogResult = DialogResult.OK; return; }
        // Still waiting (or no internet for now): ask again at the next tick.
        if (r.Code == "bekliyor" || r.NetError)
        {
            lState.Text = (r.NetError ? "İnternete bağlanılamadı" : "Henüz onaylanmadı") + " (son deneme " + DateTime.Now.ToString("HH:mm") + "); yeniden denenecek.";
            return;
        }
        // Any other answer (ör. hesap kapatıldı) will not change by waiting.
        timer.Stop();
        lState.ForeColor = U.Red; lState.Text = r.Error;
    }
}

// Eczane hesabının şifresini değiştirme (yeni şifre iki kez yazılır).
// forced: sunucu şifrenin değiştirilmesini istedi; askCurrent: mevcut şifre de sorulur.
class AccountPasswordDialog : DialogBase
{
    TextBox tCur, t1, t2;
    /// <summary>The new password; meaningful only after OK.</summary>
    public string Pw { get { return t1.Text; } }
    public string Current { get { return tCur != null ? tCur.Text : null; } }

    public AccountPasswordDialog(bool forced, bool askCurrent) : base("Şifre değiştir", 1)
    {
        if (forced)
        {
            // Açılışta sahipsiz açılır.
            StartPosition = FormStartPosition.CenterScreen; ShowInTaskbar = true;
            Note("Eczane hesabınızın şifresi değiştirilmeli (ör. size verilen geçici şifre). Devam etmek için yeni bir şifre belirleyin.\nYeni şifre, bu bilgisayardaki verilerinizin de şifresi olur.");
        }
        if (askCurrent) tCur = Field("Mevcut şifre", new TextBox { UseSystemPasswordChar = true });
        t1 = Field("Yeni şifre", new TextBox { UseSystemPasswordChar = true });
        t2 = Field("Yeni şifre tekrar", new TextBox { UseSystemPasswordChar = true });
        var ok = AddButtons("Kaydet");
        // OK is set only once the checks pass, so a wrong entry keeps the dialog open for retyping.
        ok.DialogResult = DialogResult.None;
        ok.Click += delegate
        {
            if (tCur != null && tCur.Text.Length == 0) { MessageBox.Show(this, "Mevcut şifrenizi yazın.", Text); return; }
            if (t1.Text.Length < 4) { MessageBox.Show(this, "Şifre en az 4 karakter olmalı.", Text); return; }
            if (t1.Text != t2.Text) { MessageBox.Show(this, "Şifreler birbirini tutmuyor.", Text); return; }
            DialogResult = DialogResult.OK;
        };
    }
}
