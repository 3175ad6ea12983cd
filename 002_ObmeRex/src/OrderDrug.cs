using System.Drawing;

// Medula reçetesinde stoku azalan ilaç; Bounds, yanındaki sepet düğmesinin ekrandaki yeri.
class OrderDrug
{
    public string Barcode, Name;
    public int Quantity, Stock;
    public Rectangle Bounds;
}
