/*
 * Collects one pending medicine entry for a patient: the patient, kind, drug, quantity, a due day
 * for home delivery, a note and an optional alarm time. The constructor builds the fields through
 * the base dialog helpers. It also wires the alarm checkbox, the quick-pick buttons and the kind
 * combo to enable or preset the controls that depend on them. On save, the click handler validates
 * the input and resolves the typed patient text to a Customer, keeping the dialog open while
 * anything is unresolved. Callers read the results from the public properties; Patient stays null
 * when the user agrees to add a new patient, and PatientText then holds the name.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Linq;
using System.Media;
using System.Text;
using System.Text.RegularExpressions;
using System.Timers;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

class PendingAnyDialog : DialogBase
{
    TextBox tPatient;
    TextBox tDrug;
    TextBox tNote;
    ComboBox cKind;
    NumericUpDown nQty;
    DateTimePicker dDue;
    DateTimePicker dAlarmDay;
    ComboBox cHour, cMin;
    Panel pTime;
    Panel pQuick;
    CheckBox chkAlarm;
    readonly List<Customer> customers;
    public Customer Patient;

    /// <summary>
    /// The order matches the cKind items, so SelectedIndex indexes this array directly; Kind treats
    /// -1 as 0.
    /// </summary>
    public static readonly string[] Kinds = { "siparis", "emanet", "teslimat", "recete" };

    public string Kind { get { return Kinds[Math.Max(0, cKind.SelectedIndex)]; } }
    public string Drug { get { return tDrug.Text.Trim(); } }
    public int Qty { get { return (int)nQty.Value; } }
    public string NoteText { get { return tNote.Text.Trim(); } }
    /// <summary>
    /// Only home delivery carries a due day, formatted as yyyy-MM-dd; every other kind yields null.
    /// </summary>
    public string Due { get { return Kind == "teslimat" ? dDue.Value.ToString("yyyy-MM-dd") : null; } }
    public string PatientText { get { return tPatient.Text.Trim(); } }
    public DateTime? AlarmAt
    {
        get
        {
            if (!chkAlarm.Checked) return null;
            // The hour combo lists 00–23, so its index is the hour, and each minute index stands
            // for 5 minutes: indexes 14 and 6 give 14:30 on the chosen day.
            return dAlarmDay.Value.Date.AddHours(Math.Max(0, cHour.SelectedIndex)).AddMinutes(5 * Math.Max(0, cMin.SelectedIndex));
        }
    }
    void SetAlarm(DateTime t)
    {
        // Rounds up to the next multiple of five: 10:32 gets +3 and becomes 10:35, while 10:35
        // gets (5-0)%5 = 0. At 23:58 the result rolls over to 00:00 the next day.
        t = t.AddMinutes((5 - t.Minute % 5) % 5);
        t = new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);
        // A date before MinDate is raised to MinDate, because assigning an earlier Value to a
        // DateTimePicker throws.
        if (t.Date < dAlarmDay.MinDate) t = dAlarmDay.MinDate;
        // The minute is now a multiple of five, so Minute / 5 stays within the 12 minute items.
        dAlarmDay.Value = t.Date; cHour.SelectedIndex = t.Hour; cMin.SelectedIndex = t.Minute / 5;
        dAlarmDay.Invalidate();
    }
    /// <summary>
    /// Both label forms feed the autocomplete list, and the save handler compares the typed text to
    /// them exactly; PhoneLabel returns null for a customer without a phone, so no phone entry is
    /// added.
    /// </summary>
    static string NameLabel(Customer c) { return c.name + (string.IsNullOrWhiteSpace(c.phone) ? "" : "  ·  " + c.phone); }
    static string PhoneLabel(Customer c) { return string.IsNullOrWhiteSpace(c.phone) ? null : c.phone + "  ·  " + c.name; }

    public PendingAnyDialog(List<Customer> list, AutoCompleteStringCollection drugs, Customer preselect)
        : base("Bekleyen ilaç ekle", 2)
    {
        customers = list;
        Note("Hastayı adından ya da telefonundan yazarak seçin; listede yoksa yeni hasta olarak eklenir.");
        var ac = new AutoCompleteStringCollection();
        foreach (Customer c in list) { ac.Add(NameLabel(c)); string d = PhoneLabel(c); if (d != null) ac.Add(d); }
        tPatient = Field("Hasta *", new TextBox { AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.CustomSource, AutoCompleteCustomSource = ac });
        if (preselect != null) tPatient.Text = NameLabel(preselect);
        cKind = Field("Tür", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        cKind.Items.AddRange(new object[] { "Sipariş (gelince haber ver)", "Emanet (eksik verildi, sonra verilecek)", "Eve teslimat", "Reçetesi sonra gelecek" });
        cKind.SelectedIndex = 0;
        tDrug = Field("İlaç adı *", new TextBox { AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.CustomSource, AutoCompleteCustomSource = drugs });
        nQty = Field("Adet", new NumericUpDown { Minimum = 1, Maximum = 999, Value = 1 });
        dDue = Field("Teslim günü (eve teslimatta)", new DateTimePicker { Format = DateTimePickerFormat.Long, Value = DateTime.Today, Enabled = false });
        tNote = Field("Not (isteğe bağlı)", new TextBox());

        chkAlarm = new CheckBox { Text = "Bu tarih ve saatte bana bildirim göster", AutoSize = true, Margin = new Padding(0, U.P(12), 0, 0) };
        Span(chkAlarm);
        var next = DateTime.Now.AddHours(1);
        // Truncates to the next whole hour, so 14:20 now gives 15:00.
        next = new DateTime(next.Year, next.Month, next.Day, next.Hour, 0, 0);
        dAlarmDay = Field("Bildirim tarihi", new DateTimePicker { Format = DateTimePickerFormat.Long, Value = next.Date, MinDate = DateTime.Today, Enabled = false });
        cHour = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 14, IntegralHeight = false };
        for (int h = 0; h < 24; h++) cHour.Items.Add(h.ToString("00"));
        cMin = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, MaxDropDownItems = 12, IntegralHeight = false };
        for (int m = 0; m < 60; m += 5) cMin.Items.Add(m.ToString("00"));
        var colon = new Label { Text = ":", AutoSize = false, TextAlign = ContentAlignment.MiddleCenter, Font = new Font(U.FontName, 11f, FontStyle.Bold) };
        pTime = Field("Bildirim saati (saat : dakika)", new Panel { Height = cHour.Height });
        pTime.Controls.AddRange(new Control[] { cHour, colon, cMin });
        pTime.Layout += delegate
        {
            // A fixed scaled 20-pixel slot holds the colon; the hour combo gets half of the
            // remaining width and the minute combo takes whatever is left.
            int half = (pTime.Width - U.P(20)) / 2;
            cHour.Bounds = new Rectangle(0, 0, half, cHour.Height);
            colon.Bounds = new Rectangle(half, 0, U.P(20), cHour.Height);
            cMin.Bounds = new Rectangle(half + U.P(20), 0, pTime.Width - half - U.P(20), cHour.Height);
        };
        pQuick = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, U.P(8), 0, 0) };
        pQuick.Controls.Add(new Label { Text = "Hızlı seç:", AutoSize = true, ForeColor = Color.Gray, Margin = new Padding(0, U.P(9), U.P(6), 0) });
        Action<string, Func<DateTime>> quick = delegate(string txt, Func<DateTime> fn)
        {
            var b = U.Btn(txt);
            b.Click += delegate { chkAlarm.Checked = true; SetAlarm(fn()); };
            pQuick.Controls.Add(b);
        };
        quick("30 dk sonra", delegate { return DateTime.Now.AddMinutes(30); });
        quick("1 saat sonra", delegate { return DateTime.Now.AddHours(1); });
        quick("2 saat sonra", delegate { return DateTime.Now.AddHours(2); });
        // Before 17:00 this picks today at 17:00; later in the day it falls back to 30 minutes
        // ahead.
        quick("Bugün 17:00", delegate { return DateTime.Now.Hour < 17 ? DateTime.Today.AddHours(17) : DateTime.Now.AddMinutes(30); });
        quick("Yarın 09:00", delegate { return DateTime.Today.AddDays(1).AddHours(9); });
        Span(pQuick);
        // This runs only after both combos are filled, because SetAlarm assigns their
        // SelectedIndex.
        SetAlarm(next);
        Action syncAlarm = delegate { dAlarmDay.Enabled = cHour.Enabled = cMin.Enabled = chkAlarm.Checked; dAlarmDay.Invalidate(); };
        syncAlarm();
        chkAlarm.CheckedChanged += delegate { syncAlarm(); };

        cKind.SelectedIndexChanged += delegate { dDue.Enabled = Kind == "teslimat"; dDue.Invalidate(); };

        ActiveControl = preselect == null ? tPatient : tDrug;

        var save = AddButtons("Ekle");
        save.Click += delegate
        {
            // Setting DialogResult to None keeps the dialog open after a failed check.
            if (PatientText.Length < 2) { MessageBox.Show(this, "Hastayı seçin ya da adını yazın.", Text); DialogResult = DialogResult.None; tPatient.Focus(); return; }
            if (Drug.Length == 0) { MessageBox.Show(this, "İlaç adını yazın.", Text); DialogResult = DialogResult.None; tDrug.Focus(); return; }
            // A one-minute grace lets a time picked just now still pass.
            if (AlarmAt != null && (AlarmAt.Value) < DateTime.Now.AddMinutes(-1)) { MessageBox.Show(this, "Bildirim zamanı geçmişte kalıyor. Daha ileri bir saat seçin.", Text); DialogResult = DialogResult.None; cHour.Focus(); return; }
            string txt = PatientText;
            // The first pass is an exact match against the autocomplete label forms.
            Patient = customers.FirstOrDefault(delegate(Customer c) { return NameLabel(c) == txt || PhoneLabel(c) == txt; });
            if (Patient == null)
            {
                string fold = Fold(txt), digits = Regex.Replace(txt, @"\D", "");
                // The fallback matches the Turkish-folded name, or a phone whose digits contain
                // the typed digits when at least 7 digits were typed.
                var cand = customers.Where(delegate(Customer c) { return Fold(c.name) == fold || (digits.Length >= 7 && Regex.Replace(c.phone ?? "", @"\D", "").Contains(digits)); }).ToList();
                // A single candidate is accepted, and returning without touching DialogResult lets
                // the dialog close.
                if (cand.Count == 1) { Patient = cand[0]; return; }
                if (cand.Count > 1) { MessageBox.Show(this, "Bu adla birden fazla hasta var. Önerilerden telefonuyla birlikte seçin.", Text); DialogResult = DialogResult.None; tPatient.Focus(); return; }
                // Answering No keeps the dialog open; Yes closes it with Patient still null, so
                // the caller treats PatientText as a new patient.
                if (MessageBox.Show(this, "\"" + txt + "\" adında kayıtlı hasta yok.\n\nYeni hasta olarak eklensin mi?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) DialogResult = DialogResult.None;
            }
        };
    }
    /// <summary>
    /// Runs U.Norm, then maps the six lowercase Turkish letters ı ş ç ğ ü ö to i s c g u o; every
    /// other character passes through unchanged.
    /// </summary>
    static string Fold(string s)
    {
        s = U.Norm(s);
        var sb = new StringBuilder();
        foreach (char ch in s) sb.Append(ch == 'ı' ? 'i' : ch == 'ş' ? 's' : ch == 'ç' ? 'c' : ch == 'ğ' ? 'g' : ch == 'ü' ? 'u' : ch == 'ö' ? 'o' : ch);
        return sb.ToString();
    }
}
