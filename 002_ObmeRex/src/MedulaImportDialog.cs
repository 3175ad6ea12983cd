/*
 * Two modal dialogs. MedulaImportDialog shows drug rows read from a Medula patient page, lets the
 * user tick which rows to keep, and asks which saved customer gets them or whether to add a new
 * one. After the dialog closes with OK, the caller reads CustomerId, NewName and CheckedRows. Its
 * OK handler sets DialogResult back to None to keep the form open while the choice is incomplete.
 * PasswordDialog builds a login form on DialogBase, with an optional user picker and an optional
 * remember box, and exposes Pw, UserIndex and Remember.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

internal class MedulaImportDialog : Form
{
    public MedulaImportDialog(Medula.Page pg, List<Medula.Row> latest, List<Customer> customers, Kisi.Sonuc es, Settings s)
    {
        // kesin is the single customer matched with certainty, or null; aday holds the ids of
        // possible same-name customers, used for sorting, labelling and the initial selection.
        var kesin = es.Kesin; var aday = new HashSet<string>(es.Aday.Select(x => x.id));
        rows = latest;
        Text = "Medula'dan Raporlu İlaçları Al";
        Font = new Font(U.FontName, U.FontSize);
        Theme.Apply(this);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        ShowInTaskbar = false;
        var wa = Screen.PrimaryScreen.WorkingArea;
        // Each side is clamped to the working area minus 40 px; with a 1000 px-wide work area and
        // U.P(1050) = 1050, the width becomes 960.
        Size = new Size(Math.Min(U.P(1050), wa.Width - 40), Math.Min(U.P(640), wa.Height - 40));
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        var ust = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 2, Padding = new Padding(U.P(12), U.P(10), U.P(12), U.P(4)) };
        ust.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        ust.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Lowercasing first matters because ToTitleCase leaves all-uppercase words untouched, so
        // an uppercase Medula name would otherwise stay uppercase.
        var hastaAd = U.TR.TextInfo.ToTitleCase((pg.Name ?? "").ToLower(U.TR));
        var baslik = new Label
        {
            AutoSize = true,
            Font = new Font(U.FontName, 11F, FontStyle.Bold),
            Text = "Medula'daki hasta: " + (hastaAd.Length > 0 ? hastaAd : "(ad okunamadı)") + (pg.Tc.Length > 0 ? "   ·   TC: " + pg.Tc : ""),
            Margin = new Padding(0, 0, 0, U.P(8))
        };
        ust.Controls.Add(baslik, 0, 0); ust.SetColumnSpan(baslik, 2);
        ust.Controls.Add(U.Lbl("Hangi hastaya eklensin?"), 0, 1);
        cmbCust = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = U.P(360), DropDownWidth = U.P(560), Margin = new Padding(U.P(3), U.P(6), U.P(3), U.P(3)) };
        // Index 0 is always this "new patient" entry with a null Id; the initial selection, the
        // name box toggle and the OK checks all treat index 0 as "new".
        cmbCust.Items.Add(new Item { Id = null, Text = "➕ Yeni hasta olarak ekle" });
        // Candidate customers come first, then all entries by name, compared case-insensitively
        // under the U.TR culture.
        foreach (var c in customers.OrderBy(c => aday.Contains(c.id) ? 0 : 1).ThenBy(c => c.name, StringComparer.Create(U.TR, true)))
            cmbCust.Items.Add(new Item { Id = c.id, Text = (aday.Contains(c.id) ? "❓ " + Kisi.Etiket(c, 0) : c.name + (String.IsNullOrEmpty(c.phone) ? "" : "  (" + c.phone + ")")) });
        ust.Controls.Add(cmbCust, 1, 1);
        ust.Controls.Add(U.Lbl("Yeni hastanın adı:"), 0, 2);
        tName = new TextBox { Width = U.P(360), Text = hastaAd, Margin = new Padding(U.P(3), U.P(6), U.P(3), U.P(3)) };
        ust.Controls.Add(tName, 1, 2);
        cmbCust.SelectedIndexChanged += delegate { tName.Enabled = cmbCust.SelectedIndex == 0; };
        {
            int sec = 0;
            // The loop starts at 1 to skip the new-patient entry; if several items share kesin's
            // id, the last one wins.
            if (kesin != null) for (int i = 1; i < cmbCust.Items.Count; i++) if (((Item)cmbCust.Items[i]).Id == kesin.id) sec = i;
            // With no certain match but some candidates, the selection is left at -1 so the user
            // has to choose; the OK handler refuses -1. With neither, index 0 ("new") stays
            // selected.
            if (kesin == null && aday.Count > 0) sec = -1;
            cmbCust.SelectedIndex = sec; tName.Enabled = sec == 0;
            if (sec < 0) baslik.Text += "\n⚠ Aynı adda " + aday.Count + " kayıtlı hasta var; hangisi olduğunu seçin.";
        }
        var not = new Label
        {
            Dock = DockStyle.Top, AutoSize = false, Height = U.P(pg.MorePages ? 48 : 26),
            Padding = new Padding(U.P(14), U.P(4), U.P(12), 0),
            ForeColor = Color.DimGray,
            Text = "Raporlu ilaçlar işaretli geldi; eklemek istemediklerinizin işaretini kaldırın. Sonraki tarih, SGK'nın 'Verilebileceği Tarih' bilgisidir." +
                (pg.MorePages ? "\n⚠ Medula'da bu listenin başka sayfaları da var: diğer sayfayı açıp Ctrl+Alt+R'ye yeniden basın." : "")
        };
        if (pg.MorePages) not.ForeColor = Color.FromArgb(170, 90, 0);

        lv = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, CheckBoxes = true, FullRowSelect = true
        };
        lv.Columns.Add("İlaç", U.P(330));
        lv.Columns.Add("Son alım", U.P(95));
        lv.Columns.Add("Verilebileceği", U.P(110));
        lv.Columns.Add("Alınabilir (raporlu −" + Rem.EarlyDays + ")", U.P(160));
        lv.Columns.Add("Aralık", U.P(70), HorizontalAlignment.Right);
        lv.Columns.Add("Rapor", U.P(170));
        lv.Columns.Add("Kullanım", U.P(130));
        foreach (var r in latest)
        {
            bool gec = !String.IsNullOrEmpty(r.Given);
            // A row with Given set is shown gray and starts unchecked; otherwise a row starts
            // checked only if it has a report.
            ListViewItem it = new ListViewItem(gec ? r.Drug + "   → yerine " + r.Given + " verilmiş (eklenmez)" : r.Drug)
            { Tag = r, Checked = r.Report.Length > 0 && !gec };
            if (gec) it.ForeColor = Color.Gray;
            it.SubItems.Add(r.Bought.HasValue ? r.Bought.Value.ToString("dd.MM.yyyy") : "");
            it.SubItems.Add(r.Next.HasValue ? r.Next.Value.ToString("dd.MM.yyyy") : "");
            // For reported rows the date is moved earlier by Rem.EarlyDays; with Next 20.05 and
            // EarlyDays 5, nx is 15.05. Unreported rows keep nx equal to Next, but column 82
            // leaves them blank.
            DateTime? nx = r.Next.HasValue ? r.Next.Value.AddDays(r.Report.Length > 0 ? -Rem.EarlyDays : 0) : (DateTime?)null;
            it.SubItems.Add(nx.HasValue && r.Report.Length > 0 ? nx.Value.ToString("dd.MM.yyyy") : "");
            it.SubItems.Add(Medula.Interval(r) + " gün");
            it.SubItems.Add(r.Report.Length > 0 ? r.Report : "— (raporsuz)");
            it.SubItems.Add(r.Usage);
            // Past dates give negative days, so overdue rows are highlighted too; remindBefore
            // defaults to 3. This check also applies to unreported rows through nx.
            if (nx.HasValue && (nx.Value - DateTime.Today).TotalDays <= (s.remindBefore ?? 3)) it.BackColor = U.OverdueBg;
            lv.Items.Add(it);
        }

        var alt = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(8)) };
        var ok = U.Btn("Seçilenleri hatırlatmaya ekle", U.Accent); ok.DialogResult = DialogResult.OK;
        var iptal = U.Btn("Vazgeç"); iptal.DialogResult = DialogResult.Cancel;
        var hepsi = U.Btn("Tümünü seç"); hepsi.Click += delegate { foreach (ListViewItem it in lv.Items) it.Checked = true; };
        var hicbiri = U.Btn("Hiçbirini seçme"); hicbiri.Click += delegate { foreach (ListViewItem it in lv.Items) it.Checked = false; };
        // With RightToLeft flow, the first control added (ok) ends up rightmost.
        alt.Controls.AddRange(new Control[] { ok, iptal, hicbiri, hepsi });
        AcceptButton = ok; CancelButton = iptal;
        // The checks run in this order: a customer must be chosen, at least one row must be
        // checked, an identity mismatch must be confirmed, and a new patient needs a name. Setting
        // DialogResult to None cancels the close that the button's OK result would cause.
        ok.Click += delegate
        {
            if (cmbCust.SelectedIndex < 0) { MessageBox.Show(this, "Aynı adda kayıtlı hasta var. Hangi hastaya ekleneceğini seçin (başka biriyse \"Yeni hasta olarak ekle\").", Text); DialogResult = DialogResult.None; return; }
            if (CheckedRows.Count == 0) { MessageBox.Show(this, "Hiç ilaç seçilmedi.", Text); DialogResult = DialogResult.None; return; }
            // When the new-patient entry is chosen, CustomerId is null, so ayni is null and the
            // identity check is skipped.
            var ayni = customers.FirstOrDefault(x => x.id == CustomerId);
            if (ayni != null && Kisi.Baska(ayni, pg.Tc, Kisi.Dogum(pg))
                && MessageBox.Show(this, ayni.name + " kartındaki TC ya da doğum tarihi Medula'daki hastadan farklı: başka biri olabilir.\n\nYine de bu hastaya eklensin mi?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            { DialogResult = DialogResult.None; return; }
            if (cmbCust.SelectedIndex == 0 && NewName.Length == 0) { MessageBox.Show(this, "Yeni hastanın adını yazın.", Text); DialogResult = DialogResult.None; }
        };
        var orta = new Panel { Dock = DockStyle.Fill, Padding = new Padding(U.P(12), 0, U.P(12), 0) };
        orta.Controls.Add(lv);
        Controls.Add(orta);
        // The fill panel is added first and ust last. WinForms docks children from the last-added
        // inward, so ust sits at the top, the note sits under it, alt sits at the bottom, and the
        // list gets only the leftover space.
        Controls.Add(alt); Controls.Add(not); Controls.Add(ust);
    }

    ComboBox cmbCust; TextBox tName; ListView lv; List<Medula.Row> rows;

    private class Item { public string Id; public string Text; public override string ToString() { return Text; } }
    /// <summary>
    /// Returns null both when nothing is selected and when the new-patient entry is selected.
    /// </summary>
    public string CustomerId { get { var i = cmbCust.SelectedItem as Item; return i == null ? null : i.Id; } }
    public string NewName { get { return tName.Text.Trim(); } }
    /// <summary>
    /// The list is built from the current check marks each time it is read; only items whose Tag is
    /// a Medula.Row are included.
    /// </summary>
    public List<Medula.Row> CheckedRows
    {
        get
        {
            return lv.Items.Cast<ListViewItem>().Where(i => i.Checked && i.Tag is Medula.Row)
                .Select(i => (Medula.Row)i.Tag).ToList();
        }
    }
}

internal class PasswordDialog : DialogBase
{
    public PasswordDialog(string title) : this(title, null, false) { }
    public PasswordDialog(string title, string[] users, bool askRemember) : base(title, 1)
    {
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = true; TopMost = true;
        try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
        Span(new BrandPanel { Width = FieldW, Height = U.P(62), LogoSize = U.P(44), Sub = "Eczane takip sistemi", Margin = new Padding(0, 0, 0, U.P(8)) });
        // The user picker appears only when more than one user is given; otherwise UserIndex
        // reports 0.
        if (users != null && users.Length > 1)
        { cUser = Field("Kullanıcı", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList }); cUser.Items.AddRange(users); cUser.SelectedIndex = 0; }
        tPw = Field("Şifre", new TextBox { UseSystemPasswordChar = true });
        if (askRemember) { chkRemember = new CheckBox { Text = "Şifreyi hatırla", AutoSize = true, Margin = new Padding(0, U.P(8), 0, 0) }; Span(chkRemember); }
        Note("Şifrenizi unuttuysanız kurtarma anahtarını şifre yerine yazabilirsiniz.");
        AddButtons("Giriş");
        // Focus is set in Shown because focusing a control before the form is visible does not
        // take effect.
        Shown += delegate { tPw.Focus(); };
    }

    TextBox tPw; ComboBox cUser; CheckBox chkRemember;
    public string Pw { get { return tPw.Text; } }
    public int UserIndex { get { return cUser != null ? cUser.SelectedIndex : 0; } }
    /// <summary>
    /// Returns false whenever askRemember was false, because the checkbox is never created.
    /// </summary>
    public bool Remember { get { return chkRemember != null && chkRemember.Checked; } }
}
