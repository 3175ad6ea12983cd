using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

/// <summary>
/// Açılışta ortak klasöre ulaşılamazsa gösterilir: "Tekrar dene"ye basmadan birkaç saniyede bir
/// klasöre, sonra ana bilgisayarın ağ adresiyle bakar; bulunca kendiliğinden kapanır (OK).
/// Kapat'a basılırsa program açılmaz.
/// </summary>
class BaglantiBekleForm : Form
{
    readonly string klasor;
    readonly Label lDurum;
    readonly System.Windows.Forms.Timer tick = new System.Windows.Forms.Timer { Interval = 3000 };
    Thread bakan;
    volatile string bulunan;
    int deneme;

    /// <summary>Ulaşılan klasör: kendisi ya da adresli yolu.</summary>
    public string Bulunan { get { return bulunan; } }

    public BaglantiBekleForm(string klasor)
    {
        this.klasor = klasor;
        Text = "ObmeRex – ana bilgisayar bekleniyor";
        Font = new Font(U.FontName, 10.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(U.P(520), U.P(240));

        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U.P(24)) };
        body.Controls.Add(new Label { Text = "Ana bilgisayara ulaşılamıyor", Font = new Font(U.FontName, 15f, FontStyle.Bold), AutoSize = true });
        body.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(U.P(470), 0), Margin = new Padding(0, U.P(8), 0, U.P(8)),
            Text = "Ortak klasör: " + klasor + "\nAna bilgisayar açık ve aynı ağda olunca ObmeRex kendiliğinden açılacak." });
        lDurum = new Label { AutoSize = true, MaximumSize = new Size(U.P(470), 0), ForeColor = Theme.SubText, Text = "Bekleniyor…" };
        body.Controls.Add(lDurum);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = U.P(58), FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(U.P(16), U.P(10), U.P(16), U.P(10)) };
        var bClose = U.Btn("Kapat"); bClose.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
        bar.Controls.Add(bClose);

        Controls.Add(body); Controls.Add(bar);
        Theme.Apply(this);
        tick.Tick += (s, e) => Bak();
        Shown += (s, e) => { tick.Start(); Bak(); };
        FormClosed += (s, e) => tick.Stop();
    }

    void Bak()
    {
        if (bulunan != null) { tick.Stop(); DialogResult = DialogResult.OK; Close(); return; }
        // One probe at a time; a slow network path keeps its thread until it answers.
        if (bakan != null && bakan.IsAlive) return;
        lDurum.Text = "Bekleniyor… (" + (++deneme) + ". deneme)";
        bakan = new Thread(() =>
        {
            // The computer name first, then the saved address of the main computer.
            string b = IkinciPc.Ulasilir(klasor, 3000) ? klasor : IkinciPc.Ulasilan(klasor, 3000);
            if (b != null) bulunan = b;
        }) { IsBackground = true, Name = "baglanti-bekle" };
        bakan.Start();
    }
}
