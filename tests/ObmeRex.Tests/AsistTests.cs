using System.Collections.Generic;
using Xunit;

public class AsistTests
{
    // Medula adı büyük harfle ve ters sırayla verir; okunamayan TC'de kaydı ad kelimeleri bağlar.
    // Türkçe katlama (ı/ş) ve kelimeler arasındaki boşluk korunmazsa eşleşme olmaz.
    [Fact]
    public void MedulaAdiTurkceKatlamaylaKayitBulur()
    {
        var kayit = new Customer { id = "1", name = "Işık Şahin", medulaTc = "1234567890" };
        var r = Kisi.Esle(new List<Customer> { kayit, new Customer { id = "2", name = "Ali Veli" } }, "SAHIN ISIK", "1234567890", "", "");
        Assert.Same(kayit, r.Kesin);
    }
}
