/*
 * Runs a first-run setup wizard that builds five stacked pages inside one host panel and shows
 * only one at a time, with a left rail marking done, current and upcoming steps. Next checks the
 * pharmacy name on page 1 and the password on page 2 before moving on; on the last page it copies
 * every field into snapshot values, sets done and closes with OK. Vazgeç closes with Cancel, and
 * the first-page join button closes with Yes after filling the Join properties. In preview mode
 * the join button only shows a message and FixedPassword is not applied.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>First-run setup: a friendly multi-page wizard. Asks only what cannot be derived:
/// pharmacy name, phone, password, and common pharmacy questions. Shows progress on the left.</summary>
class SetupWizard : Form
{
    /// <summary>
    /// One title per page, in the same order as the NewPage calls, so ShowPage can use the page
    /// index to mark each rail entry.
    /// </summary>
    private static readonly string[] Titles = { "Hoş geldiniz", "Eczane bilgileri", "Güvenlik", "Bu bilgisayar", "Başlarken" };
    private readonly Button bBack, bNext;
    private readonly Label lStep;
    private readonly Panel host;

    // pages and its controls
    private readonly List<Panel> pages = new List<Panel>();
    private TextBox tName, tPhone, tAddr, tPw1, tPw2;
    private RadioButton rSingle, rMain;
    private CheckBox cMedula, cCard, cWa, cImport, cRecovery, cZoe, cTour, cGuide;
    private Label lSummary;
    /// <summary>
    /// Zero-based index of the visible page; Next relies on 1 being the pharmacy info page and 2
    /// the password page.
    /// </summary>
    private int page;
    /// <summary>
    /// done becomes true only when Next finishes on the last page; the result properties switch
    /// from live control values to the snapshots at that point.
    /// </summary>
    private bool done, vMain;
    private string vName, vPhone, vAddr, vPw;
    private readonly bool preview;

    /// <summary>
    /// When set and not previewing, BuildPages fills both password boxes with it and disables them;
    /// Next still runs its length and match checks on those boxes.
    /// </summary>
    public static string FixedPassword;

    // results
    public string PharmacyName { get { return done ? vName : tName.Text.Trim(); } }
    public string Phone { get { return done ? vPhone : tPhone.Text.Trim(); } }
    public string Address { get { return done ? vAddr : tAddr.Text.Trim(); } }
    public string Password { get { return done ? vPw : tPw1.Text; } }
    public bool MainPc { get { return done ? vMain : rMain.Checked; } }
    /// <summary>
    /// These flags are set only when the wizard finishes with OK, so after Cancel or the Yes join
    /// path they keep their default false.
    /// </summary>
    public bool LocalMedula { get; private set; }
    public bool LocalCard { get; private set; }
    public bool LocalWa { get; private set; }
    public bool DoImport { get; private set; }
    public bool DoRecovery { get; private set; }
    public bool DoZoe { get; private set; }
    public bool DoTour { get; private set; }
    /// <summary>Sihirbaz "ikinci bilgisayar" dalına girdiğinde doldurulur (DialogResult.Yes):
    /// ilk sayfadaki düğüm hemen bağlanmaz – Db henüz yok, ana olmayan bilgisayar şifreyle
    /// açılmaz.</summary>
    public BagAna JoinBag { get; private set; }
    /// <summary>
    /// Null when the pairing form returned no Result and only BagSonuc was available.
    /// </summary>
    public string JoinUnc { get; private set; }
    public string JoinHost { get; private set; }
    public bool DoGuide { get; private set; }

    public SetupWizard() : this(false) { }

    public SetupWizard(bool preview)
    {
        this.preview = preview;
        Text = preview ? "ObmeRex – İlk kurulum (önizleme – hiçbir şey kaydedilmez)" : "ObmeRex – İlk kurulum";
        Font = new Font(U.FontName, 10.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(U.P(760), U.P(560));
        // A failure to read the executable's icon is ignored and the form keeps the default icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
        catch { }

        // left rail
        var rail = new Panel { Dock = DockStyle.Left, Width = U.P(210), BackColor = Color.FromArgb(11, 61, 47) };
        var picZoe = new PictureBox
        {
            Bounds = new Rectangle(U.P(24), U.P(26), U.P(56), U.P(56)), SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.Transparent,
        };
        try { picZoe.Image = Zoe.Bmp(U.P(56)); } catch { /* logo yoksa metin kalır */ }
        var lApp = new Label
        {
            Text = "ObmeRex", Font = new Font(U.FontName, 16, FontStyle.Bold), ForeColor = Color.White,
            AutoSize = true, Location = new Point(U.P(24), U.P(92)), BackColor = Color.Transparent,
        };
        lStep = new Label
        {
            BackColor = Color.Transparent, AutoSize = false,
            Bounds = new Rectangle(U.P(24), U.P(140), U.P(180), U.P(260)),
            ForeColor = Color.FromArgb(190, 225, 210), Font = new Font(U.FontName, 10.5f),
        };
        rail.Controls.Add(picZoe);
        rail.Controls.Add(lApp);
        rail.Controls.Add(lStep);

        host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(U.P(30), U.P(26), U.P(30), U.P(10)) };

        // buttons bar
        var bar = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom, Height = U.P(62), FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(U.P(20), U.P(10), U.P(20), U.P(10)),
        };
        bNext = U.Btn("İleri  →", U.Accent);
        bNext.MinimumSize = new Size(U.P(130), 0);
        bBack = U.Btn("←  Geri");
        var bCancel = U.Btn("Vazgeç");
        bCancel.Click += delegate { DialogResult = DialogResult.Cancel; Close(); };
        bar.Controls.Add(bNext);
        bar.Controls.Add(bBack);
        bar.Controls.Add(bCancel);

        // WinForms docks the last-added control first, so the rail takes the left edge, the button
        // bar then takes the bottom of the remaining width, and the host fills what is left.
        Controls.Add(host);
        Controls.Add(bar);
        Controls.Add(rail);

        // Pages must exist before ShowPage(0), because ShowPage indexes the pages list and writes
        // to lSummary.
        BuildPages();
        bNext.Click += delegate { Next(); };
        // Back only moves backward and runs no checks, so data entered on later pages is kept.
        bBack.Click += delegate { if (page > 0) ShowPage(page - 1); };
        // Enter anywhere on the form runs Next, including its validation.
        AcceptButton = bNext;
        Theme.Apply(this);
        rail.BackColor = Color.FromArgb(11, 61, 47); // theme light'ta beyaz basar; sihirbaz rail'i her temada koyu yeşil
        lStep.ForeColor = Color.FromArgb(190, 225, 210);
        lApp.ForeColor = Color.White;
        ShowPage(0);
    }

    // ----- pages -----
    private Panel NewPage(string title, string sub)
    {
        // Every page starts hidden; ShowPage makes exactly one visible.
        var p = new Panel { Dock = DockStyle.Fill, Visible = false };
        var f = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true,
        };
        f.Controls.Add(new Label
        {
            Text = title, Font = new Font(U.FontName, 17, FontStyle.Bold), AutoSize = true,
            Margin = new Padding(0, 0, 0, U.P(6)),
        });
        // A null subtitle adds no second label.
        if (sub != null)
            f.Controls.Add(new Label
            {
                Text = sub, AutoSize = true, MaximumSize = new Size(U.P(480), 0),
                ForeColor = Theme.SubText, Margin = new Padding(0, 0, 0, U.P(16)),
            });
        p.Controls.Add(f);
        // The inner flow panel is kept in Tag so F, Field, Check and Note can add controls to the
        // scrolling content rather than to the outer page.
        p.Tag = f; // içerik paneli
        host.Controls.Add(p);
        pages.Add(p);
        return p;
    }

    /// <summary>
    /// Only valid for panels made by NewPage; any other panel's Tag would fail the cast.
    /// </summary>
    private static FlowLayoutPanel F(Panel p) { return (FlowLayoutPanel)p.Tag; }

    /// <summary>
    /// Adds a bold caption label followed by the given text box, sets the box's width from w, and
    /// returns the same box so the caller can keep a reference to it.
    /// </summary>
    private static TextBox Field(Panel p, string label, TextBox t, int w = 440)
    {
        F(p).Controls.Add(new Label
        {
            Text = label, AutoSize = true, Margin = new Padding(0, U.P(6), 0, U.P(2)),
            Font = new Font(U.FontName, 9.5f, FontStyle.Bold),
        });
        t.Width = U.P(w);
        t.Margin = new Padding(0, 0, 0, U.P(8));
        F(p).Controls.Add(t);
        return t;
    }

    private static CheckBox Check(Panel p, string text, bool on)
    {
        var c = new CheckBox
        {
            Text = text, Checked = on, AutoSize = true,
            MaximumSize = new Size(U.P(480), 0), Margin = new Padding(0, U.P(4), 0, U.P(4)),
        };
        F(p).Controls.Add(c);
        return c;
    }

    private static void Note(Panel p, string text)
    {
        F(p).Controls.Add(new Label
        {
            Text = text, AutoSize = true, MaximumSize = new Size(U.P(480), 0),
            ForeColor = Theme.SubText, Margin = new Padding(0, U.P(4), 0, U.P(8)),
        });
    }

    private void BuildPages()
    {
        // 1 Karşılama
        var p1 = NewPage("ObmeRex'a hoş geldiniz",
            "Programı birkaç adımda eczanenize göre hazırlayalım. Yaklaşık 2 dakika sürer.");
        Note(p1, "• Veresiye ve tahsilat takibi\n• Raporlu ilaç hatırlatmaları ve WhatsApp mesajları\n" +
                 "• Bekleyen ilaç (emanet / sipariş) ve karekodla miad takibi\n• Not defteri ve asistanınız Zoe");
        Note(p1, "Tüm bilgiler yalnızca bu bilgisayarda (ya da eczanenizin kendi ağında), şifreli tutulur. " +
                 "İnternete ya da buluta gönderilmez.");
        Note(p1, "Lisansınız eczane hesabınızdan kendiliğinden gelir; ayrıca anahtar girmeniz gerekmez.");
        var joinSetup = U.Btn("🔗 Bu, ikinci bilgisayar – ana bilgisayara bağla");
        joinSetup.AutoSize = true;
        joinSetup.Margin = new Padding(0, U.P(14), 0, 0);
        // Only records the pairing result and closes with Yes; the actual connection is made by
        // other code after this wizard returns.
        joinSetup.Click += delegate
        {
            // Fiziksel bağlama Db açıldıktan SONRA (Ayarlar → Eczane → Bağla) – burada yalnız
            // işaretlenir; ana olmayan sihirbaz şifreli veriye bakamaz. Önizlemede düğüm pasif.
            if (preview) { MessageBox.Show(this, "Önizlemede bağlanma yapılmaz.", Text); return; }
            using (var f = new EslesmeIkinciForm())
            {
                // On OK, UNC and host come from Result when it is present; otherwise UNC stays
                // null and the host falls back to BagSonuc.ana.
                if (f.ShowDialog(this) == DialogResult.OK)
                {
                    JoinBag = f.BagSonuc;
                    JoinUnc = f.Result == null ? null : f.Result[0];
                    JoinHost = f.Result == null ? f.BagSonuc.ana : f.Result[1];
                    // Result[2] is the host IP: kept for Store's name-to-address fallback (IkinciPc.Ulasilan).
                    if (f.Result != null && Bag.AdresDuzelt(f.Result[2]) != null) System.IO.File.WriteAllText(IkinciPc.AdresDosyasi, Bag.AdresDuzelt(f.Result[2]));
                    // Closing with Yes leaves done false, so the result properties still read the
                    // live controls and the Local and Do flags stay false.
                    DialogResult = DialogResult.Yes;
                    Close();
                }
            }
        };
        F(p1).Controls.Add(joinSetup);

        var pInfo = NewPage("Eczane bilgileri", "Fişlerde, mesajlarda ve raporlarda görünür. Sonra Ayarlar'dan değiştirilebilir.");
        tName = Field(pInfo, "Eczane adı *", new TextBox(), 440);
        tPhone = Field(pInfo, "Eczane telefonu", new TextBox(), 240);
        tAddr = Field(pInfo, "Adres", new TextBox { Multiline = true, Height = U.P(64) }, 440);

        // 3 Şifre
        var ps = NewPage("Açılış şifresi", "Program bu şifreyle açılır ve tüm bilgiler bu şifreyle şifrelenir (AES-256).");
        tPw1 = Field(ps, "Şifre * (en az 4 karakter)", new TextBox { UseSystemPasswordChar = true }, 280);
        tPw2 = Field(ps, "Şifre tekrar *", new TextBox { UseSystemPasswordChar = true }, 280);
        // In preview mode the password fields stay editable and empty, so the page can be tried
        // without the account password.
        if (!preview && FixedPassword != null)
        {
            // Tek şifre: hesap şifresi.
            tPw1.Text = tPw2.Text = FixedPassword;
            tPw1.Enabled = tPw2.Enabled = false;
            Note(ps, "✔ Eczane hesabınızın şifresi kullanılacak – girişte yazdığınız şifre. " +
                     "Tek şifre: hem giriş hem de verilerin şifrelenmesi.");
        }
        Note(ps, "Şifreyi unutursanız verileri yalnızca kurtarma anahtarı açar. Son adımda kurtarma anahtarını " +
                 "yazdırıp kasada saklamanızı öneririz.");

        // 4 Kurulum tipi
        var pm = NewPage("Bu bilgisayar", "Eczanede kaç bilgisayarda kullanacaksınız?");
        rSingle = new RadioButton { Text = "Yalnızca bu bilgisayar", Checked = true, AutoSize = true,
            Margin = new Padding(0, U.P(4), 0, U.P(2)) };
        rMain = new RadioButton { Text = "Bu, eczanenin ana bilgisayarı – ikinci bir bilgisayar da bağlanacak",
            AutoSize = true, MaximumSize = new Size(U.P(480), 0), Margin = new Padding(0, U.P(4), 0, U.P(2)) };
        F(pm).Controls.Add(rSingle);
        F(pm).Controls.Add(rMain);
        Note(pm, "Ana bilgisayar seçilirse veriler C:\\ObmeRexOrtak klasöründe tutulur; ikinci bilgisayar " +
                 "yalnızca eczanenin kendi ağından bağlanır. İkinci bilgisayarı kuruyorsanız ilk sayfadaki " +
                 "\"Bu, ikinci bilgisayar – ana bilgisayara bağla\" düğmesini kullanın; ana bilgisayarda " +
                 "Ayarlar → Eczanedeki 2. bilgisayar → \"İkinci bilgisayarı bağla\" ile çıkan kodu yazmanız yeter.");

        // Bu bilgisayarda özellikler
        F(pm).Controls.Add(new Label { Text = "Bu bilgisayarda çalışsın", Font = new Font(U.FontName, 9.5f, FontStyle.Bold),
            AutoSize = true, Margin = new Padding(0, U.P(10), 0, U.P(2)) });
        // The first two boxes start from the current Local settings, while WhatsApp sending always
        // starts unchecked.
        cMedula = Check(pm, "Medula'dan raporlu ilaçları otomatik kaydet", Local.Medula);
        cCard = Check(pm, "Otomasyonda hasta açılınca uyarı kartı göster", Local.Card);
        cWa = Check(pm, "Otomatik WhatsApp gönderimine izin ver (ayarlardan ayrıca açılır)", false);

        // 5 Başlarken
        var pf = NewPage("Başlarken", "Son adım. İsterseniz program açılınca şunları hemen yapalım:");
        cImport = Check(pf, "Otomasyondan aldığım hasta / ilaç listesini (Excel) aktar", true);
        cRecovery = Check(pf, "Kurtarma anahtarını oluştur ve yazdır (önerilir)", true);
        cTour = Check(pf, "Ana ekranı 1 dakikalık tanıtım turuyla göster (önerilir)", true);
        cZoe = Check(pf, "Asistan Zoe'yü aç ve neler yapabildiğini göster", false);
        cGuide = Check(pf, "Kullanım kılavuzunu tarayıcıda aç (kilavuz.example/yardim)", false);
        lSummary = new Label { AutoSize = true, MaximumSize = new Size(U.P(480), 0), Margin = new Padding(0, U.P(14), 0, 0) };
        F(pf).Controls.Add(lSummary);
        // The invite card is appended below the summary and only appears when an invite code
        // exists.
        AddInviteCard(F(pf));
    }

    // Davet kartı – eczacı meslektaşını getirir, siz +30 gün kazanırsınız.
    private static void AddInviteCard(FlowLayoutPanel f)
    {
        string code = Hesap.InviteCode;
        // With no invite code the last page has no card.
        if (code == null) return;
        var card = new Panel {
            Width = U.P(480), Height = U.P(118), Margin = new Padding(0, U.P(16), 0, 0),
            BackColor = Theme.Dark ? Theme.Mix(Theme.Card, U.Accent, 0.18f) : Color.FromArgb(226, 244, 236),
        };
        Theme.Rounded(card, 12);
        var lTitle = new Label { Text = "🎁 Meslektaşınızı davet edin – her yeni eczane için +30 gün",
            AutoSize = false, Bounds = new Rectangle(U.P(14), U.P(10), U.P(456), U.P(24)),
            Font = new Font(U.FontName, 10, FontStyle.Bold), BackColor = Color.Transparent };
        var lCode = new Label { Text = code, AutoSize = false,
            Bounds = new Rectangle(U.P(14), U.P(36), U.P(200), U.P(34)),
            Font = new Font("Consolas", 16, FontStyle.Bold), ForeColor = U.Accent, BackColor = Color.Transparent };
        var bShare = U.Btn("WhatsApp'ta paylaş", U.Accent);
        bShare.Location = new Point(U.P(14), U.P(74));
        bShare.Click += delegate { Hesap.ShareInvite(code); };
        var bCopy = U.Btn("Kopyala");
        bCopy.Location = new Point(U.P(190), U.P(74));
        // A clipboard failure is swallowed, and the button text changes to the confirmation only
        // when copying succeeded.
        bCopy.Click += delegate { try { Clipboard.SetText(Hesap.InviteMessage(code));
            bCopy.Text = "✔ Kopyalandı"; } catch { } };
        card.Controls.AddRange(new Control[] { lTitle, lCode, bShare, bCopy });
        f.Controls.Add(card);
    }

    private void ShowPage(int i)
    {
        page = i;
        for (int k = 0; k < pages.Count; k++) pages[k].Visible = (k == i);
        // For example, with i = 2 the rail reads "✓ Hoş geldiniz", "✓ Eczane bilgileri", "›
        // Güvenlik", then the last two titles indented, separated by blank lines.
        lStep.Text = string.Join("\n\n", System.Linq.Enumerable.Select(Titles, (t, k) =>
            (k < i ? "✓  " : (k == i ? "›  " : "    ")) + t));
        bBack.Enabled = i > 0;
        // On the last page the button becomes the finish button, whose label depends on preview
        // mode.
        bNext.Text = i == pages.Count - 1 ? (preview ? "Önizlemeyi bitir" : "Kurulumu bitir") : "İleri  →";
        if (i == pages.Count - 1)
            lSummary.Text = "Özet:\n• Eczane: " + PharmacyName + (Phone.Length > 0 ? " · " + Phone : "")
                + "\n• Şifre: belirlendi\n• " + (MainPc ? "Ana bilgisayar (C:\\ObmeRexOrtak), ikinci bilgisayar bağlanacak"
                : "Yalnızca bu bilgisayar");
        // Finds the page's first text box, if any; the welcome, computer and final pages have
        // none, so focus is left where it is.
        var first = System.Linq.Enumerable.FirstOrDefault(
            System.Linq.Enumerable.OfType<TextBox>(F(pages[i]).Controls));
        // Focus is queued rather than set at once so it runs after the page switch has been
        // processed; page 0 has no text box, so the constructor's ShowPage(0) never reaches this
        // call.
        if (first != null) BeginInvoke((Action)(() => first.Focus()));
    }

    private void Next()
    {
        // The name is trimmed first, so an entry such as "A " counts as one character and is
        // rejected.
        if (page == 1 && PharmacyName.Length < 2)
        {
            MessageBox.Show(this, "Eczane adını yazın.", Text);
            tName.Focus();
            return;
        }
        if (page == 2)
        {
            if (tPw1.Text.Length < 4) { MessageBox.Show(this, "Şifre en az 4 karakter olmalı.", Text); tPw1.Focus(); return; }
            // On a mismatch the retype box is focused and its text selected so it can be typed
            // over.
            if (tPw1.Text != tPw2.Text) { MessageBox.Show(this, "Şifreler birbirini tutmuyor.", Text); tPw2.Focus(); tPw2.SelectAll(); return; }
        }
        // Any page before the last only advances, so the snapshot below is taken only from the
        // finish button.
        if (page < pages.Count - 1) { ShowPage(page + 1); return; }
        // son sayfa → bitir
        vName = tName.Text.Trim();
        vPhone = tPhone.Text.Trim();
        vAddr = tAddr.Text.Trim();
        vPw = tPw1.Text;
        vMain = rMain.Checked;
        LocalMedula = cMedula.Checked;
        LocalCard = cCard.Checked;
        LocalWa = cWa.Checked;
        DoImport = cImport.Checked;
        DoRecovery = cRecovery.Checked;
        DoZoe = cZoe.Checked;
        DoTour = cTour.Checked;
        DoGuide = cGuide.Checked;
        done = true;
        DialogResult = DialogResult.OK;
        Close();
    }
}
