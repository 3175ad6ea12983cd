using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

// "Hoş geldiniz" karşılama ekranı: giriş yapılıp program açılırken görünür. Ana iş parçacığı
// bu sırada beklediği için pencere kendi iş parçacığında çalışır. Her iş parçacığından
// çağrılabilir; açık değilken çağrılar bir şey yapmaz.
static class Welcome
{
    static readonly object kilit = new object();
    static bool istenen;     // Begin çağrıldı, End henüz çağrılmadı
    static Form pencere;     // gösterilmiş karşılama penceresi
    static Label yazi;
    static string metin = "Hoş geldiniz";

    public static void Begin(Rectangle near)
    {
        lock (kilit)
        {
            if (istenen) return;
            istenen = true;
            metin = "Hoş geldiniz";
        }
        var t = new Thread(() => Calistir(near)) { IsBackground = true, Name = "karsilama" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    static void Calistir(Rectangle near)
    {
        try
        {
            var f = new Form
            {
                FormBorderStyle = FormBorderStyle.None, ShowInTaskbar = false, TopMost = true,
                StartPosition = FormStartPosition.Manual, BackColor = U.Accent, Size = new Size(U.P(380), U.P(130)),
            };
            var l = new Label
            {
                Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White,
                Font = new Font(U.FontName, 15f, FontStyle.Bold), Text = metin,
            };
            f.Controls.Add(l);
            f.Controls.Add(new Label
            {
                Dock = DockStyle.Bottom, Height = U.P(34), TextAlign = ContentAlignment.TopCenter, ForeColor = Color.White,
                Font = new Font(U.FontName, 9.5f), Text = "ObmeRex açılıyor…",
            });
            // Verilen alanın, yoksa ekranın ortası.
            Rectangle alan = near.IsEmpty ? Screen.PrimaryScreen.WorkingArea : near;
            f.Location = new Point(alan.Left + (alan.Width - f.Width) / 2, alan.Top + (alan.Height - f.Height) / 2);
            f.Shown += delegate
            {
                lock (kilit)
                {
                    // Gösterilmeden End geldiyse hemen kapanır.
                    if (!istenen) { f.Close(); return; }
                    pencere = f; yazi = l;
                    l.Text = metin;
                }
            };
            Application.Run(f);
            f.Dispose();
            // Mono'da kapanan pencere ancak bekleyen işler işlenince ekrandan kalkar.
            Application.DoEvents();
        }
        catch { }
    }

    /// <summary>Giriş başarılı: eczanenin adıyla karşılar.</summary>
    public static void Done(string pharmacyName)
    {
        lock (kilit)
        {
            if (!istenen) return;
            metin = string.IsNullOrEmpty(pharmacyName) ? "Hoş geldiniz" : "Hoş geldiniz,\n" + pharmacyName;
            if (pencere == null) return;
            var l = yazi; string m = metin;
            try { pencere.BeginInvoke((Action)(() => l.Text = m)); } catch { }
        }
    }

    /// <summary>Karşılamayı kapatır: ana pencere göründüğünde (true) ya da önce başka bir
    /// pencere/uyarı açılacaksa (false).</summary>
    public static void End(bool mainShown)
    {
        lock (kilit)
        {
            istenen = false;
            if (pencere == null) return;
            var f = pencere; pencere = null; yazi = null;
            try { f.BeginInvoke((Action)f.Close); } catch { }
        }
    }
}
