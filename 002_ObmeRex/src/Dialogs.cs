/*
 * Modal data-entry dialogs for patients, account transactions, chronic-drug reminders, pending
 * drugs, call notes and record merges, all built on one shared form base. Each constructor adds
 * its inputs to the base's table grid in display order through Field, Span and Note, and calls
 * AddButtons last so the Save/Cancel row ends the layout. The OK handlers validate input and set
 * DialogResult back to None to keep the window open on bad input. After the dialog returns OK, the
 * caller reads the public properties or calls ApplyTo/ApplyExtra, which copy the control values
 * into the passed model object.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// Ortak pencere tabanı: tema, yazı tipi ve sütunlu form düzeni.
class DialogBase : Form
{
    /// <summary>
    /// Table that every field, note and button row is added to; its ColumnCount is the cols
    /// constructor argument, so items fill cells left to right and wrap to the next row.
    /// </summary>
    protected TableLayoutPanel grid;
    /// <summary>
    /// Width given to each field and its label at the moment Field, Span or Note creates it;
    /// subclasses must change it before adding controls, as later changes do not resize existing
    /// ones.
    /// </summary>
    protected int FieldW = U.P(360);
    /// <summary>
    /// Sets the fixed, centered, auto-sizing frame and adds the grid before Theme.Apply, so the
    /// grid is part of the form when the theme is applied.
    /// </summary>
    public DialogBase(string title, int cols = 1)
    {
        Text = title; Font = new Font(U.FontName, U.FontSize);
        FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        grid = new TableLayoutPanel { AutoSize = true, ColumnCount = cols, Padding = new Padding(U.P(16)), Dock = DockStyle.Fill };
        Controls.Add(grid);
        Theme.Apply(this);
        Load += delegate { Welcome.End(false); };   // ilk pencere açılınca karşılama metnini kapat
    }
    // Etiket + kontrol çifti yerleştirir; kontrole metin erişimi için tipli döner.
    protected T Field<T>(string label, T ctl) where T : Control
    {
        // Each field is a vertical label-over-control panel that takes exactly one grid cell; the
        // right margin separates neighbouring columns.
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
            Margin = new Padding(0, 0, U.P(14), 0) };
        // Height 0 in MaximumSize leaves the height unbounded, so a label longer than FieldW wraps
        // onto extra lines instead of widening the column.
        p.Controls.Add(new Label { Text = label, AutoSize = true, MaximumSize = new Size(FieldW, 0), ForeColor = Color.DimGray, Margin = new Padding(0, U.P(6), 0, U.P(2)) });
        ctl.Width = FieldW; ctl.Margin = new Padding(0);
        p.Controls.Add(ctl);
        grid.Controls.Add(p);
        return ctl;
    }
    /// <summary>
    /// Adds c on its own full-width row. The loop replays the grid's fill order to find the column
    /// the next control would start in. Example with 2 columns after one Field: the column count
    /// goes 0 → 1, so a zero-size filler label closes that row first. After two Fields it is back
    /// to 0 and no filler is needed.
    /// </summary>
    protected void Span(Control c)
    {
        // Mono's table layout throws instead of moving a full-width control that would start in a later
        // column to the next row; an empty cell ends the row first, as Windows leaves it.
        int col = 0;
        // A control whose span would overflow the row wraps and starts a new row, so the column
        // becomes its own span modulo ColumnCount rather than the plain sum.
        foreach (Control x in grid.Controls) { int s = Math.Min(grid.GetColumnSpan(x), grid.ColumnCount); col = (col + s > grid.ColumnCount ? s : col + s) % grid.ColumnCount; }
        if (col != 0) grid.Controls.Add(new Label { Size = Size.Empty, Margin = Padding.Empty });
        grid.Controls.Add(c); grid.SetColumnSpan(c, grid.ColumnCount);
    }
    /// <summary>
    /// Full-width gray hint text; its maximum width covers all columns, so it wraps at the grid's
    /// full width.
    /// </summary>
    protected void Note(string text)
    {
        Span(new Label { Text = text, AutoSize = true, MaximumSize = new Size(FieldW * grid.ColumnCount, 0),
            ForeColor = Color.Gray, Font = new Font(U.FontName, 8.5f), Margin = new Padding(0, U.P(8), 0, 0) });
    }
    // Alt sıra: sağda Kaydet / Vazgeç.
    protected Button AddButtons(string okText = "Kaydet")
    {
        // RightToLeft flow puts the first-added OK button at the far right with Cancel to its
        // left.
        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Margin = new Padding(0, U.P(12), 0, 0) };
        var ok = U.Btn(okText, U.Accent); ok.DialogResult = DialogResult.OK;
        var cancel = U.Btn("Vazgeç", null); cancel.DialogResult = DialogResult.Cancel;
        panel.Controls.Add(ok); panel.Controls.Add(cancel);
        // Span puts the button row on its own full-width line, even after an odd number of fields.
        // AcceptButton and CancelButton tie Enter and Escape to these buttons.
        Span(panel); AcceptButton = ok; CancelButton = cancel;
        return ok;
    }
}

// Hasta ekle/düzenle. c == null → yeni.
class CustomerDialog : DialogBase
{
    /// <summary>
    /// tDevir is created only for a new patient, so every read of it checks for null.
    /// </summary>
    TextBox tName, tPhone, tNote, tGroup, tTags, tLimit, tDevir;
    TextBox tAlert, tRelName, tRelPhone;
    CheckBox chkBirth, chkWa, chkToRel;
    DateTimePicker dBirth;
    /// <summary>
    /// Static, so its value stays shared across all CustomerDialog instances until the caller
    /// replaces it.
    /// </summary>
    public static string[] FamilyList;   // pencere açılmadan önce çağıran doldurur

    public bool CWaConsent { get { return chkWa.Checked; } }
    /// <summary>
    /// Copies the fields that the C* properties do not cover. waToRel is stored as true or null,
    /// never false. Consent is not written here and is read through CWaConsent.
    /// </summary>
    public void ApplyExtra(Customer c)
    {
        c.alert = tAlert.Text.Trim();
        c.relName = tRelName.Text.Trim();
        c.relPhone = tRelPhone.Text.Trim();
        c.waToRel = chkToRel.Checked ? (bool?)true : null;
    }

    /// <summary>
    /// Example: typing "yılmaz ailesi" while the list holds "Yılmaz ailesi" returns the list's
    /// spelling. The comparison follows the current culture's case rules, and an unmatched name is
    /// returned trimmed as typed.
    /// </summary>
    public string CGroup  // adı listede tam olarak varsa o yazım (büyük/küçük fark etmez) yeğlenir
    {
        get
        {
            string g = tGroup.Text.Trim();
            if (FamilyList != null) foreach (string f in FamilyList)
                if (string.Equals(f, g, StringComparison.CurrentCultureIgnoreCase)) return f;
            return g;
        }
    }
    /// <summary>
    /// Normalizes the comma list by trimming items and dropping empty ones: " a, ,b ," becomes "a,
    /// b".
    /// </summary>
    public string CTags { get { return string.Join(", ", tTags.Text.Split(',').Select(x => x.Trim()).Where(x => x.Length > 0)); } }
    /// <summary>
    /// null means no limit, whether the box is empty or holds text that cannot be parsed; the OK
    /// handler rejects the unparsable case before the dialog closes.
    /// </summary>
    public decimal? CLimit { get { decimal v; return U.TryParseAmount(tLimit.Text, out v) ? v : (decimal?)null; } }
    /// <summary>
    /// Returns 0 both when editing an existing patient, where the box does not exist, and when the
    /// box holds no parsable amount.
    /// </summary>
    public decimal CDevir { get { decimal v; return tDevir != null && U.TryParseAmount(tDevir.Text, out v) ? v : 0; } }
    public string CName { get { return tName.Text.Trim(); } }
    public string CPhone { get { return tPhone.Text.Trim(); } }
    public string CNote { get { return tNote.Text.Trim(); } }
    /// <summary>
    /// An empty string, not null, means the birth date is unknown. Otherwise the date is stored as
    /// yyyy-MM-dd.
    /// </summary>
    public string CBirth { get { return chkBirth.Checked ? dBirth.Value.ToString("yyyy-MM-dd") : ""; } }

    /// <summary>
    /// Two-column layout with narrower fields. Editing c fills the controls after they are all
    /// created, and AddButtons comes last.
    /// </summary>
    public CustomerDialog(string title, Customer c) : base(title, 2)
    {
        FieldW = U.P(330);
        tName = Field("Hasta adı soyadı *", new TextBox());
        tPhone = Field("Telefon", new TextBox());
        chkBirth = new CheckBox { Text = "Doğum tarihi biliniyor", AutoSize = true, Margin = new Padding(0, U.P(10), 0, 0) };
        Span(chkBirth);
        // Disabled until the checkbox is ticked. The 50-years-ago default sits inside the MaxDate
        // limit of today.
        dBirth = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = FieldW, Enabled = false, MaxDate = DateTime.Today, Value = DateTime.Today.AddYears(-50) };
        Span(dBirth);
        chkBirth.CheckedChanged += delegate { dBirth.Enabled = chkBirth.Checked; };
        tNote = Field("Adres / Not (ör. hasta yakını, kurum)", new TextBox { Multiline = true, Height = U.P(60) });
        tGroup = Field("Aile / kurum hesabı (ör. \"Yılmaz ailesi\", \"Huzurevi\") – aynı adı yazdığınız hastaların borcu birlikte gösterilir", new TextBox());
        // Suggestions come from FamilyList as it stands when the dialog is built, and any other
        // group name can still be typed.
        if (FamilyList != null && FamilyList.Length > 0)  // yazarken önerilen, ama serbest bırakılan aile adları
        {
            var src = new AutoCompleteStringCollection(); src.AddRange(FamilyList);
            tGroup.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            tGroup.AutoCompleteSource = AutoCompleteSource.CustomSource;
            tGroup.AutoCompleteCustomSource = src;
        }
        tTags = Field("Etiketler (virgülle; ör. personel, komşu, güvenilir)", new TextBox());
        tLimit = Field("Borç limiti ₺ (boş = limitsiz)", new TextBox());
        if (c == null) tDevir = Field("Eski defterden devreden borç ₺ (varsa)", new TextBox());
        tAlert = Field("⚠ Uyarı notu – hasta açılınca kırmızı gösterilir (ör. penisilin alerjisi, veresiye verme)", new TextBox { ForeColor = U.Red });
        tRelName = Field("Hasta yakını adı (ör. oğlu Mehmet)", new TextBox());
        tRelPhone = Field("Hasta yakını telefonu", new TextBox());
        chkToRel = new CheckBox { Text = "WhatsApp mesajları hasta yerine yakınına gitsin", AutoSize = true, Margin = new Padding(0, U.P(24), 0, 0) };
        // Added without Span, so it takes one column cell, unlike the full-width checkboxes.
        grid.Controls.Add(chkToRel);
        chkWa = new CheckBox { Text = "💬 Hasta (veya yakını), eczaneden WhatsApp ile mesaj almayı kabul etti (KVKK açık rıza)", AutoSize = true, Margin = new Padding(0, U.P(10), 0, 0) };
        Span(chkWa);
        if (c != null)
        {
            tAlert.Text = c.alert ?? ""; tRelName.Text = c.relName ?? ""; tRelPhone.Text = c.relPhone ?? "";
            // Only an explicit true ticks these boxes, so a null or false stored value shows
            // unticked.
            chkToRel.Checked = c.waToRel == true; chkWa.Checked = c.waConsent == true;
            tGroup.Text = c.group ?? ""; tTags.Text = c.tags ?? "";
            tLimit.Text = c.limit.HasValue ? U.AmountText(c.limit.Value) : "";
            tName.Text = c.name; tPhone.Text = c.phone; tNote.Text = c.note;
            // Setting Checked here fires the CheckedChanged handler above, which enables the date
            // picker for the loaded value.
            if (!string.IsNullOrEmpty(c.birthDate)) { chkBirth.Checked = true; dBirth.Value = U.ToDate(c.birthDate); }
        }

        var ok = AddButtons();
        // Setting DialogResult to None after the OK button's click cancels the automatic close, so
        // the user can correct the field.
        ok.Click += delegate
        {
            if (CName.Length == 0) { MessageBox.Show(this, "Hasta adı boş olamaz.", title); DialogResult = DialogResult.None; tName.Focus(); return; }
            decimal v;
            if (tLimit.Text.Trim().Length > 0 && !U.TryParseAmount(tLimit.Text, out v))
            { MessageBox.Show(this, "Borç limiti geçerli bir tutar olmalı.", title); DialogResult = DialogResult.None; return; }
            // Unlike the checks above, this last check needs no return, as nothing follows it.
            if (tDevir != null && tDevir.Text.Trim().Length > 0 && !U.TryParseAmount(tDevir.Text, out v))
            { MessageBox.Show(this, "Devir borcu geçerli bir tutar olmalı.", title); DialogResult = DialogResult.None; }
        };
    }
}

// Hesap hareketi düzenle.
class TxDialog : DialogBase
{
    ComboBox cType, cPay;
    DateTimePicker dDate;
    TextBox tAmount, tDesc, tRx;
    NumericUpDown nQty;
    /// <summary>
    /// Filled only by a successful parse in the OK handler; ApplyTo writes it as the amount, so
    /// ApplyTo is meaningful only after OK.
    /// </summary>
    decimal amount;
    public TxDialog(Tx t) : base("İşlemi Düzenle", 1)
    {
        cType = Field("Tür", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        cType.Items.AddRange(new object[] { "Borç (veresiye)", "Ödeme (tahsilat)" });
        dDate = Field("Tarih", new DateTimePicker { Format = DateTimePickerFormat.Short }); dDate.Value = U.ToDate(t.date);
        tDesc = Field("İlaç / ürün adı  (ödemede: not)", new TextBox { Text = t.desc ?? "" });
        // The stored quantity is clamped to the control's 0–999 range before assignment, because
        // NumericUpDown rejects values outside Minimum..Maximum.
        nQty = Field("Adet", new NumericUpDown { Minimum = 0, Maximum = 999, Value = Math.Min(999, Math.Max(0, t.qty)) });
        tRx = Field("Reçete no", new TextBox { Text = t.rxNo ?? "" });
        cPay = Field("Ödeme şekli", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        cPay.Items.AddRange(new object[] { "Nakit", "Kredi Kartı", "Havale/EFT" });
        // A payment method not among the three items, including null or empty, falls back to the
        // first item.
        int pi = cPay.Items.IndexOf(t.payMethod ?? ""); cPay.SelectedIndex = pi < 0 ? 0 : pi;
        tAmount = Field("Tutar (₺)", new TextBox { Text = U.AmountText(t.amount) });
        // Index 0 is a debt, which uses quantity and prescription number; index 1 is a payment,
        // which uses a payment method.
        cType.SelectedIndexChanged += delegate
        {
            bool isB = cType.SelectedIndex == 0;
            nQty.Enabled = tRx.Enabled = isB;
            cPay.Enabled = !isB;
        };
        // Set after the handler is attached so the enabled states match the loaded type at once.
        // Any type other than "borc" shows as a payment.
        cType.SelectedIndex = t.type == "borc" ? 0 : 1;

        var ok = AddButtons();
        ok.Click += delegate
        {
            if (!U.TryParseAmount(tAmount.Text, out amount))
            { MessageBox.Show(this, "Geçerli bir tutar girin.", Text); DialogResult = DialogResult.None; }
        };
    }
    /// <summary>
    /// Fields that do not belong to the chosen type are cleared rather than kept: a payment gets
    /// quantity 0 and an empty prescription number, and a debt gets an empty payment method.
    /// </summary>
    public void ApplyTo(Tx t)
    {
        bool isB = cType.SelectedIndex == 0;
        t.type = isB ? "borc" : "odeme";
        t.date = dDate.Value.ToString("yyyy-MM-dd");
        t.desc = tDesc.Text.Trim();
        t.amount = amount;
        t.qty = isB ? (int)nQty.Value : 0;
        t.rxNo = isB ? tRx.Text.Trim() : "";
        t.payMethod = isB ? "" : (string)cPay.SelectedItem;
    }
}

// Kronik ilaç hatırlatması.
class ReminderDialog : DialogBase
{
    TextBox tDrug, tNote;
    NumericUpDown nInt;
    DateTimePicker dLast, dRep;
    CheckBox chkRep, chkRap;
    Label lblNext;
    public ReminderDialog(string title, Reminder r, AutoCompleteStringCollection drugs) : base(title, 1)
    {
        tDrug = Field("İlaç adı *", new TextBox { AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.CustomSource, AutoCompleteCustomSource = drugs });
        nInt = Field("Kaç günde bir alınıyor? (ör. bir kutu 30 gün yetiyorsa 30)", new NumericUpDown { Minimum = 1, Maximum = 365, Value = 30 });
        dLast = Field("Son alım tarihi", new DateTimePicker { Format = DateTimePickerFormat.Short });
        // New reminders start checked; existing ones follow Rem.IsRaporlu.
        chkRap = new CheckBox { Text = "Raporlu ilaç (" + Rem.EarlyDays + " gün erken alınabilir)", AutoSize = true,
            Checked = r == null || Rem.IsRaporlu(r), Margin = new Padding(0, U.P(10), 0, 0) };
        Span(chkRap);
        chkRep = new CheckBox { Text = "Rapor bitiş tarihi var", AutoSize = true, Margin = new Padding(0, U.P(10), 0, 0) };
        Span(chkRep);
        // Disabled until "Rapor bitiş tarihi var" is ticked. It is not wired to the preview label,
        // so the report end never changes the shown date.
        dRep = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = FieldW, Enabled = false };
        Span(dRep);
        chkRep.CheckedChanged += delegate { dRep.Enabled = chkRep.Checked; };
        tNote = Field("Not (ör. doz, hasta yakını gelecek)", new TextBox());
        lblNext = new Label { AutoSize = true, ForeColor = U.Accent, Font = new Font(U.FontName, 10, FontStyle.Bold), Margin = new Padding(0, U.P(10), 0, 0) };
        Span(lblNext);
        // Preview of the next date. Example: last purchase 01.03 with interval 30 gives due 31.03.
        // When the report box is ticked and Rem.EarlyDays is positive, the earlier date due −
        // EarlyDays is shown first with the normal date in brackets.
        EventHandler upd = delegate
        {
            DateTime due = dLast.Value.Date.AddDays((int)nInt.Value);
            if (chkRap.Checked && Rem.EarlyDays > 0)
                lblNext.Text = "Alınabileceği gün: " + due.AddDays(-Rem.EarlyDays).ToString("dd.MM.yyyy, dddd", U.TR)
                    + "\n(normal tarih " + due.ToString("dd.MM.yyyy") + ", raporlu olduğu için " + Rem.EarlyDays + " gün erken)";
            else lblNext.Text = "Sonraki alım günü: " + due.ToString("dd.MM.yyyy, dddd", U.TR);
        };
        // These handlers also fire while an existing reminder is being loaded below.
        nInt.ValueChanged += upd; dLast.ValueChanged += upd; chkRap.CheckedChanged += upd;
        if (r != null)
        {
            // Clamped to 1–365 before assignment so a stored interval outside the control's range
            // can be loaded.
            tDrug.Text = r.drug; nInt.Value = Math.Max(1, Math.Min(365, r.intervalDays));
            dLast.Value = U.ToDate(r.lastDate);
            if (!string.IsNullOrEmpty(r.reportEnd)) { chkRep.Checked = true; dRep.Value = U.ToDate(r.reportEnd); }
            tNote.Text = r.note ?? "";
        }
        else dRep.Value = DateTime.Today.AddMonths(6);  // 6 aylık rapor sık görülen
        // Called directly so the label is filled even when loading changed no value and no handler
        // fired.
        upd(null, null);
        var ok = AddButtons();
        ok.Click += delegate
        {
            if (tDrug.Text.Trim().Length == 0) { MessageBox.Show(this, "İlaç adını yazın.", Text); DialogResult = DialogResult.None; tDrug.Focus(); }
        };
    }
    /// <summary>
    /// The report end is stored as an empty string when its box is unticked, whatever date the
    /// picker still shows.
    /// </summary>
    public void ApplyTo(Reminder r)
    {
        r.drug = tDrug.Text.Trim();
        r.intervalDays = (int)nInt.Value;
        r.lastDate = dLast.Value.ToString("yyyy-MM-dd");
        r.reportEnd = chkRep.Checked ? dRep.Value.ToString("yyyy-MM-dd") : "";
        r.raporlu = chkRap.Checked;
        r.note = tNote.Text.Trim();
    }
}

// Eczanede olmayan / bekleyen ilaç: emanet, reçete, sipariş ya da eve teslimat.
class PendingDialog : DialogBase
{
    TextBox tDrug, tNote;
    NumericUpDown nQty;
    DateTimePicker dDue;
    public string Drug { get { return tDrug.Text.Trim(); } }
    public int Qty { get { return (int)nQty.Value; } }
    public string NoteText { get { return tNote.Text.Trim(); } }
    /// <summary>
    /// dDue exists only for the "teslimat" kind, so every other kind yields null.
    /// </summary>
    public string Due { get { return dDue != null ? dDue.Value.ToString("yyyy-MM-dd") : null; } }  // null: teslimat dışı türler
    /// <summary>
    /// kind picks the title, hint and drug label. Any value other than emanet, teslimat or recete
    /// is treated as an order.
    /// </summary>
    public PendingDialog(string kind, AutoCompleteStringCollection drugs) : base(
        kind == "emanet" ? "Emanet İlaç (eksik verildi)" : kind == "teslimat" ? "Eve Teslimat" : kind == "recete" ? "Reçetesi Sonra Gelecek" : "Sipariş (gelince haber ver)", 1)
    {
        // Called before any Field so the hint sits on the top row at full width.
        Note(kind == "emanet" ? "Hastaya eksik verilen, sonra verilecek ilaç. Depodan gelince \"Geldi\", hastaya verince \"Verildi\" işaretleyin."
            : kind == "recete" ? "Reçetesiz verilen, reçetesi sonra getirilecek ilaç. Reçete gelince \"Reçete geldi\" işaretleyin. 3 günü geçen reçeteler \"Bugün aranacaklar\" listesine düşer."
            : kind == "teslimat" ? "Hastanın evine götürülecek ilaçlar. Adres hasta kartındaki \"Adres / Not\" alanından alınır; kurye listesi Günlük İşler menüsünden yazdırılır."
            : "Eczanede olmayan, sipariş edilen ilaç. Gelince \"Geldi\" işaretleyin; hasta \"Bugün aranacaklar\" listesine düşer.");
        tDrug = Field(kind == "teslimat" ? "Götürülecek ilaçlar *" : "İlaç adı *", new TextBox { AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.CustomSource, AutoCompleteCustomSource = drugs });
        // Delivery date defaults to today and appears between the drug and quantity fields.
        if (kind == "teslimat") dDue = Field("Teslim günü", new DateTimePicker { Format = DateTimePickerFormat.Long, Value = DateTime.Today });
        nQty = Field("Adet", new NumericUpDown { Minimum = 1, Maximum = 999, Value = 1 });
        tNote = Field("Not (isteğe bağlı)", new TextBox());
        var ok = AddButtons();
        ok.Click += delegate
        {
            if (Drug.Length == 0) { MessageBox.Show(this, "İlaç adını yazın.", Text); DialogResult = DialogResult.None; }
        };
    }
}

// Aranan hastaya konu, sonuç ve not kaydı.
class CallDialog : DialogBase
{
    ComboBox cReason, cResult;
    TextBox tNote;
    /// <summary>
    /// Both combos are drop-down lists with a selection set in the constructor, so these return one
    /// of the listed strings.
    /// </summary>
    public string Reason { get { return (string)cReason.SelectedItem; } }
    public string Result { get { return (string)cResult.SelectedItem; } }
    public string NoteText { get { return tNote.Text.Trim(); } }
    public CallDialog(string reason) : base("Arama / Not Kaydet", 1)
    {
        cReason = Field("Konu", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        cReason.Items.AddRange(new object[] { "ilaç", "sipariş", "emanet", "borç", "taksit", "söz", "takip", "diğer" });
        // A reason not in the list, including null, falls back to "diğer".
        cReason.SelectedItem = cReason.Items.Contains(reason) ? reason : "diğer";
        cResult = Field("Sonuç", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        // Uzak.Liste'nin okuduğu takip sonuçları da seçilebilir.
        cResult.Items.AddRange(new object[] { "Ulaşıldı", "Ulaşılamadı", "Gelecek", "Mesaj gönderildi", "Not", Uzak.Birak, Uzak.Donus });
        cResult.SelectedIndex = 0;
        tNote = Field("Not (ör. \"Cuma gelecek\", \"Kızı alacak\")", new TextBox { Multiline = true, Height = U.P(60) });
        // No validation handler is added; OK closes with whatever is selected.
        AddButtons("Kaydet");
    }
}

// Aynı kişinin iki kaydını birleştir: kaynak kaydın hareket/hatırlatmaları seçilen hastaya taşınır.
class MergeDialog : DialogBase
{
    ComboBox cmb;
    /// <summary>
    /// Returns null if no item is selected; otherwise the id behind the chosen display text.
    /// </summary>
    public string TargetId { get { var it = cmb.SelectedItem as Item; return it != null ? it.Id : null; } }
    /// <summary>
    /// The combo shows ToString, so the text carries the name, age and phone while the id stays
    /// hidden.
    /// </summary>
    class Item { public string Id; public string Text; public override string ToString() { return Text; } }
    public MergeDialog(Customer src, System.Collections.Generic.List<Customer> others) : base("Hastaları Birleştir", 1)
    {
        FieldW = U.P(420);
        Note("\"" + src.name + "\" kaydının tüm işlemleri ve hatırlatmaları seçeceğiniz hastaya taşınır; aynı ilacın iki hatırlatması varsa daha yeni olanı kalır. \"" + src.name + "\" kaydı silinenler kutusuna gider.");
        cmb = Field("Hangi hastayla birleştirilsin?", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        string nsrc = U.Norm(src.name);
        int def = -1, ix = 0;
        // Candidates are sorted by name with Turkish culture rules, ignoring case.
        foreach (var c in others.OrderBy(c => c.name, StringComparer.Create(U.TR, true)))
        {
            int? age = U.Age(c.birthDate);
            // Age in parentheses only when U.Age returns a value; the phone is added only when
            // present.
            cmb.Items.Add(new Item { Id = c.id, Text = c.name + (age.HasValue ? " (" + age.Value + ")" : "") + (string.IsNullOrEmpty(c.phone) ? "" : "  " + c.phone) });
            string n = U.Norm(c.name);
            // Preselects the first sorted candidate whose U.Norm name starts with the source's, is
            // a prefix of it, or equals it once spaces are removed. Example: "ali veli" and "ali
            // veli kaya" match by prefix. Source names of two characters or fewer never preselect.
            if (def < 0 && nsrc.Length > 2 && (n.StartsWith(nsrc) || nsrc.StartsWith(n) || n.Replace(" ", "") == nsrc.Replace(" ", ""))) def = ix;
            ix++;
        }
        // With no match, def is −1 and the first item is selected.
        cmb.SelectedIndex = Math.Max(def, 0);
        AddButtons("Birleştir");
    }
}
