using System;
using System.Drawing;
using System.Windows.Forms;

// Kurulumdan sonraki tanıtım turu: bölümler sırayla seçilir, ray düğmesinin yanında ne işe yaradığı yazar.
partial class MainForm
{
    static readonly string[][] TurAdimlari =
    {
        new[] { "Bugün", "Bugün panosu: günü gelen ilaçlar, ödeme sözleri ve taksitler, bekleyen ilaçlar, görevler, notlar ve miad uyarıları." },
        new[] { "Hastalar", "Hastalar: hasta listesi ve hasta kartı; veresiye, tahsilat, hatırlatmalar ve aramalar buradan." },
        new[] { "Bekleyen", "Bekleyen ilaçlar: emanet, sipariş, reçete ve eve teslimat; gelince ve verilince işaretlenir." },
        new[] { "Görevler", "Eczane görevleri: tekrarlayan işler, yapıldıkça işaretlenir." },
        new[] { "Ayarlar", "Ayarlar: eczane bilgileri, yedekleme, WhatsApp, Medula ve ikinci bilgisayar." },
        new[] { "Görüş", "Görüş: ObmeRex ekibiyle yazışmalar; görüş ve destek isteği buradan gönderilir." },
    };

    internal void Tur()
    {
        if (db.settings.tourDone) return;
        using (var f = new Form
        {
            FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, ShowInTaskbar = false,
            Size = new Size(U.P(380), U.P(170)), Padding = new Padding(U.P(2)), Font = new Font(U.FontName, U.FontSize), Text = "Tanıtım turu",
        })
        {
            var lay = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(U.P(14)) };
            var yazi = new Label { AutoSize = true, MaximumSize = new Size(U.P(340), 0), Margin = new Padding(0, 0, 0, U.P(10)) };
            var alt = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = U.P(340) };
            var ileri = U.Btn("İleri →", U.Accent);
            var gec = U.Btn("Geç"); gec.DialogResult = DialogResult.Cancel;
            alt.Controls.Add(ileri); alt.Controls.Add(gec);
            lay.Controls.Add(yazi); lay.Controls.Add(alt);
            f.Controls.Add(lay);
            f.CancelButton = gec;
            int i = -1;
            Action sonraki = () =>
            {
                if (++i >= TurAdimlari.Length) { f.DialogResult = DialogResult.OK; return; }
                string ad = TurAdimlari[i][0];
                if (alanlar.ContainsKey(ad)) Sec(ad);
                yazi.Text = TurAdimlari[i][1];
                if (i == TurAdimlari.Length - 1) ileri.Text = "Bitir";
                var b = railDugmeleri[ad];
                var yer = b.PointToScreen(new Point(b.Width + U.P(10), 0));
                f.Location = new Point(yer.X, Math.Min(yer.Y, Screen.FromControl(b).WorkingArea.Bottom - f.Height));
            };
            ileri.Click += delegate { sonraki(); };
            sonraki();
            Theme.Apply(f);
            f.BackColor = U.Accent; lay.BackColor = Theme.Card;
            f.ShowDialog(this);
        }
        Sec(db.settings.noStartDash ? "Hastalar" : "Bugün");
        db.settings.tourDone = true;
        Kaydet();
    }
}
