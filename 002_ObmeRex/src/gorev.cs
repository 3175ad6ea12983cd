/// <summary>Periyodik görev kaydı.</summary>
public class Gorev
{
    public string id { get; set; }
    public string ad { get; set; }
    public string siklik { get; set; }      // gun | hafta | ay
    public int gun { get; set; }
    public string eklendi { get; set; }     // yyyy-MM-dd
    public string son { get; set; }         // en son tamamlanan
    public string yapan { get; set; }
    public string onceki { get; set; }
    public string oncekiYapan { get; set; }
    public bool kapali { get; set; }
    /// <summary>
    /// H:mm has no leading zero on the hour, so these strings do not sort in time order as text.
    /// </summary>
    public string saat { get; set; }        // İsteğe bağlı "H:mm"
}
