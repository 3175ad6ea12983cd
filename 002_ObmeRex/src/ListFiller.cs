using System.Drawing;
using System.Windows.Forms;

/// <summary>
/// Sahibi çizen listede hiçbir satırın boyamadığı yeri (satırların sağı, son satırın altı) temanın
/// kart rengiyle doldurur. Listenin olayına bağlandığı için liste yaşadıkça yaşar.
/// </summary>
sealed class ListFiller
{
    readonly ListView lv;

    public ListFiller(ListView lv)
    {
        this.lv = lv;
        lv.DrawItem += Doldur;
    }

    void Doldur(object sender, DrawListViewItemEventArgs e)
    {
        Rectangle cr = lv.ClientRectangle;
        using (var b = new SolidBrush(Theme.Card))
        {
            // satırın sağında kalan şerit
            if (e.Bounds.Right < cr.Right)
                e.Graphics.FillRectangle(b, e.Bounds.Right, e.Bounds.Y, cr.Right - e.Bounds.Right, e.Bounds.Height);
            // son satırın altı
            if (e.ItemIndex == lv.Items.Count - 1 && e.Bounds.Bottom < cr.Bottom)
                e.Graphics.FillRectangle(b, cr.X, e.Bounds.Bottom, cr.Width, cr.Bottom - e.Bounds.Bottom);
        }
    }
}
