using System.Windows.Forms;

// Sepet düğmesine ilk basışta depoyu soran pencere.
class OrderSelectionDialog : Form
{
    // Ayarlar'da "orderDepot" olarak seçilebilen depolar
    public static readonly string[] Names = { "Selçuk" };
}
