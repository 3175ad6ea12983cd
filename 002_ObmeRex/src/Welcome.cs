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
    static int kusak;        // son Begin'in sırası: önceki Begin'lerin pencereleri açık kalmaz

    public static void Begin(Rectangle near)
    {
        int k;
        lock (kilit)
        {
            if (istenen) return;
            istenen = true;
            metin = "Hoş geldiniz";
            k = ++kusak;
        }
        var t = new Thread(() => Calistir(near, k)) { IsBackground = true, Name = "karsilama" };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    // Mono'da (libgdiplus) iki karşılama penceresi aynı anda kurulup kapanırken çöker: yenisi, bir
    // öncekinin iş parçacığı bitince kurulur.
    static readonly object sira = new object();
    static void Calistir(Rectangle near, int k)
    {
        lock (sira) Kur(near, k);
    }

    static void Kur(Rectangle near, int k)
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
            // End pencere gösterilmeden, gösterilirken ya da sonra gelse de (ya da bu pencere başka bir
            // Begin'den kaldıysa) pencere bir sonraki tıkta kapanır. Mono, başka bir pencere (giriş
            // penceresi) etkinken Close'u yok sayar; bu yüzden pencere kendi iş parçacığında Dispose edilir.
            var saat = new System.Windows.Forms.Timer { Interval = 100 };
            saat.Tick += delegate { lock (kilit) if (!istenen || k != kusak) f.Dispose(); };
            saat.Start();
            f.Shown += delegate
            {
                lock (kilit)
                {
                    if (!istenen || k != kusak) return;
                    pencere = f; yazi = l;
                    l.Text = metin;
                }
            };
            Application.Run(f);
            saat.Dispose();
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
            try { f.BeginInvoke((Action)f.Dispose); } catch { }
        }
    }
}
