using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Xunit;

public class ChainTests
{
    static Db Defter()
    {
        var db = new Db();
        for (int i = 0; i < 5; i++)
            db.audit.Add(new AuditEntry { time = "2025-01-0" + (i + 1) + " 10:00:00", action = "Borç", detail = "Hasta " + i, user = "Eczacı" });
        return db;
    }

    [Fact]
    public void MuhurluVeriSifreliDosyadanAyniDoner_YanlisAnahtarAcamaz()
    {
        var db = Defter();
        Chain.Seal(db);
        byte[] key = Crypto.PwKey("eczane-sifresi", Crypto.Rand(16), 1000);
        byte[] blob = Crypto.Seal(key, Encoding.UTF8.GetBytes(Store.Serialize(db)));

        var geri = Store.Parse(Encoding.UTF8.GetString(Crypto.Open(key, blob)));
        Assert.Equal(db.sealHead, geri.sealHead);
        Assert.True(Chain.Verify(geri, false, new System.Collections.Generic.List<string> { Store.MachineId }).Ok);

        byte[] yanlis = Crypto.PwKey("baska-sifre", Crypto.Rand(16), 1000);
        Assert.ThrowsAny<CryptographicException>(() => Crypto.Open(yanlis, blob));
    }

    [Fact]
    public void ElleSilinenSatirBulunur()
    {
        var db = Defter();
        Chain.Seal(db);
        db.audit.RemoveAt(2);
        var r = Chain.Verify(db, false, new System.Collections.Generic.List<string> { Store.MachineId });
        Assert.False(r.Ok);
        Assert.Contains("silinmiş", r.Detail);
    }
}
