/*
 * Collects a payment promise for one patient: it shows the debt, any current promise and the
 * kept/broken tally, then asks for a due date, amount and note. Saving runs Sozler.Denetle through
 * Hata. When an existing promise is passed, a remove button closes with OK and sets Kaldir, so the
 * caller checks Kaldir before reading Gun, Tutar and Not.
 */
using System;
using System.Windows.Forms;

/// <summary>Ödeme sözü dialogu.</summary>
internal class SozDialog : DialogBase
{
    readonly decimal borc;
    readonly DateTimePicker dGun;
    readonly TextBox tTutar, tNot;
    /// <summary>
    /// True only after the remove button, and the result is still OK.
    /// </summary>
    public bool Kaldir;

    public DateTime Gun { get { return dGun.Value.Date; } }
    /// <summary>
    /// Unparsable text gives 0, which Denetle rejects as a missing amount.
    /// </summary>
    public decimal Tutar { get { decimal d; return U.TryParseAmount(tTutar.Text, out d) ? d : 0; } }
    public string Not { get { return tNot.Text.Trim(); } }
    public string Hata() { return Sozler.Denetle(Tutar, borc, Gun, DateTime.Today); }

    /// <summary>acik: mevcut aktif söz (değiştir yolundan gelince); acikKalan: o andaki kalan.</summary>
    public SozDialog(string hasta, decimal borc, Soz acik, decimal acikKalan, int[] karne) : base("Ödeme sözü – " + hasta, 1)
    {
        this.borc = borc;
        Span(new Label { Text = "Borç: " + U.Money(borc), AutoSize = true, Font = new System.Drawing.Font(U.FontName, 12, System.Drawing.FontStyle.Bold), Margin = new Padding(0, 0, 0, U.P(4)) });
        // Due dates are yyyy-MM-dd strings, so ordinal comparison with today orders them by date;
        // a past due date is shown red.
        if (acik != null)
            Span(new Label { Text = "Şu anki söz: " + U.FmtDate(acik.due) + ", kalan " + U.Money(acikKalan),
                AutoSize = true, ForeColor = string.CompareOrdinal(acik.due, U.Today()) < 0 ? U.Red : U.Green });
        // karne is [kept, broken]; it is shown once any promise was counted, and red when broken
        // ones outnumber kept ones.
        if (karne != null && karne[0] + karne[1] > 0)
            Span(new Label { Text = "Önceki sözler: " + karne[0] + " tuttu, " + karne[1] + " tutmadı",
                AutoSize = true, ForeColor = karne[1] > karne[0] ? U.Red : Theme.Text });

        dGun = Field<DateTimePicker>("Ne zaman ödeyecek?", new DateTimePicker { Format = DateTimePickerFormat.Long, Value = DateTime.Today.AddDays(7) });
        var hizli = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, U.P(4), 0, 0) };
        // bu is the first of this month and gel the first of next month. On the 20th the 15th link
        // gives next month's 15th; before the 15th it gives this month's (bu + 14 days).
        DateTime bu = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), gel = bu.AddMonths(1);
        foreach (var h in new[] {
            new { A = "Yarın", G = DateTime.Today.AddDays(1) },
            new { A = "1 hafta", G = DateTime.Today.AddDays(7) },
            new { A = "Ayın 1'i", G = gel },
            new { A = "Ayın 15'i", G = DateTime.Today.Day < 15 ? bu.AddDays(14) : gel.AddDays(14) } })
        {
            var g2 = h.G;
            var l = new LinkLabel { Text = h.A, AutoSize = true, Margin = new Padding(0, 0, U.P(16), 0), LinkColor = U.Accent, ActiveLinkColor = U.Accent, LinkBehavior = LinkBehavior.HoverUnderline };
            l.LinkClicked += (s2, e2) => { dGun.Value = g2; };
            hizli.Controls.Add(l);
        }
        Span(hizli);

        // Defaults to the open promise's remaining amount, otherwise to the whole debt.
        tTutar = Field<TextBox>("Ne kadar ödeyecek? ₺", new TextBox { Text = U.AmountText(acik != null && acikKalan > 0 ? acikKalan : borc) });
        tNot = Field<TextBox>("Not (isteğe bağlı)", new TextBox { MaxLength = 120 });
        Note("Ödemeyi her zamanki gibi Tahsilat'tan alın; söz kendiliğinden tamamlanır. Söz günü gelene kadar bu hastaya borç hatırlatması çıkmaz. Hastaya kendiliğinden mesaj gitmez.");
        var bKaydet = AddButtons(acik != null ? "Yeni sözü kaydet" : "Kaydet");
        bKaydet.Click += (s2, e2) =>
        {
            string h = Hata();
            // DialogResult None keeps the form open for correction.
            if (h != null) { MessageBox.Show(this, h, "Ödeme sözü", MessageBoxButtons.OK, MessageBoxIcon.Information); DialogResult = DialogResult.None; }
        };
        if (acik != null)
        {
            var bKald = U.Btn("Sözü kaldır");
            bKald.Click += (s2, e2) => { Kaldir = true; DialogResult = DialogResult.OK; };
            bKaydet.Parent.Controls.Add(bKald);
        }
        Theme.Apply(this);
    }
}
