using System;

/// <summary>Emanet ilaç verilirken okutulan kutunun karekodu.</summary>
public class EmanetKod
{
    public string id { get; set; }
    public string gtin { get; set; }
    public string seri { get; set; }
    public string skt { get; set; }           // son kullanma, yyyy-MM-dd ya da ""
    public string parti { get; set; }
    public string pendingId { get; set; }     // verildiği bekleyen ilaç (hasta kartında gösterilir)
}
