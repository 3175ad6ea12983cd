/// <summary>
/// Two property holders with no logic: BagKayit has six string properties, and BagAna has six
/// strings plus the int port.
/// </summary>
public class BagKayit
{
    public string makine { get; set; }
    public string kimlik { get; set; }
    public string anahtar { get; set; }
    public string eklendi { get; set; }
    public string son { get; set; }
    public string surum { get; set; }
}

public class BagAna
{
    public string ana { get; set; }
    public string makine { get; set; }
    public string anahtar { get; set; }
    public int port { get; set; }
    public string adres { get; set; }
    public string elle { get; set; }
    public string son { get; set; }
}
