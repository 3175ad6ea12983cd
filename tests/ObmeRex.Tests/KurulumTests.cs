using System.Windows.Forms;
using Xunit;

public class KurulumTests
{
    static CheckBox Kutu(Control c, string metin)
    {
        foreach (Control x in c.Controls)
        {
            if (x is CheckBox && x.Text.StartsWith(metin)) return (CheckBox)x;
            var k = Kutu(x, metin); if (k != null) return k;
        }
        return null;
    }

    // Kurulumda "İkinci bilgisayar" seçildiyse (bu-bilgisayar.txt 0/0/0) sihirbazın
    // "Bu bilgisayarda çalışsın" kutuları boş gelir; Kurulumu bitir onları geri açmaz.
    [Fact]
    public void IkinciBilgisayarSecimiSihirbazdaKapaliGelir()
    {
        bool wa = Local.AutoWa, med = Local.Medula, kart = Local.Card;
        try
        {
            Local.Parse(new[] { "# Bu dosya yalnızca bu bilgisayarın ayarlarıdır (1 = açık, 0 = kapalı)", "otomatikwhatsapp=0", "medula=0", "botanikkarti=0" });
            using (var w = new SetupWizard())
            {
                Assert.False(Kutu(w, "Medula'dan raporlu").Checked);
                Assert.False(Kutu(w, "Otomasyonda hasta").Checked);
                Assert.False(Kutu(w, "Otomatik WhatsApp").Checked);
            }
        }
        finally { Local.AutoWa = wa; Local.Medula = med; Local.Card = kart; }
    }
}
