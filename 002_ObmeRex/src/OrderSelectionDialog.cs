using System.Drawing;
using System.Windows.Forms;

// Sepet düğmesine ilk basışta depoyu soran pencere.
class OrderSelectionDialog : Form
{
    // Ayarlar'da "orderDepot" olarak seçilebilen depolar
    public static readonly string[] Names = { "Selçuk" };

    // Seçilen depo (Names'ten biri); vazgeçilirse null.
    public string Secilen { get { return DialogResult == DialogResult.OK ? liste.SelectedItem as string : null; } }
    readonly ListBox liste;

    public OrderSelectionDialog()
    {
        Text = "Sipariş deposu"; FormBorderStyle = FormBorderStyle.FixedDialog; StartPosition = FormStartPosition.CenterScreen; TopMost = true;
        MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; AutoSize = true; AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Font = new Font(U.FontName, U.FontSize);
        var lay = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Padding = new Padding(U.P(16)) };
        lay.Controls.Add(new Label { Text = "Sipariş hangi depodan verilsin? (Ayarlar → Otomasyon ve Medula'dan değişir)", AutoSize = true, MaximumSize = new Size(U.P(320), 0) });
        liste = new ListBox { Width = U.P(320), Height = U.P(120) };
        liste.Items.AddRange(Names);
        liste.SelectedIndex = 0;
        lay.Controls.Add(liste);
        var alt = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = U.P(320) };
        var ok = U.Btn("Tamam", U.Accent); ok.DialogResult = DialogResult.OK;
        var no = U.Btn("Vazgeç"); no.DialogResult = DialogResult.Cancel;
        alt.Controls.Add(ok); alt.Controls.Add(no);
        lay.Controls.Add(alt);
        Controls.Add(lay);
        AcceptButton = ok; CancelButton = no;
        liste.DoubleClick += delegate { DialogResult = DialogResult.OK; };
        Theme.Apply(this);
    }
}
