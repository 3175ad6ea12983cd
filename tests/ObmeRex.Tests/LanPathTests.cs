using Xunit;

public class LanPathTests
{
    [Fact]
    public void RefusesCloudFolderAndPublicAddress_AllowsPharmacyShare()
    {
        string why;
        Assert.False(LanPath.Allowed(@"C:\Users\eczaci\OneDrive\ObmeRex", out why));
        Assert.Contains("Bulut", why);
        Assert.False(LanPath.Allowed(@"\\203.0.113.5\ObmeRexOrtak", out why));
        Assert.Equal("Bu adres eczanenin yerel ağında değil.", why);
        Assert.True(LanPath.Allowed(@"\\TEZGAH-PC\ObmeRexOrtak", out why));
        Assert.Null(why);
    }
}
