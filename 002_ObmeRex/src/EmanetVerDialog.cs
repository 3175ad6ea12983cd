/*
 * Runs a dialog for handing over a held medicine to the patient one box at a time: each scanned
 * code is checked, shown in a list and counted against the quantity in the Pending record. Scans
 * come from the code box on Enter and go through Okut, which rejects the code with a reason,
 * rejects an expired box, or adds it. The kodlar list and the list box are kept in step, so the
 * same index means the same box in both. Callers read the accepted raw codes through Kodlar and
 * the last status line through Durum.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

/// <summary>Emanet ilacı hastaya ver – okutarak teker teker onaylat.</summary>
class EmanetVerDialog : DialogBase
{
    private readonly Db db;
    private readonly Pending p;
    /// <summary>
    /// Raw scanned strings, in scan order, index-aligned with lst.Items; every add and remove
    /// touches both at the same position.
    /// </summary>
    private readonly List<string> kodlar = new List<string>();
    private TextBox tKod;
    private ListBox lst;
    private Label lDurum;
    private Label lHata;

    public List<string> Kodlar { get { return kodlar; } }
    /// <summary>
    /// Returns the status label text as Yenile last set it, for example "Okutulan: 2 / 3 kutu".
    /// </summary>
    public string Durum { get { return lDurum.Text; } }

    public EmanetVerDialog(Db db, Pending p) : base("Emanet ilacı ver – karekod", 1)
    {
        this.db = db;
        this.p = p;
        FieldW = U.P(460);
        Span(new Label { Text = p.drug + (p.qty > 1 ? "  × " + p.qty : ""), AutoSize = true,
            MaximumSize = new Size(FieldW, 0), Font = new Font(U.FontName, 12, FontStyle.Bold), Margin = new Padding(0, 0, 0, U.P(4)) });
        Note("Hastaya verdiğiniz her kutunun karekodunu okutun. Okuyucu yoksa ya da kutuda karekod yoksa \"Verildi olarak kaydet\"e karekodsuz da basabilirsiniz.");
        tKod = Field("Karekod (okutun)", new TextBox());
        lHata = new Label { AutoSize = true, MaximumSize = new Size(FieldW, 0), ForeColor = Color.FromArgb(190, 40, 40), Margin = new Padding(0, U.P(4), 0, 0) };
        Span(lHata);
        lst = new ListBox { Width = FieldW, Height = U.P(110), IntegralHeight = false, Margin = new Padding(0, U.P(8), 0, 0) };
        Span(lst);
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, U.P(4), 0, 0) };
        lDurum = new Label { AutoSize = true, Font = new Font(U.FontName, 10, FontStyle.Bold), Margin = new Padding(0, U.P(7), U.P(12), 0) };
        var bSil = U.Btn("Seçileni çıkar");
        bSil.Click += delegate
        {
            // With nothing selected SelectedIndex is -1, so the handler does nothing.
            int i = lst.SelectedIndex;
            if (i < 0) return;
            kodlar.RemoveAt(i);
            lst.Items.RemoveAt(i);
            lHata.Text = "";
            Yenile();
            tKod.Focus();
        };
        row.Controls.Add(lDurum);
        row.Controls.Add(bSil);
        Span(row);
        AddButtons("✔ Verildi olarak kaydet");
        // Cleared so that Enter in the code box, which a scanner typically sends after each code,
        // does not trigger the save button; the KeyDown handler below turns Enter into a scan
        // instead.
        this.AcceptButton = null;
        tKod.KeyDown += delegate(object s, KeyEventArgs e)
        {
            if (e.KeyCode != Keys.Return) return;
            // Suppressing the key press stops the Enter from reaching the text box or the form
            // after the scan is handled.
            e.SuppressKeyPress = true;
            e.Handled = true;
            Okut(tKod.Text);
        };
        // Runs once here so the counter shows "0 / n" before the first scan.
        Yenile();
        this.ActiveControl = tKod;
        Theme.Apply(this);
    }

    private void Yenile()
    {
        // The target is at least one box even when qty is zero or negative; for example, qty 3
        // with two codes reads "2 / 3 kutu" in gray, and a third code adds the tick and turns it
        // green. The count is not capped, so extra boxes show as 4 / 3.
        int need = Math.Max(1, p.qty);
        lDurum.Text = "Okutulan: " + kodlar.Count + " / " + need + " kutu" + (kodlar.Count >= need ? "  ✔" : "");
        lDurum.ForeColor = kodlar.Count >= need ? Color.FromArgb(15, 110, 86) : Color.DimGray;
    }

    /// <summary>Bir karekodu denetler ve listeye ekler ya da sebebini gösterir.</summary>
    public void Okut(string raw)
    {
        raw = (raw ?? "").Trim();
        // The box is emptied before any check, so the next scan starts clean even when this one is
        // rejected.
        tKod.Text = "";
        if (raw.Length == 0) return;
        // Any non-null reason returned here rejects the code; it is shown in the error label and
        // nothing is added.
        string sebep = EmanetKarekod.Denetle(db, raw, kodlar);
        if (sebep != null)
        {
            lHata.Text = "⚠ " + sebep;
            // A failure to play the warning sound is ignored so the rejection still shows.
            try { System.Media.SystemSounds.Hand.Play(); } catch { }
            return;
        }
        var s = Karekod.Parse(raw);
        // Compares dates only, so a box expiring today is still accepted; a code without an expiry
        // date passes this check.
        if (s.Expiry.HasValue && s.Expiry.Value.Date < DateTime.Today)
        {
            lHata.Text = "⚠ Bu kutunun MİADI GEÇMİŞ (" + s.ExpiryText + "). Hastaya vermeyin; eklenmedi.";
            try { System.Media.SystemSounds.Hand.Play(); } catch { }
            return;
        }
        // Accepted: the raw code goes into kodlar and a readable line built from its parsed parts
        // goes into the list.
        kodlar.Add(raw);
        lst.Items.Add(EmanetKarekod.Yazi(new EmanetKod
        {
            gtin = s.Gtin, seri = s.Serial,
            skt = s.Expiry.HasValue ? s.Expiry.Value.ToString("yyyy-MM-dd") : "",
            parti = s.Lot,
        }));
        // Okutulanın barkodu emanet ilacıyla uyuşmuyorsa uyar – ama engelleme: kozmetik farkı olabilir.
        string name = Karekod.Name(db.barcodes, s);
        // A name that cannot be found (null) raises no warning and clears any earlier error text.
        if (name != null && !MainForm.LooseDrug(p.drug, name))
            lHata.Text = "⚠ Bu kutu \"" + name + "\" görünüyor; emanet \"" + p.drug + "\". Doğru ilaç mı, kontrol edin.";
        else lHata.Text = "";
        Yenile();
    }
}
