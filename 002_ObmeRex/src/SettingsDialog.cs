/*
 * Builds the program's settings window: a left column of icon buttons, each of which shows one
 * scrollable page, above a bottom bar with save and cancel. The constructor runs nine page
 * builders. They read the passed Settings object once into controls, using the shared Page, Row,
 * Check, Note and Buttons helpers. The save button runs Validate_ and closes with DialogResult.OK
 * only when every check passes. The owner then calls ApplyTo to copy the control values into a
 * Settings object, and reads RestartNeeded and SharedFolderChange. Work that needs the main
 * program, such as backups, pairing or opening logs, is reached through public Action fields that
 * the owner fills in before showing the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

// Program -> Ayarlar penceresi (ikonlu menü + kaydırılabilir bölümler).
// Kendi kendine işlemleri yapmaz: Kaydet'e basılınca sonucu okur program.
class SettingsDialog : Form
{
    // Ayarlar'daki eşitleme kutusunun yazısı.
    public const string EsitlemeYazi = "Diğer bilgisayarın değişiklikleri otomatik alınsın (açık kalmalı)";

    /// <summary>
    /// Callbacks filled in by the owner. Every button that uses one checks it for null first, so an
    /// action left unset makes its button do nothing instead of throwing.
    /// </summary>
    public Action DoBackupNow;      // yedekle
    public Action DoTestBackups;    // son yedekleri denetle
    public Action DoUsbSetup;       // takılı USB belleği otomatik yedek belleği yap
    public Action DoRecovery;       // kurtarma anahtarı oluştur / yazdır
    public Action DoHealth;         // sistem durumu
    public Action DoNotes;          // sürüm notları
    public Action DoTemplates;      // mesaj şablonları
    public Action DoStaff;          // personel girişleri
    public Action DoOpenLog;        // hata günlüğü
    public Action DoCheckUpdate;    // güncellemeleri denetle
    public Action DoPairHost;       // pencereyi kapatmadan: açık bekle
    public Action DoPairJoin;       // pencereyi kapatmadan: kodla bağlan
    public Action DoBagGeri;        // pencereyi kapatmadan: eski bağlantıya dön
    /// <summary>
    /// Set by ApplyTo when the font size or the theme changed, because both take effect only after
    /// a restart; the owner reads it after calling ApplyTo.
    /// </summary>
    public bool RestartNeeded;
    // Paylaşılan klasör bu pencerede değişti mi: null = aynı kaldı;
    // "" = bu bilgisayara dön; diğer = seçilen yeni klasör
    public string SharedFolderChange;
    /// <summary>
    /// Starts as the active theme key and is changed only by clicks in the theme grid; ApplyTo
    /// saves it only when it then differs from Theme.Current.Key.
    /// </summary>
    public string ThemeKey;

    /// <summary>
    /// Source of every control's starting value; the builders only read it, and ApplyTo writes to
    /// the object it is given.
    /// </summary>
    readonly Settings s;
    readonly Panel content;
    /// <summary>
    /// Page panels keyed by their title text, which is also the text after the icon on the matching
    /// nav button.
    /// </summary>
    readonly Dictionary<string, Control> pages = new Dictionary<string, Control>();
    /// <summary>
    /// Nav buttons in creation order; ShowPage walks them to move the highlight.
    /// </summary>
    readonly List<NavButton> navButtons = new List<NavButton>();
    readonly FlowLayoutPanel nav;

    // genel
    TextBox tName, tAddr, tPhone, tIban, tIbanAd;
    TextBox tPw1, tPw2, tBackup2;
    TextBox tWaTime;
    /// <summary>
    /// ApplyTo reads every one of these without a null check, so each builder path must assign
    /// them. This includes the BuildBackup branch that creates some of them without placing them on
    /// the page.
    /// </summary>
    NumericUpDown nStale, nStaleRep, nDays, nRemind, nReport, nEarly, nExpiry, nWaMax, nGapMin, nGapMax, nWaIdle, nCardSec, nHealth, nDailyKeep, nHourlyKeep, nSecondKeep, nOffsite, nTestDays, nSyncSec;
    CheckBox chkTray, chkAuto, chkMedula, chkCard, chkAlertPopup, chkDrugMsg, chkAutoWa, chkWaDebt, chkWaTaksit, chkRemove, chkSound, chkNoBalloon, chkConfirmDebt, chkSync, chkRxBtn, chkMedulaColor, chkLearn;
    ComboBox cmbPay, cmbCorner, cmbFont, cmbPrinter, cmbDepot;
    CheckBox chkSlip, chkDash, chkRemStart;
    Label lblShared;
    /// <summary>
    /// Captured once from pwHash when the window opens. A password typed into this window does not
    /// change it, so the shared-folder choices that require a password work only after a save and a
    /// reopen.
    /// </summary>
    readonly bool hasPw;
    /// <summary>
    /// Width of every label made by Row, so the controls of all rows line up in one column.
    /// fontLevel holds the font size index as loaded, which ApplyTo compares against the combo box
    /// to detect a change.
    /// </summary>
    int fieldW = U.P(420),
    fontLevel;
    /// <summary>
    /// Per-computer options that live in Local rather than in Settings; both branches of BuildTwoPc
    /// create them because ApplyTo reads them unconditionally.
    /// </summary>
    CheckBox chkLocalWa, chkLocalMedula, chkLocalCard;

    /// <summary>
    /// The settings object is only read here. All pages are built before the window is shown, so
    /// ApplyTo finds every control it reads already created.
    /// </summary>
    public SettingsDialog(Settings settings)
    {
        s = settings;
        hasPw = !string.IsNullOrEmpty(s.pwHash);
        // Settings without fontLevel fall back to the older bigFont flag: true gives level 1,
        // false gives 0. Level 2 can only come from a stored fontLevel.
        fontLevel = s.fontLevel ?? (s.bigFont ? 1 : 0);
        ThemeKey = Theme.Current.Key;

        Text = "Ayarlar";
        Font = new Font(U.FontName, U.FontSize);
        StartPosition = FormStartPosition.CenterParent;
        ShowInTaskbar = false;
        MinimizeBox = false;
        // Extracting the executable's icon can fail; the window then keeps the default form icon.
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        var wa = Screen.PrimaryScreen.WorkingArea;
        // Each side is capped at the primary screen's working area minus 40 pixels, so on a small
        // screen the window and its minimum size still fit.
        Size = new Size(Math.Min(U.P(1040), wa.Width - 40), Math.Min(U.P(720), wa.Height - 40));
        MinimumSize = new Size(Math.Min(U.P(820), wa.Width - 40), Math.Min(U.P(520), wa.Height - 40));
        Theme.Apply(this);

        // sol: simgeli kategori menüsü
        nav = new FlowLayoutPanel
        {
            Dock = DockStyle.Left,
            Width = U.P(230),
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(U.P(10), U.P(12), U.P(6), U.P(10)),
        };
        // sag: icerik
        content = new Panel { Dock = DockStyle.Fill, Padding = new Padding(U.P(18), U.P(12), U.P(12), 0) };
        // alt: kaydet/vazgec
        FlowLayoutPanel bottom = new FlowLayoutPanel {
            Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(U.P(10), U.P(8), U.P(14), U.P(10)),
        };
        Button ok = U.Btn("Kaydet", U.Accent);
        ok.MinimumSize = new Size(U.P(110), U.P(34));
        Button no = U.Btn("Vazgeç");
        // A button with DialogResult.Cancel closes a modal form without further code; as
        // CancelButton it also answers the Escape key.
        no.DialogResult = DialogResult.Cancel;
        Label note = new Label {
            AutoSize = true, ForeColor = Theme.SubText,
            Margin = new Padding(0, U.P(10), U.P(20), 0),
            Text = "Değişiklikler Kaydet'e basınca uygulanır.",
        };
        bottom.Controls.AddRange(new Control[] { ok, no, note });
        // No AcceptButton, so Enter in a text box does not save; saving happens only through the
        // save button's click handler.
        AcceptButton = null;
        CancelButton = no;
        // The window closes with OK only when Validate_ accepts the input. On a failure Validate_
        // has already switched to the page with the bad field and shown why, and the window stays
        // open.
        ok.Click += delegate { if (Validate_()) { DialogResult = DialogResult.OK; Close(); } };

        // Docking is laid out from the last added control back to the first. The bottom bar
        // therefore takes the full width first, then the nav column and the one-pixel divider take
        // the left side, and content, added first, fills what remains.
        Controls.Add(content);
        Controls.Add(new Panel { Dock = DockStyle.Left, Width = 1, BackColor = Theme.StrokeSoft });
        Controls.Add(nav);
        Controls.Add(bottom);

        // --- sayfalar (BuildGeneral ... BuildSystem) ---
        BuildGeneral();
        // The call order sets the top-to-bottom order of the nav buttons. Every builder must run,
        // because ApplyTo reads controls from all of them.
        BuildReminders();
        BuildWhatsApp();
        BuildBotanik();
        BuildBackup();
        BuildSecurity();
        BuildLook();
        BuildTwoPc();
        BuildSystem();

        // Every page is created hidden; this makes the "Genel" page the visible one and highlights
        // its button.
        ShowPage("Genel");
    }

    // ------------------------------------------------------------------
    // Ortak yardimcilar (sayfa insaatindan once)
    // ------------------------------------------------------------------
    FlowLayoutPanel Page(string key, string icon)
    {
        // Each page is one non-wrapping column that scrolls vertically when its rows are taller
        // than the content area; it starts hidden until ShowPage picks it.
        FlowLayoutPanel fp = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            AutoScroll = true, Visible = false,
            Padding = new Padding(0, 0, U.P(10), U.P(16)),
        };
        // Registered by title so that ShowPage, nav clicks and Validate_ can switch to it by the
        // same string. A second page with the same title would replace the dictionary entry while
        // both panels stayed in content.
        pages[key] = fp;
        content.Controls.Add(fp);
        // The button text is the icon, two spaces, then the key, for example "<icon>  Genel";
        // ShowPage depends on that two-space separator to find the button for a key.
        NavButton b = new NavButton(icon + "  " + key) { Width = U.P(212), Margin = new Padding(0, 0, 0, U.P(2)) };
        b.Click += delegate { ShowPage(key); };
        navButtons.Add(b);
        nav.Controls.Add(b);
        // baslik
        fp.Controls.Add(new Label
        {
            Text = key, AutoSize = true,
            Font = new Font(U.FontName, 15f, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, U.P(8)),
        });
        return fp;
    }

    void ShowPage(string key)
    {
        // Sets Visible on every page, so exactly the matching one is shown; a key that matches no
        // page hides them all.
        foreach (KeyValuePair<string, Control> kv in pages) kv.Value.Visible = kv.Key == key;
        foreach (NavButton b in navButtons)
        {
            // Selects the button whose text ends in two spaces plus the key, so key "Sistem"
            // matches "<icon>  Sistem". Invalidate makes the new highlight paint at once.
            b.Selected = b.Text.EndsWith("  " + key);
            b.Invalidate();
        }
    }

    /// <summary>
    /// Bold section heading; its larger top margin is what visually separates sections inside a
    /// page.
    /// </summary>
    static Label Head(FlowLayoutPanel p, string text)  // kategori içi küçük başlık
    {
        Label l = new Label
        {
            Text = text, AutoSize = true,
            Font = new Font(U.FontName, 10.5f, FontStyle.Bold),
            Margin = new Padding(0, U.P(14), 0, U.P(4)),
        };
        p.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// Grey explanatory text. AutoSize with a maximum width and zero maximum height lets the label
    /// wrap long text and grow downward.
    /// </summary>
    Label Note(FlowLayoutPanel p, string text)
    {
        Label l = new Label
        {
            Text = text, AutoSize = true, MaximumSize = new Size(U.P(640), 0),
            ForeColor = Theme.SubText, Font = new Font(U.FontName, 9f),
            Margin = new Padding(0, U.P(2), 0, U.P(6)),
        };
        p.Controls.Add(l);
        return l;
    }

    /// <summary>
    /// Adds one line holding a fixed-width label (fieldW), the control and an optional grey unit
    /// text such as "gün". It returns the control itself, so callers can build and store a field in
    /// one expression.
    /// </summary>
    T Row<T>(FlowLayoutPanel p, string label, T ctl, string suffix = null) where T : Control
    {
        FlowLayoutPanel row = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = false,
            Margin = new Padding(0, U.P(3), 0, U.P(3)),
        };
        row.Controls.Add(new Label
        {
            Text = label, AutoSize = false, Width = fieldW, Height = U.P(30),
            TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0),
        });
        ctl.Margin = new Padding(0, U.P(3), U.P(6), 0);
        row.Controls.Add(ctl);
        if (suffix != null) row.Controls.Add(new Label
        {
            Text = suffix, AutoSize = true, ForeColor = Theme.SubText,
            Margin = new Padding(0, U.P(8), 0, 0),
        });
        p.Controls.Add(row);
        return ctl;
    }

    /// <summary>
    /// Clamps the starting value into [min, max] before assigning it, because NumericUpDown throws
    /// when Value is outside its range. For example, Num(7, 365, 3) starts at 7 instead of failing.
    /// </summary>
    static NumericUpDown Num(int min, int max, int val, int width = 80)
    {
        return new NumericUpDown
        {
            Minimum = min, Maximum = max,
            Value = Math.Max(min, Math.Min(max, val)),
            Width = U.P(width),
        };
    }

    /// <summary>
    /// Adds a checkbox whose long text wraps at the maximum width instead of widening the page.
    /// </summary>
    static CheckBox Check(FlowLayoutPanel p, string text, bool on)
    {
        CheckBox c = new CheckBox
        {
            Text = text, AutoSize = true, Checked = on,
            MaximumSize = new Size(U.P(680), 0),
            Margin = new Padding(0, U.P(5), 0, U.P(3)),
        };
        p.Controls.Add(c);
        return c;
    }

    /// <summary>
    /// Puts the given buttons on one wrapping line under the page's previous control; buttons
    /// beyond the maximum width move to a new line.
    /// </summary>
    static FlowLayoutPanel Buttons(FlowLayoutPanel p, params Button[] bs)
    {
        FlowLayoutPanel fp = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = true,
            MaximumSize = new Size(U.P(700), 0),
            Margin = new Padding(0, U.P(6), 0, U.P(4)),
        };
        fp.Controls.AddRange(bs);
        p.Controls.Add(fp);
        return fp;
    }

    /// <summary>
    /// Wraps an action as a button click. A null action is checked at click time, and accent picks
    /// U.Accent as the colour, otherwise null is passed.
    /// </summary>
    static Button Btn(string t, Action a, bool accent = false)
    {
        Button b = U.Btn(t, accent ? (Color?)U.Accent : null);
        b.Click += delegate { if (a != null) a(); };
        return b;
    }

    // ------------------------------------------------------------------
    // Sayfalar
    // ------------------------------------------------------------------
    void BuildGeneral()
    {
        FlowLayoutPanel p = Page("Genel", "\uD83C\uDFE0");
        Head(p, "Eczane bilgileri");
        // A null stored value is shown as empty text; ApplyTo stores the trimmed text back, so an
        // untouched empty field becomes "" rather than null.
        tName = Row(p, "Eczane adı (başlıkta ve ekstrelerde)", new TextBox { Text = s.pharmacyName ?? "", Width = U.P(300) });
        U.Cue(tName, "ör. Şifa Eczanesi");
        tPhone = Row(p, "Eczane telefonu", new TextBox { Text = s.phone ?? "", Width = U.P(300) });
        tAddr = Row(p, "Eczane adresi", new TextBox { Text = s.address ?? "", Width = U.P(300) });

        Head(p, "Veresiye");
        nDays = Row(p, "Borç vadesi: kaç gün ödeme yapılmazsa uyarsın?", Num(1, 365, s.overdueDays), "gün");
        cmbPay = Row(p, "Tahsilatta varsayılan ödeme şekli", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(160) });
        cmbPay.Items.AddRange(new object[] { "Nakit", "Kredi Kartı", "Havale/EFT" });
        // An empty stored value selects "Nakit". A stored text that is not one of the three items
        // leaves nothing selected, which the next line corrects.
        cmbPay.SelectedItem = string.IsNullOrEmpty(s.defaultPay) ? "Nakit" : s.defaultPay;
        if (cmbPay.SelectedIndex < 0) cmbPay.SelectedIndex = 0;
        // The stored value is shown through Iban.Yaz. Validate_ checks the text with Iban.Gecerli,
        // and ApplyTo stores Iban.Sade of it.
        tIban = Row(p, "Borç mesajına eklenecek IBAN (boşsa eklenmez)", new TextBox { Text = Iban.Yaz(s.iban), Width = U.P(300), MaxLength = 40 });
        U.Cue(tIban, "TR.. .... .... ....");
        tIbanAd = Row(p, "IBAN hesap sahibi", new TextBox { Text = s.ibanAd ?? "", Width = U.P(300), MaxLength = 60 });
        chkConfirmDebt = Check(p, "Borç yazmadan önce \"Emin misiniz?\" diye sor", s.confirmDebt);

        Head(p, "Fiş yazıcı");
        cmbPrinter = Row(p, "Makbuz ve borç fişi yazıcısı", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(260) });
        // Index 0 is a fixed entry that ApplyTo turns into a null printer; real printer names
        // start at index 1.
        cmbPrinter.Items.Add("(her seferinde önizleme göster)");
        try
        {
            // Listing installed printers can throw; the catch keeps whatever entries were added
            // before the failure.
            foreach (string pr in System.Drawing.Printing.PrinterSettings.InstalledPrinters) cmbPrinter.Items.Add(pr);
        }
        catch { }
        cmbPrinter.SelectedIndex = 0;
        // A saved printer that is no longer installed is not in the list, so the selection stays
        // at index 0 and a save would then clear it.
        if (!string.IsNullOrEmpty(s.receiptPrinter) && cmbPrinter.Items.Contains(s.receiptPrinter))
            cmbPrinter.SelectedItem = s.receiptPrinter;
        chkSlip = Check(p, "Borç yazınca fiş yazdır (müşteriye verilecek veresiye fişi)", s.slipOnDebt);
        Note(p, "Fiş yazıcısı seçilirse makbuz ve fiş önizlemesiz doğrudan oraya yazdırılır (80 mm termal yazıcıya uygun).");

        Head(p, "Program");
        // The settings store the opposite flags (noStartDash, exitOnClose), so these boxes show
        // the negation and ApplyTo negates them back.
        chkDash = Check(p, "Program açılınca Bugün panosunu göster", !s.noStartDash);
        chkTray = Check(p, "Pencereyi kapatınca saat yanında çalışmaya devam etsin (hatırlatmalar gelmeye devam eder)", !s.exitOnClose);
        bool autoOn = false;
        // If reading the autostart state fails, the box starts unchecked; ApplyTo still calls
        // AutoStart.Set with the box's state on every save.
        try { autoOn = AutoStart.Get(); } catch { }
        chkAuto = Check(p, "Bilgisayar açılınca program kendiliğinden başlasın (saat yanında)", autoOn);
    }

    void BuildReminders()
    {
        FlowLayoutPanel p = Page("Hatırlatmalar", "\uD83D\uDD14");
        Head(p, "İlaç ve rapor");
        // Unset values start from the defaults after ??, for example remindBefore null shows 3
        // days, and Num then clamps each one into its range.
        nRemind = Row(p, "İlaç günü gelmeden kaç gün önce hatırlatsın?", Num(0, 30, s.remindBefore ?? 3), "gün");
        nEarly = Row(p, "Raporlu ilaçlar kaç gün erken alınabilir?", Num(0, 60, s.reportEarly ?? 15), "gün");
        nReport = Row(p, "Rapor bitmeden kaç gün önce hatırlatsın?", Num(1, 180, s.reportWarn ?? 30), "gün");
        nStale = Row(p, "Günü kaç günden fazla geçmiş ilaçlar hatırlatmalarda görünmesin?", Num(0, 365, s.staleDays ?? 30), "gün (0 = hep görünsün)");
        // The starting value comes from Rem.StaleLimit(true, s) rather than a single stored field;
        // ApplyTo decides whether to store it.
        nStaleRep = Row(p, "Raporlu ilaçlarda bu süre kaç gün olsun?", Num(0, 365, Rem.StaleLimit(true, s)), "gün (0 = hep görünsün)");
        Note(p, "Hasta uzun süredir almıyorsa ilaç listeden düşer (süre ilacın normal gününden sayılır; otomatik WhatsApp raporluda da üstteki süreye bakar); hatırlatma silinmez, hasta ilacı tekrar alınca (Medula ya da elle) yeniden görünür.");

        Head(p, "Miad");
        nExpiry = Row(p, "Son kullanma tarihine kaç gün kala uyarsın?", Num(7, 365, s.expiryWarn ?? 90), "gün");

        Head(p, "Bildirimler");
        chkRemStart = Check(p, "Program açılınca günü gelen ilaç varsa İlaç hatırlatmaları penceresini kendiliğinden aç", s.remOnStart);
        chkSound = Check(p, "Hatırlatma gelince ses çal", s.soundOnRemind);
        chkNoBalloon = Check(p, "Saat yanındaki bildirim balonlarını gösterme (yedek ve sağlık uyarıları da gösterilmez – önerilmez)", s.noBalloons);
    }

    void BuildWhatsApp()
    {
        FlowLayoutPanel p = Page("WhatsApp ve mesaj", "\uD83D\uDCAC");
        chkDrugMsg = Check(p, "WhatsApp / kopyalanan mesajlarda ilaç adını yaz (sağlık verisi – önerilmez)", s.msgDrugNames);
        Buttons(p, Btn("✉ Mesaj şablonlarını düzenle", () => { if (DoTemplates != null) DoTemplates(); }));

        Head(p, "Otomatik gönderim");
        chkAutoWa = Check(p, "Günü gelen hastalara WhatsApp mesajını OTOMATİK gönder (yalnızca WhatsApp izni olan hastalar)", s.autoWa);
        chkAutoWa.Font = new Font(Font, FontStyle.Bold);
        // An empty stored time shows as 10:00. The text is checked in Validate_ and normalised to
        // hh:mm in ApplyTo.
        tWaTime = Row(p, "Her gün başlama saati", new TextBox { Text = string.IsNullOrEmpty(s.autoWaTime) ? "10:00" : s.autoWaTime, Width = U.P(80) }, "ör. 10:00");
        nWaMax = Row(p, "Günde en fazla kaç mesaj?", Num(1, 50, s.autoWaMax ?? 15));
        nGapMin = Row(p, "Mesajlar arası bekleme – en az", Num(5, 300, s.waGapMin ?? 20), "saniye");
        // The maximum can be set below the minimum here; Validate_ raises it to the minimum before
        // saving.
        nGapMax = Row(p, "Mesajlar arası bekleme – en çok", Num(5, 600, s.waGapMax ?? 40), "saniye");
        nWaIdle = Row(p, "Bilgisayar kaç saniye boşta kalınca göndermeye başlasın?", Num(5, 300, s.waIdleSec ?? 15), "saniye");
        chkWaDebt = Check(p, "Vadesi geçen borç hatırlatmasını da gönder (haftada en fazla bir kez)", s.autoWaDebt);
        chkWaTaksit = Check(p, "Taksit günü gelince hatırlatma gönder (gününde ve 3 gün geçince, taksit başına en çok iki mesaj)", s.autoWaTaksit);
        Note(p, "Otomatik gönderim bu bilgisayardaki WhatsApp Masaüstü ile yapılır; WhatsApp açık ve oturum açık olmalı. Öndeki pencere WhatsApp değilse göndermez. WhatsApp otomatik gönderimi kurallarına aykırı sayabilir; az sayıda ve izinli hastaya, aralıklı gönderim riski düşürür ama sıfırlamaz.");
    }

    void BuildBotanik()
    {
        FlowLayoutPanel p = Page("Otomasyon ve Medula", "\uD83D\uDC8A");
        Head(p, "Medula");
        // Several features are stored as "...Off" flags, so each box on this page shows the
        // negated flag and ApplyTo negates again.
        chkMedula = Check(p, "Medula'da açtığım hasta ilaç listesindeki raporlu ilaçları otomatik kaydet", !s.medulaAutoOff);
        Note(p, "Sarı işaretli (reçetedeki ilacın yerine başka ilaç verilmiş) satırlar hatırlatmaya eklenmez.");
        chkMedulaColor = Check(p, "Medula ilaç listesini renklendir (Medula ilaç listesini kendisi renklendirmeyen otomasyonlarda)", !s.medulaColorOff);
        Note(p, "İlaç adı pembe: günü gelmedi · yeşil: verilebilir. Aynı reçetenin satırları aynı renk; sona \"Yazılabilir Tarih\" sütunu eklenir. Yalnızca görünüş değişir, Medula'ya bir şey gönderilmez. Listeyi kendisi renklendiren otomasyonlarda bir şey değişmez.");

        Head(p, "Ekranı öğrenen okuyucu");
        chkLearn = Check(p, "Otomasyonun ekranında hasta adının yerini öğren ve oradan oku", !s.learnOff);
        Note(p, "Medula'da hasta açıkken ObmeRex, otomasyonunuzun ekranında aynı adın yerini öğrenir; en az 3 farklı hastada doğrulanınca Medula kapalıyken de hasta kartını açar. Medula ile çelişirse öğrendiğini bırakır. Ekrana bir şey yazmaz, yalnızca okur; hasta adı saklanmaz.");

        Head(p, "Yetki");
        // Elevation.Self is read once while the page is built, so the status text does not change
        // while the window is open.
        Note(p, "ObmeRex her zaman yönetici olarak çalışır: eczane otomasyonunuz yönetici olarak çalışsa bile Medula'yı okuyabilsin diye. Şu an: "
            + (Elevation.Self ? "yönetici olarak çalışıyor ✔" : "yönetici olarak ÇALIŞMIYOR – programı kapatıp yeniden açın."));

        Head(p, "Uyarı notu (alerji vb.)");
        chkAlertPopup = Check(p, "Uyarı notu olan hasta otomasyonda ya da Medula reçete ekranında açılınca büyük kırmızı uyarı göster (\"Gördüm\" diyene kadar kalır)", !s.alertPopupOff);
        Note(p, "Uyarı notu hasta kartındaki \"⚠ Uyarı notu\" alanıdır (ör. Penisilin alerjisi var). Uyarı, otomasyonda yazdığınız yeri kapatmaz ve klavyeyi almaz.");

        Head(p, "Reçete tutarını borca yazma");
        chkRxBtn = Check(p, "Medula reçete ekranında mavi tutarın yanında küçük \"➕ Borca yaz\" butonu göster", !s.rxBtnOff);
        Note(p, "Butona basınca tutar ve hasta adı sorulur, onaylarsanız hastanın veresiye borcuna yazılır. Otomasyona hiçbir şey yazılmaz.");

        Head(p, "Otomasyon uyarı kartı");
        chkCard = Check(p, "Otomasyonda hasta açılınca ekranın köşesinde uyarı kartı göster (borç, günü gelen ilaç, uyarı notu)", !s.cardOff);
        nCardSec = Row(p, "Kart kaç saniye açık kalsın?", Num(5, 120, s.cardSeconds ?? 25), "saniye");
        cmbCorner = Row(p, "Kart ekranın hangi köşesinde çıksın?", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(140) });
        cmbCorner.Items.AddRange(new object[] { "sağ alt", "sağ üst", "sol alt", "sol üst" });
        // A null corner selects "sağ alt". Any other stored text that is not in the list leaves
        // the selection at -1, which the next line resets to the first item.
        cmbCorner.SelectedItem = s.cardCorner ?? "sağ alt";
        if (cmbCorner.SelectedIndex < 0) cmbCorner.SelectedIndex = 0;

        Head(p, "Depo siparişi");
        cmbDepot = Row(p, "Medula'daki \"Sipariş\" düğmesi hangi depoyu açsın?", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(200) });
        cmbDepot.Items.Add("İlk basışta sor");
        cmbDepot.Items.AddRange(OrderSelectionDialog.Names);
        // A null depot, or a name not in OrderSelectionDialog.Names, leaves the index at -1. The
        // next line then picks entry 0, which ApplyTo saves as null.
        cmbDepot.SelectedItem = s.orderDepot;
        if (cmbDepot.SelectedIndex < 0) cmbDepot.SelectedIndex = 0;
        Note(p, "Stoku azalan ilacın yanındaki \"Sipariş\" düğmesi, ilacı seçtiğiniz deponun sitesinde tarayıcınızda açar; miktarı yazıp \"Siparişe Ekle\"ye basarsınız. ObmeRex sipariş vermez. Depo sitesine tarayıcınızda giriş yapmış olmanız gerekir.");

        Head(p, "Sağlık uyarısı");
        nHealth = Row(p, "Otomasyon / Medula açıkken kaç gündür okunamıyorsa uyarsın?", Num(1, 30, s.healthDays ?? 3), "gün");
        Note(p, "Otomasyon bir güncelleme alıp ekranını değiştirirse okuma durabilir; bu süre geçince saat yanında uyarı çıkar ve Sistem durumu'nda kırmızı görünür.");
    }

    void BuildBackup()
    {
        FlowLayoutPanel p = Page("Yedekleme", "\uD83D\uDCBE");
        // In local-only mode this page offers no second backup location and returns early, but it
        // still creates every control that ApplyTo reads.
        if (AppInfo.LocalOnly)
        {
            Head(p, "Veri yeri");
            Note(p, "🔒 Tüm hasta ve işlem bilgileri yalnızca bu bilgisayarda, şifreli (AES-256) tutulur. USB belleğe, buluta ya da başka bir yere kopya alınmaz; şifresiz dışa aktarma kapalıdır. Kayıtlar zincir mührüyle korunur: dosya program dışında değiştirilirse ya da eski bir kopyayla değiştirilirse açılışta fark edilir.");
            // ekranda görünmez, Kaydet'te okunur
            tBackup2 = new TextBox { Text = "" };
            // These two, like tBackup2 above, are never added to the page because ApplyTo reads
            // them anyway. With tBackup2 empty, a save replaces a stored backupDir2 with "" and
            // clears backup2LastOk.
            nOffsite = Num(0, 60, s.offsiteWarnDays ?? 7);
            nSecondKeep = Num(7, 730, s.secondKeep ?? 60);

            Head(p, "Bu bilgisayardaki yedekler");
            nDailyKeep = Row(p, "Günlük yedekler kaç gün saklansın?", Num(7, 730, s.dailyKeep ?? 90), "gün");
            nHourlyKeep = Row(p, "Saatlik yedeklerden kaç tane saklansın?", Num(3, 200, s.hourlyKeep ?? 24), "adet");

            Head(p, "Yedek testi");
            nTestDays = Row(p, "Yedekler kaç günde bir kendiliğinden denensin?", Num(1, 60, s.backupTestDays ?? 7), "gün");
            Note(p, "Son test: " + (string.IsNullOrEmpty(s.backupTestLast) ? "henüz yapılmadı" : s.backupTestLast + " – " + (s.backupTestResult ?? "")));
            Buttons(p,
                Btn("💾 Şimdi yedekle", () => { if (DoBackupNow != null) DoBackupNow(); }),
                Btn("🧪 Yedekleri şimdi test et", () => { if (DoTestBackups != null) DoTestBackups(); }));
            return;
        }

        Head(p, "Bilgisayar dışı yedek (önemli)");
        Note(p, "Disk bozulur ya da bilgisayar çalınırsa bu bilgisayardaki yedekler de gider. Yedeklerin bir kopyası mutlaka USB belleğe ya da bulut klasörüne gitmeli.");
        FlowLayoutPanel dirRow = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = true,
            MaximumSize = new Size(U.P(700), 0),
            Margin = new Padding(0, U.P(4), 0, 0),
        };
        // Read-only, so the path changes only through the buttons in this row; "Kaldır" sets it to
        // empty, which means no second location.
        tBackup2 = new TextBox { Width = U.P(340), ReadOnly = true, Text = s.backupDir2 ?? "", Margin = new Padding(0, U.P(4), U.P(6), 0) };
        U.Cue(tBackup2, "İkinci yedek yeri seçilmedi");
        dirRow.Controls.Add(tBackup2);
        dirRow.Controls.Add(Btn("Klasör seç...", () =>
        {
            using (FolderBrowserDialog fb = new FolderBrowserDialog
            {
                Description = "Yedeklerin kopyalanacağı klasörü seçin (USB bellek veya bulut klasörü)",
                ShowNewFolderButton = true,
            })
            {
                // The browser starts at the current path only when that folder still exists;
                // otherwise it opens at its default location.
                if (tBackup2.Text.Length > 0 && Directory.Exists(tBackup2.Text)) fb.SelectedPath = tBackup2.Text;
                if (fb.ShowDialog(this) == DialogResult.OK) tBackup2.Text = fb.SelectedPath;
            }
        }));
        // One button per cloud folder found. The path is copied into a local inside the loop so
        // that each button fills in its own folder.
        foreach (KeyValuePair<string, string> cf in CloudFolders())
        {
            string path = cf.Value;
            dirRow.Controls.Add(Btn("☁ " + cf.Key, () => { tBackup2.Text = path; }));
        }
        // Only removable drives that are ready get a button. The try is per drive, so an error
        // while reading one drive skips just that drive. A root such as "E:\" is labelled "USB
        // (E:)".
        foreach (DriveInfo drive in DriveInfo.GetDrives())
        {
            try
            {
                if (drive.DriveType != DriveType.Removable || !drive.IsReady) continue;
                string root = drive.RootDirectory.FullName;
                dirRow.Controls.Add(Btn("USB (" + root.TrimEnd('\\') + ")", () => { tBackup2.Text = root; }));
            }
            catch { }
        }
        dirRow.Controls.Add(Btn("Kaldır", () => { tBackup2.Text = ""; }));
        p.Controls.Add(dirRow);
        // The last-success line appears only when a second backup folder is already stored; the
        // encryption remark always follows.
        Note(p, (string.IsNullOrEmpty(s.backupDir2) ? ""
                : "Son başarılı kopya: " + (string.IsNullOrEmpty(s.backup2LastOk) ? "henüz yok" : s.backup2LastOk) + ".   ")
            + "Bulut klasörüne giden yedekler şifrelidir (açılış şifresi varsa); şifresizse KVKK açısından USB bellek daha güvenlidir.");
        Buttons(p, Btn("💾 Takılı USB belleği otomatik yedek belleği yap", () => { if (DoUsbSetup != null) DoUsbSetup(); }));
        nOffsite = Row(p, "Bilgisayar dışında bu kadar gündür yedek yoksa uyar", Num(0, 60, s.offsiteWarnDays ?? 7), "gün (0 = uyarma)");

        Head(p, "Yedek saklama");
        nDailyKeep = Row(p, "Günlük yedekler kaç gün saklansın?", Num(7, 730, s.dailyKeep ?? 90), "gün");
        nHourlyKeep = Row(p, "Saatlik yedeklerden kaç tane saklansın?", Num(3, 200, s.hourlyKeep ?? 24), "adet");
        nSecondKeep = Row(p, "USB / ikinci yerde kaç gün saklansın?", Num(7, 730, s.secondKeep ?? 60), "gün");

        Head(p, "Yedek testi");
        nTestDays = Row(p, "Yedekler kaç günde bir kendiliğinden denensin?", Num(1, 60, s.backupTestDays ?? 7), "gün");
        Note(p, "Son test: " + (string.IsNullOrEmpty(s.backupTestLast) ? "henüz yapılmadı" : s.backupTestLast + " – " + (s.backupTestResult ?? "")));
        Buttons(p,
            Btn("💾 Şimdi yedekle", () => { if (DoBackupNow != null) DoBackupNow(); }),
            Btn("🧪 Yedekleri şimdi test et", () => { if (DoTestBackups != null) DoTestBackups(); }),
            Btn("📂 Yedek klasörünü aç", () =>
            {
                // A failure to start the file explorer is ignored, so the button then simply does
                // nothing.
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Store.BackupDir + "\""); } catch { }
            }));
    }

    // Bu bilgisayarda bulunan bulut klasörleri (ad, yol); aynı yol bir kez
    static List<KeyValuePair<string, string>> CloudFolders()
    {
        List<KeyValuePair<string, string>> res = new List<KeyValuePair<string, string>>();
        // Skips empty paths, folders that do not exist and paths already listed, and swallows
        // errors from those checks. The order of the add calls is therefore the button order, and
        // the first name wins for a repeated path: when both OneDrive variables point to the same
        // folder, only one button appears.
        Action<string, string> add = (name, dir) =>
        {
            try
            {
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir) && !res.Any(x => x.Value == dir))
                    res.Add(new KeyValuePair<string, string>(name, dir));
            }
            catch { }
        };
        add("OneDrive", Environment.GetEnvironmentVariable("OneDrive"));
        add("OneDrive", Environment.GetEnvironmentVariable("OneDriveConsumer"));
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        add("Dropbox", Path.Combine(home, "Dropbox"));
        add("Google Drive", Path.Combine(home, "Google Drive"));
        // Looks for three subfolder names at the root of every ready drive and lists each one
        // found as "Google Drive"; an error while enumerating stops the scan but keeps the results
        // gathered so far.
        try
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                if (!drive.IsReady) continue;
                foreach (string sub in new[] { "My Drive", "Drive'ım", "Bilgisayarım" })
                    add("Google Drive", Path.Combine(drive.RootDirectory.FullName, sub));
            }
        }
        catch { }
        return res;
    }

    void BuildSecurity()
    {
        FlowLayoutPanel p = Page("Güvenlik", "\uD83D\uDD12");
        Head(p, "Açılış şifresi");
        tPw1 = Row(p, hasPw ? "Yeni açılış şifresi (değişmeyecekse boş)" : "Açılış şifresi (isteğe bağlı)",
            new TextBox { UseSystemPasswordChar = true, Width = U.P(220) });
        tPw2 = Row(p, "Şifre tekrar", new TextBox { UseSystemPasswordChar = true, Width = U.P(220) });
        // When Hesap.Session exists, the password belongs to the account. The boxes are disabled,
        // so both stay empty and pass Validate_, and no removal checkbox is created.
        if (Hesap.Session != null)
        {
            tPw1.Enabled = tPw2.Enabled = false;
            Note(p, "Açılış şifresi eczane hesabınızın şifresidir (" + Hesap.Session.user + "). Değiştirmek için: Ayarlar menüsü → 👤 Eczane hesabı → Şifre değiştir.");
        }
        else if (hasPw)
        {
            // chkRemove exists only in this case (password set, no session) and stays null
            // otherwise, which is why the recovery button, Validate_ and ApplyTo all check it for
            // null.
            chkRemove = Check(p, "Açılış şifresini kaldır (veriler şifresiz kalır – önerilmez)", false);
        }
        Note(p, "Şifre konunca veri dosyası ve tüm yedekler şifrelenir; bildirimlerde hasta adı gösterilmez.");

        Head(p, "Kurtarma anahtarı");
        // Three cases: a recovery key exists; a password exists but no key; or no password, where
        // a key can only be made after a password is saved.
        Note(p, Store.HasRecovery
            ? "✔ Kurtarma anahtarı var (" + (s.recCreated ?? "") + "). Şifre unutulursa şifre yerine kâğıttaki anahtar yazılır."
            : hasPw
                ? "⚠ Kurtarma anahtarı YOK. Şifre unutulursa veriler ve yedekler açılamaz. Hemen oluşturup yazdırın ve kasada saklayın."
                : "Açılış şifresi koyduktan sonra (Kaydet'e basınca) kurtarma anahtarı oluşturabilirsiniz.");
        // The recovery button is drawn as the accented one only when a password exists and no
        // recovery key has been made yet.
        Buttons(p, Btn("🔑 Kurtarma anahtarı oluştur / yazdır", () =>
        {
            // Refuses while a password change or removal is pending in this window, because
            // ApplyTo changes the password only after the save; the key would otherwise be made
            // for the old password.
            if (tPw1.Text.Length > 0 || (chkRemove != null && chkRemove.Checked))
            {
                MessageBox.Show(this, "Önce şifre değişikliğini Kaydet ile uygulayın, sonra kurtarma anahtarını oluşturun.", "Kurtarma anahtarı");
                return;
            }
            if (DoRecovery != null) DoRecovery();
        }, !Store.HasRecovery && hasPw));

        Head(p, "Personel");
        Buttons(p, Btn("👥 Personel girişleri", () => { if (DoStaff != null) DoStaff(); }));
        Note(p, "Personel tanımlıysa herkes kendi adı ve şifresiyle girer; silme, düzeltme, ayarlar ve geri yükleme yalnızca eczacı şifresiyle yapılır.");
    }

    void BuildLook()
    {
        FlowLayoutPanel p = Page("Görünüm", "\uD83C\uDFA8");
        Head(p, "Tema");
        Note(p, "Bir temaya tıklayın; Kaydet'e basınca program kapanıp seçilen temayla yeniden açılır.");
        // The grid gets a setter and a getter over ThemeKey, so clicking a tile only changes that
        // field; nothing is applied until ApplyTo.
        p.Controls.Add(ThemeGrid(k => { ThemeKey = k; }, () => ThemeKey));

        Head(p, "Yazı boyutu");
        cmbFont = Row(p, "Yazı boyutu (program yeniden açılınca)", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(160) });
        cmbFont.Items.AddRange(new object[] { "Normal", "Büyük", "Çok büyük" });
        // Clamps the level into 0..2 for the three entries, so a stored level of 5 shows "Çok
        // büyük" and a negative one shows "Normal".
        cmbFont.SelectedIndex = Math.Max(0, Math.Min(2, fontLevel));
    }

    // Tema kutucukları: her tema küçük bir önizleme olarak çizilir, seçili olan işaretlenir
    public static FlowLayoutPanel ThemeGrid(Action<string> pick, Func<string> current)
    {
        // Tiles keep no selection state of their own. Each paint asks current(), and a click calls
        // pick and then repaints every tile, so the old tile's mark disappears and the new one
        // gets it.
        FlowLayoutPanel grid = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = true,
            MaximumSize = new Size(U.P(700), 0),
            Margin = new Padding(0, U.P(4), 0, U.P(4)),
        };
        List<Panel> tiles = new List<Panel>();
        foreach (Theme.Palette pal in Theme.Palettes)
        {
            // Copied per iteration so each tile's paint and click handlers use their own palette.
            Theme.Palette pp = pal;
            Panel tile = new Panel
            {
                Width = U.P(160), Height = U.P(104),
                Margin = new Padding(0, 0, U.P(10), U.P(10)),
                Cursor = Cursors.Hand, BackColor = Theme.Bg,
            };
            // DoubleBuffered is a protected Control property, so it is set through reflection;
            // this lets each tile paint off-screen before showing.
            typeof(Panel).GetProperty("DoubleBuffered", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(tile, true, null);
            tile.Paint += (sender, e) =>
            {
                Graphics g = e.Graphics;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // Evaluated on every paint, so a tile's look follows whatever current() returns at
                // that moment.
                bool sel = current() == pp.Key;
                // Inset by 1.5 pixels on each side so the border, up to 3 pixels wide, stays
                // inside the tile.
                RectangleF r = new RectangleF(1.5f, 1.5f, tile.Width - 3, tile.Height - 3);
                // Draws a small window preview from the palette's own colours: background, a card
                // block, accent marks, text and subtext bars, then the palette name.
                using (GraphicsPath gp = Theme.Round(r, U.P(8)))
                using (SolidBrush b = new SolidBrush(pp.Bg))
                    g.FillPath(b, gp);
                using (SolidBrush b = new SolidBrush(pp.Card))
                    g.FillRectangle(b, U.P(44), U.P(12), tile.Width - U.P(56), U.P(46));
                using (SolidBrush b = new SolidBrush(pp.Accent))
                {
                    g.FillRectangle(b, U.P(10), U.P(14), U.P(3), U.P(12));
                    using (GraphicsPath gp = Theme.Round(new RectangleF(U.P(52), U.P(40), U.P(46), U.P(12)), U.P(3)))
                        g.FillPath(b, gp);
                }
                using (SolidBrush b = new SolidBrush(pp.Text))
                {
                    g.FillRectangle(b, U.P(16), U.P(17), U.P(20), U.P(4));
                    g.FillRectangle(b, U.P(52), U.P(20), U.P(70), U.P(5));
                }
                using (SolidBrush b = new SolidBrush(pp.Sub))
                {
                    g.FillRectangle(b, U.P(16), U.P(30), U.P(18), U.P(3));
                    g.FillRectangle(b, U.P(16), U.P(40), U.P(18), U.P(3));
                    g.FillRectangle(b, U.P(52), U.P(30), U.P(50), U.P(3));
                }
                using (Font f = new Font(U.FontName, 9f, sel ? FontStyle.Bold : FontStyle.Regular))
                    TextRenderer.DrawText(g, pp.Name, f,
                        new Rectangle(U.P(8), U.P(66), tile.Width - U.P(16), U.P(30)), pp.Text,
                        TextFormatFlags.EndEllipsis | TextFormatFlags.VerticalCenter);
                // A selected tile gets a 3-pixel border in Theme.Mix of the accent and white plus
                // a check mark; others get a 1-pixel Theme.Stroke border.
                using (GraphicsPath gp = Theme.Round(r, U.P(8)))
                using (Pen pen = new Pen(sel ? Theme.Mix(pp.Accent, Color.White, 0.1f) : Theme.Stroke, sel ? 3f : 1f))
                    g.DrawPath(pen, gp);
                if (sel)
                    using (Font f = new Font(U.FontName, 10f, FontStyle.Bold))
                        TextRenderer.DrawText(g, "✔", f,
                            new Rectangle(tile.Width - U.P(28), U.P(66), U.P(22), U.P(30)), pp.Accent,
                            TextFormatFlags.VerticalCenter);
            };
            tile.Click += delegate
            {
                pick(pp.Key);
                // Every tile is repainted, not just the clicked one, so the previously selected
                // tile loses its mark.
                foreach (Panel t in tiles) t.Invalidate();
            };
            tiles.Add(tile);
            grid.Controls.Add(tile);
        }
        return grid;
    }

    void BuildTwoPc()
    {
        // Two layouts: a local-network page when AppInfo.LocalOnly is set, otherwise a
        // shared-folder page. Both create lblShared, the three per-computer boxes, chkSync and
        // nSyncSec, since ApplyTo reads the last five.
        if (AppInfo.LocalOnly)
        {
            FlowLayoutPanel p = Page("Eczanedeki 2. bilgisayar", "\uD83D\uDDA5\uFE0F");
            Note(p, "🔒 ObmeRex'u eczanedeki ikinci bir bilgisayarda da (ör. tezgah + eczacı odası) kullanabilirsiniz. Veriler ana bilgisayardaki bir klasörde, şifreli durur; ikinci bilgisayar ona eczanenin kendi ağından (aynı modem / Wi-Fi) bağlanır. Bulut, USB ve internet klasörleri kabul edilmez – veriler eczaneden çıkmaz.");
            lblShared = new Label
            {
                AutoSize = true, MaximumSize = new Size(U.P(680), 0),
                Margin = new Padding(0, U.P(8), 0, U.P(4)),
                Font = new Font(U.FontName, 10f, FontStyle.Bold),
            };
            // If no MainForm is open, bagYazi stays null and the buttons that call into it are not
            // added.
            MainForm ana = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
            string bagYazi = ana == null ? null : ana.BagYazi();
            // Label priority: a change picked in this window, then the main form's connection
            // text, then the current Store state. After "Yalnızca bu bilgisayar", for example, ch
            // is "" and the label says data will stay local after saving.
            Action show = () =>
            {
                string ch = SharedFolderChange;
                if (ch != null)
                {
                    lblShared.Text = ch.Length == 0
                        ? "Kaydet'e basınca: veri yalnızca bu bilgisayarda tutulacak."
                        : "Kaydet'e basınca: veri şu eczane klasöründe tutulacak:\n" + ch;
                    return;
                }
                // bagYazi was read once when the page was built, so it does not follow connection
                // changes made while the window is open.
                if (bagYazi != null) { lblShared.Text = bagYazi; return; }
                lblShared.Text = Store.Shared ? "Şu an: eczane ağı – " + Store.DataDir : "Şu an: veri yalnızca bu bilgisayarda";
            };
            show();
            p.Controls.Add(lblShared);

            Head(p, "Kolay kurulum (önerilen)");
            Note(p, "1) Ana bilgisayarda (verilerin durduğu): \"İkinci bilgisayarı bağla\" → ekranda 6 haneli kod çıkar.\n2) İkinci bilgisayarda: ObmeRex'u kurulum.example'dan kurun → \"Ana bilgisayara bağlan\" → kodu yazın. Bu kadar.");
            Buttons(p,
                Btn("➕ İkinci bilgisayarı bağla", () => { if (DoPairHost != null) DoPairHost(); }, true),
                Btn("🔗 Ana bilgisayara bağlan (kodla)", () => { if (DoPairJoin != null) DoPairJoin(); }));
            // Each of these extra buttons is added only when its condition holds at build time, so
            // the page can show between zero and three of them.
            if (ana != null && ana.BagListeVar)
                Buttons(p, Btn("💻 Bağlı bilgisayarlar", () => { ana.ShowBagListe(this); }));
            if (ana != null && Bag.RolSimdi == "diger")
                Buttons(p, Btn("📍 Ana bilgisayarın adresini elle yaz", () => { ana.BagElleAdres(this); }));
            if (Bag.RolSimdi == "diger" && Bag.EskiVar(Store.PointerFile))
                Buttons(p, Btn("↩ Eski bağlantıya dön", () => { if (DoBagGeri != null) DoBagGeri(); }));

            Head(p, "Elle kurulum");
            // Rejects a path when no password existed at window open, or when LanPath.Allowed
            // refuses it, showing its reason. An accepted path is only recorded in
            // SharedFolderChange and takes effect after the save.
            Action<string> choose = path =>
            {
                if (!hasPw)
                {
                    MessageBox.Show(this, "Önce açılış şifresi gerekli (Güvenlik bölümü).", "Eczanedeki 2. bilgisayar",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                string why;
                if (!LanPath.Allowed(path, out why))
                {
                    MessageBox.Show(this, why, "Bu klasör kullanılamaz", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
                SharedFolderChange = path;
                show();
            };
            FlowLayoutPanel manual = new FlowLayoutPanel
            {
                AutoSize = true, WrapContents = true,
                MaximumSize = new Size(U.P(700), 0),
                Margin = new Padding(0, U.P(4), 0, 0),
            };
            manual.Controls.Add(Btn("🖥 Bu bilgisayar ana bilgisayar olsun", () =>
            {
                // CreateDirectory does nothing if the folder already exists; if it fails, the
                // error is shown and nothing is chosen.
                string dir = "C:\\ObmeRexOrtak";
                try { Directory.CreateDirectory(dir); }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "Klasör oluşturulamadı: " + ex.Message, Text);
                    return;
                }
                choose(dir);
            }));
            manual.Controls.Add(Btn("📁 Ağdaki ortak klasörü seç...", () =>
            {
                using (FolderBrowserDialog fb = new FolderBrowserDialog
                {
                    Description = "Ana bilgisayarın paylaştığı klasörü seçin: Ağ → ANA BİLGİSAYAR → ObmeRexOrtak",
                    ShowNewFolderButton = false,
                })
                {
                    if (fb.ShowDialog(this) == DialogResult.OK) choose(fb.SelectedPath);
                }
            }));
            // An empty string means returning to local-only storage, so it bypasses both the
            // password check and the path check.
            manual.Controls.Add(Btn("💻 Yalnızca bu bilgisayar", () => { SharedFolderChange = ""; show(); }));
            p.Controls.Add(manual);
            Note(p, "Kolay kurulum çalışmazsa: ana bilgisayarda \"Bu bilgisayar ana bilgisayar olsun\" → Kaydet; C:\\ObmeRexOrtak klasörünü Windows'ta paylaştırın (Özellikler → Paylaşım); ikinci bilgisayarda \"Ağdaki ortak klasörü seç\" ile o klasörü seçin. Ana bilgisayar açık olduğu sürece iki bilgisayar birlikte çalışır.");

            Head(p, "Bu bilgisayarda çalışsın");
            // These start from Local, not from Settings, so each computer keeps its own values.
            chkLocalWa = Check(p, "Otomatik WhatsApp gönderimi (yalnızca bir bilgisayarda açık olsun, yoksa aynı hastaya iki mesaj gidebilir)", Local.AutoWa);
            chkLocalMedula = Check(p, "Medula'dan otomatik raporlu ilaç kaydı", Local.Medula);
            chkLocalCard = Check(p, "Otomasyonda hasta açılınca uyarı kartı", Local.Card);

            Head(p, "Eşitleme");
            // Shown as the negation of syncOff; ApplyTo negates it back.
            chkSync = Check(p, EsitlemeYazi, !s.syncOff);
            // A null interval starts at 3 seconds, and the box allows 3 to 120.
            nSyncSec = Row(p, "Ortak klasör kaç saniyede bir kontrol edilsin?", Num(3, 120, s.syncSeconds ?? 3), "saniye");
            return;
        }

        FlowLayoutPanel f = Page("İki bilgisayar", "\uD83D\uDDA5\uFE0F");
        Note(f, "ObmeRex'u eczanedeki iki bilgisayarda (ör. kasa ve arka bilgisayar) birlikte kullanabilirsiniz. İki bilgisayar da aynı bulut klasörünü (OneDrive, Google Drive, Dropbox) ya da aynı ağdaki paylaşılan klasörü seçer. Her bilgisayar kendi dosyasına yazar, diğerinin değişikliklerini birkaç saniyede bir alır; aynı anda iki yerde çalışılsa bile kayıt kaybolmaz. Program güncellenince yeni sürüm diğer bilgisayara da kendiliğinden gider.");
        lblShared = new Label
        {
            AutoSize = true, MaximumSize = new Size(U.P(680), 0),
            Margin = new Padding(0, U.P(8), 0, U.P(4)),
            Font = new Font(U.FontName, 10f, FontStyle.Bold),
        };
        // Same priority as in the local-network layout, without a connection text: a pending
        // change first, otherwise the current Store state.
        Action showState = () =>
        {
            string ch = SharedFolderChange;
            if (ch != null)
            {
                lblShared.Text = ch.Length == 0
                    ? "Kaydet'e basınca: veri yalnızca bu bilgisayarda tutulacak."
                    : "Kaydet'e basınca: veri şu ortak klasörde tutulacak:\n" + ch;
                return;
            }
            lblShared.Text = Store.Shared ? "Şu an: ortak klasör – " + Store.DataDir : "Şu an: veri yalnızca bu bilgisayarda";
        };
        showState();
        f.Controls.Add(lblShared);

        FlowLayoutPanel g = new FlowLayoutPanel
        {
            AutoSize = true, WrapContents = true,
            MaximumSize = new Size(U.P(700), 0),
            Margin = new Padding(0, U.P(4), 0, 0),
        };
        // Requires a password that already existed at window open. Unlike the local-network layout
        // there is no path check, and the chosen path is only recorded until the save.
        Action<string> pick = path =>
        {
            if (!hasPw)
            {
                MessageBox.Show(this, "Hasta bilgileri başka bir yere (buluta) gideceği için önce açılış şifresi koymalısınız (Güvenlik bölümü). Şifre konunca veriler şifreli gider.",
                    "İki bilgisayar", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            SharedFolderChange = path;
            showState();
        };
        foreach (KeyValuePair<string, string> cf in CloudFolders())
        {
            string cloud = cf.Value;
            // Cloud buttons always point at an ObmeRex subfolder of the cloud root.
            g.Controls.Add(Btn("☁ " + cf.Key + "\\ObmeRex", () => { pick(Path.Combine(cloud, "ObmeRex")); }));
        }
        // A folder picked here goes through the same password check as the cloud buttons.
        g.Controls.Add(Btn("📁 Klasör seç...", () =>
        {
            using (FolderBrowserDialog fb = new FolderBrowserDialog
            {
                Description = "İki bilgisayarın da ulaşabildiği klasörü seçin (bulut klasörü ya da ağda paylaşılan klasör)",
                ShowNewFolderButton = true,
            })
            {
                if (fb.ShowDialog(this) == DialogResult.OK) pick(fb.SelectedPath);
            }
        }));
        g.Controls.Add(Btn("💻 Yalnızca bu bilgisayar", () => { SharedFolderChange = ""; showState(); }));
        f.Controls.Add(g);
        Note(f, "Bulut seçerseniz klasör yoksa oluşturulur. Bulut programı (OneDrive / Google Drive) bu bilgisayarda oturum açmış ve eşitliyor olmalı.");

        Head(f, "İkinci bilgisayara kurulum");
        Note(f, "1) Burada bulut klasörünü seçip Kaydet'e basın.\n2) İkinci bilgisayarda aynı bulut hesabıyla oturum açın; birkaç dakika sonra bulut klasöründe ObmeRex\\guncelleme\\ObmeRex-Kurulum.exe görünür.\n3) Onu çalıştırın, aynı klasörü seçin, Kur'a basın. İlk açılışta açılış şifreniz bir kez sorulur.\nBundan sonra bir bilgisayarda program güncellenince diğeri de kendiliğinden güncellenir.");

        Head(f, "Bu bilgisayarda çalışsın");
        chkLocalWa = Check(f, "Otomatik WhatsApp gönderimi (iki bilgisayarda birden açık olursa aynı hastaya iki mesaj gidebilir)", Local.AutoWa);
        chkLocalMedula = Check(f, "Medula'dan otomatik raporlu ilaç kaydı", Local.Medula);
        chkLocalCard = Check(f, "Otomasyonda hasta açılınca uyarı kartı", Local.Card);
        Note(f, "Bu üç seçenek yalnızca bu bilgisayar içindir. Otomatik WhatsApp'ı yalnızca bir bilgisayarda açık tutun; Medula kaydı ve uyarı kartı her bilgisayarda açık olabilir (her bilgisayar kendi ekranındaki reçeteyi kaydeder).");

        Head(f, "Eşitleme");
        chkSync = Check(f, EsitlemeYazi, !s.syncOff);
        nSyncSec = Row(f, "Ortak klasör kaç saniyede bir kontrol edilsin?", Num(3, 120, s.syncSeconds ?? 3), "saniye");
    }

    void BuildSystem()
    {
        FlowLayoutPanel p = Page("Sistem", "\uD83E\uDE7A");
        Head(p, "ObmeRex " + AppInfo.Version);
        // These paths are read once when the page is built.
        Note(p, "Derleme: " + AppInfo.BuildDate
            + "\nProgram klasörü: " + Store.Dir
            + "\nVeri dosyası: " + Store.DataFile
            + "\nHata günlüğü: " + Log.File_
            + "\nKaynak kod ve eski sürümler: " + Path.Combine(Store.Dir, "kaynak", "surumler"));
        Buttons(p, Btn("⬆ Güncellemeleri denetle", () => { if (DoCheckUpdate != null) DoCheckUpdate(); }, true));
        Buttons(p,
            Btn("🩺 Sistem durumu", () => { if (DoHealth != null) DoHealth(); }),
            Btn("📄 Hata günlüğü", () => { if (DoOpenLog != null) DoOpenLog(); }),
            Btn("📝 Sürüm notları", () => { if (DoNotes != null) DoNotes(); }),
            Btn("📂 Program klasörünü aç", () =>
            {
                try { System.Diagnostics.Process.Start("explorer.exe", "\"" + Store.Dir + "\""); } catch { }
            }));
    }

    // ------------------------------------------------------------------
    // Sonuç
    // ------------------------------------------------------------------
    bool Validate_()
    {
        // Password checks come first. A mismatch also catches one box filled and the other empty.
        // With an account session both boxes are disabled and empty, so these checks pass.
        if (tPw1.Text != tPw2.Text)
        {
            ShowPage("Güvenlik");
            MessageBox.Show(this, "Şifreler birbirini tutmuyor.", Text);
            return false;
        }
        // An empty password means "keep the current one". One to three characters are rejected, so
        // "abc" fails while "abcd" passes.
        if (tPw1.Text.Length > 0 && tPw1.Text.Length < 4)
        {
            ShowPage("Güvenlik");
            MessageBox.Show(this, "Şifre en az 4 karakter olmalı.", Text);
            return false;
        }
        // A blank IBAN is allowed and means none; any other text must pass Iban.Gecerli.
        if (tIban.Text.Trim().Length > 0 && !Iban.Gecerli(tIban.Text))
        {
            ShowPage("Genel");
            MessageBox.Show(this, "IBAN geçerli değil. TR ile başlayan 26 haneyi kontrol edin.", Text);
            tIban.Focus();
            return false;
        }
        TimeSpan t;
        // TimeSpan.TryParse also accepts a bare number as days, which the upper bound rejects. For
        // example "9:30" passes, "5" parses as five days and is refused, and "abc" does not parse.
        if (!TimeSpan.TryParse(tWaTime.Text.Trim(), out t) || t >= TimeSpan.FromDays(1))
        {
            ShowPage("WhatsApp ve mesaj");
            MessageBox.Show(this, "Başlama saatini 10:00 biçiminde yazın.", Text);
            return false;
        }
        // Not treated as an error: a maximum below the minimum is raised silently, so a minimum of
        // 30 with a maximum of 20 saves both as 30.
        if (nGapMax.Value < nGapMin.Value) nGapMax.Value = nGapMin.Value;
        // Removing the password needs an explicit Yes; the default button is No, and answering No
        // keeps the window open with everything else unchanged.
        if (chkRemove != null && chkRemove.Checked)
        {
            if (MessageBox.Show(this,
                "Açılış şifresi kaldırılsın mı?\n\nVeri dosyası ve bundan sonraki yedekler ŞİFRESİZ olur.",
                Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)
                != DialogResult.Yes)
                return false;
        }
        // The checks run in this order and stop at the first failure, each one first switching to
        // the page that holds the field.
        return true;
    }

    /// <summary>
    /// Copies every control into x and is meant to run after the window closed with OK. Some
    /// effects happen here directly rather than through x: AutoStart.Set, Store.ClearEncryption or
    /// Store.SetPassword, Theme.SaveTheme and Local.Save.
    /// </summary>
    public void ApplyTo(Settings x)
    {
        x.pharmacyName = tName.Text.Trim();
        x.address = tAddr.Text.Trim();
        x.phone = tPhone.Text.Trim();
        // Blank text is stored as null; otherwise the stored value is Iban.Sade of the text.
        x.iban = tIban.Text.Trim().Length == 0 ? null : Iban.Sade(tIban.Text);
        x.ibanAd = tIbanAd.Text.Trim().Length == 0 ? null : tIbanAd.Text.Trim();
        x.overdueDays = (int)nDays.Value;
        // Always a string here, because the constructor guarantees that one of the three items is
        // selected.
        x.defaultPay = cmbPay.SelectedItem as string;

        x.confirmDebt = chkConfirmDebt.Checked;
        x.exitOnClose = !chkTray.Checked;
        // Index 0 is the preview entry and -1 is no selection; both store null, so printing falls
        // back to the preview.
        x.receiptPrinter = cmbPrinter.SelectedIndex <= 0 ? null : cmbPrinter.SelectedItem as string;
        x.slipOnDebt = chkSlip.Checked;
        x.noStartDash = !chkDash.Checked;
        // Autostart is written on every save; a failure only shows a message and the remaining
        // settings are still copied.
        try { AutoStart.Set(chkAuto.Checked); }
        catch (Exception ex) { MessageBox.Show("Otomatik başlatma ayarlanamadı:\n" + ex.Message, "Ayarlar"); }

        // Leaves staleReport unset while it is still unset and the box equals what
        // Rem.StaleLimit(true, x) gives, so the computed default keeps applying. Once a value has
        // been stored, or the user enters a different number, the box's value is stored.
        if (x.staleReport != null || (int)nStaleRep.Value != Rem.StaleLimit(true, x))
            x.staleReport = (int)nStaleRep.Value;
        x.staleDays = (int)nStale.Value;
        x.remindBefore = (int)nRemind.Value;
        x.reportEarly = (int)nEarly.Value;
        x.reportWarn = (int)nReport.Value;
        x.expiryWarn = (int)nExpiry.Value;
        x.remOnStart = chkRemStart.Checked;
        x.soundOnRemind = chkSound.Checked;
        x.noBalloons = chkNoBalloon.Checked;
        x.msgDrugNames = chkDrugMsg.Checked;
        TimeSpan tWa;
        // Normalises the accepted text to hh:mm, so "9:5" is stored as "09:05"; text that does not
        // parse falls back to "10:00".
        x.autoWaTime = TimeSpan.TryParse(tWaTime.Text.Trim(), out tWa) && tWa < TimeSpan.FromDays(1)
            ? tWa.ToString(@"hh\:mm") : "10:00";
        x.autoWaMax = (int)nWaMax.Value;
        x.waGapMin = (int)nGapMin.Value;
        x.waGapMax = (int)nGapMax.Value;
        x.waIdleSec = (int)nWaIdle.Value;
        x.autoWaDebt = chkWaDebt.Checked;
        x.autoWaTaksit = chkWaTaksit.Checked;
        if (chkAutoWa.Checked && !x.autoWa) x.autoWaLastRun = null;   // yeniden açılınca bugünden sayar
        x.autoWa = chkAutoWa.Checked;
        x.medulaAutoOff = !chkMedula.Checked;
        x.cardOff = !chkCard.Checked;
        x.rxBtnOff = !chkRxBtn.Checked;
        x.medulaColorOff = !chkMedulaColor.Checked;
        x.learnOff = !chkLearn.Checked;
        x.alertPopupOff = !chkAlertPopup.Checked;
        x.cardSeconds = (int)nCardSec.Value;
        x.cardCorner = cmbCorner.SelectedItem as string;
        // Index 0 is the "ask on first press" entry, stored as null.
        x.orderDepot = cmbDepot.SelectedIndex > 0 ? cmbDepot.SelectedItem as string : null;
        x.healthDays = (int)nHealth.Value;
        // Null and "" count as the same folder. Changing the folder clears backup2LastOk, so a
        // success time from the old location is not shown for the new one.
        if ((x.backupDir2 ?? "") != tBackup2.Text) { x.backupDir2 = tBackup2.Text; x.backup2LastOk = null; }
        x.offsiteWarnDays = (int)nOffsite.Value;
        x.dailyKeep = (int)nDailyKeep.Value;
        x.hourlyKeep = (int)nHourlyKeep.Value;
        x.secondKeep = (int)nSecondKeep.Value;
        x.backupTestDays = (int)nTestDays.Value;

        // Removal is checked first, so if the removal box is ticked and a new password is typed
        // too, the password is removed and the typed one is ignored.
        if (chkRemove != null && chkRemove.Checked)
        {
            // Clearing hash and salt marks the data as unprotected, and Store.ClearEncryption is
            // called right away.
            x.pwHash = null; x.pwSalt = null;
            // şifreyle açılan kurtarma anahtarı da artık boş şifreyi açar — sil
            x.recHash = null; x.recSalt = null; x.recCreated = null;
            Store.ClearEncryption();
        }
        else if (tPw1.Text.Length > 0)
        {
            // A fresh salt from U.NewId is made on every password change; the hash comes from
            // U.Hash of that salt and the text, and the plain text goes only to Store.SetPassword.
            x.pwSalt = U.NewId();
            x.pwHash = U.Hash(x.pwSalt, tPw1.Text);
            Store.SetPassword(tPw1.Text);
        }
        // Gorunum: tikla degistirilir, Kaydet'te uygulanir ama yeniden acilis gerekir
        int fl = cmbFont.SelectedIndex;
        // bigFont is kept true for levels 1 and 2, matching the fallback the constructor uses when
        // fontLevel is missing.
        if (fl != fontLevel) { x.fontLevel = fl; x.bigFont = fl > 0; RestartNeeded = true; }
        // The theme is saved through Theme.SaveTheme, not into x; like the font change, it sets
        // RestartNeeded.
        if (ThemeKey != Theme.Current.Key) { Theme.SaveTheme(ThemeKey); RestartNeeded = true; }
        x.syncOff = !chkSync.Checked;
        x.syncSeconds = (int)nSyncSec.Value;
        // Local is written only when at least one of the three per-computer boxes differs from its
        // stored value.
        if (Local.AutoWa != chkLocalWa.Checked || Local.Medula != chkLocalMedula.Checked
            || Local.Card != chkLocalCard.Checked)
        {
            Local.AutoWa = chkLocalWa.Checked;
            Local.Medula = chkLocalMedula.Checked;
            Local.Card = chkLocalCard.Checked;
            Local.Save();
        }
    }
}
