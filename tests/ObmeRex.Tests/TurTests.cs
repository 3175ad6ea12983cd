using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Xunit;

// Kurulumdan sonraki adımlar: "tur" tanıtım turunu gösterir ve hoş geldin kutusunun yerini alır.
public class TurTests : IDisposable
{
    public void Dispose() { AppInfo.Demo = false; }

    static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

    // Her tıkta en üstteki pencere: turda "İleri"ye basılır, başka kutu kapatılır; görülenlerin adı yazılır.
    static List<string> Calistir(MainForm f, params string[] adimlar)
    {
        var gorulen = new List<string>();
        // Önceki testlerden kalan ya da saat yanı balonu pencereleri sayılmaz.
        var onceki = Application.OpenForms.Cast<Form>().ToList();
        using (var t = new Timer { Interval = 100 })
        {
            t.Tick += delegate
            {
                var top = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.Visible && x != f && !onceki.Contains(x) && !x.GetType().Name.Contains("Balloon"));
                if (top == null || top.Disposing || top.IsDisposed) return;
                if (top.Text == "Tanıtım turu")
                {
                    var ileri = All(top).OfType<Button>().First(b => b.Text != "Geç");
                    gorulen.Add(ileri.Text);
                    ileri.PerformClick();
                }
                else if (gorulen.LastOrDefault() != top.Text + "#" + top.GetHashCode())
                {
                    gorulen.Add(top.Text + "#" + top.GetHashCode());
                    top.BeginInvoke((Action)(() => top.DialogResult = DialogResult.Cancel));
                }
            };
            t.Start();
            f.KurulumAdimlari(adimlar);
        }
        return gorulen.Select(x => x.Split('#')[0]).ToList();
    }

    [Fact]
    public void TourRunsInsteadOfWelcome()
    {
        AppInfo.Demo = true;
        var db = new Db();
        using (var f = new MainForm(db, true))
        {
            var gorulen = Calistir(f, "kurtarma", "tur", "hosgeldin");
            Assert.Equal(new[] { "Kurtarma anahtarı", "İleri →", "İleri →", "İleri →", "İleri →", "İleri →", "Bitir" }, gorulen);
            Assert.True(db.settings.tourDone);
            // yapılmış tur bir daha gösterilmez
            Assert.Empty(Calistir(f, "tur"));
        }
    }

    [Fact]
    public void WelcomeWithoutTour()
    {
        AppInfo.Demo = true;
        var db = new Db();
        using (var f = new MainForm(db, true))
        {
            Assert.Equal(new[] { "Kurtarma anahtarı", "ObmeRex" }, Calistir(f, "kurtarma", "hosgeldin"));
            Assert.False(db.settings.tourDone);
        }
    }
}
