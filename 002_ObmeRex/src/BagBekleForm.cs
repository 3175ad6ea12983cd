using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

/// <summary>İkinci bilgisayar bağlanırken (Bag.Uygula) gösterilen bekleme penceresi.</summary>
class BagBekleForm : Form
{
    bool bitti;

    BagBekleForm()
    {
        Text = "ObmeRex";
        Font = new Font(U.FontName, 10.5f);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false; ControlBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(U.P(460), U.P(150));
        var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U.P(24)) };
        body.Controls.Add(new Label { Text = "Ana bilgisayara bağlanılıyor…", Font = new Font(U.FontName, 13f, FontStyle.Bold), AutoSize = true });
        body.Controls.Add(new Label { AutoSize = true, MaximumSize = new Size(U.P(410), 0), Margin = new Padding(0, U.P(8), 0, 0), ForeColor = Theme.SubText,
            Text = "Veriler ana bilgisayardan alınıyor. Bu birkaç dakika sürebilir; pencere kendiliğinden kapanır." });
        Controls.Add(body);
        Theme.Apply(this);
        // The window stays until Bag.Uygula has returned.
        FormClosing += (s, e) => { if (!bitti) e.Cancel = true; };
    }

    /// <summary>Bag.Uygula'yı bekleme penceresi açıkken çalıştırır; onun sonucunu döner (başarıda null).</summary>
    public static string Calistir(IWin32Window owner, BagAna a)
    {
        string sonuc = null;
        using (var f = new BagBekleForm())
        {
            var th = new Thread(() => sonuc = Bag.Uygula(a)) { IsBackground = true, Name = "baglanti-kur" };
            f.UseWaitCursor = true;
            f.Shown += (s, e) =>
            {
                th.Start();
                while (th.IsAlive) { Application.DoEvents(); Thread.Sleep(50); }
                f.bitti = true;
                f.Close();
            };
            f.ShowDialog(owner);
        }
        return sonuc;
    }
}
