using CY.Veri;

namespace PortfoyPusula.Tests;

public class DavranisTestleri
{
    /// <summary>The program's own behaviour tests (src/PpTestler.cs), run as --test runs them.</summary>
    [Fact]
    public void UygulamaIciSinamalarGecer()
    {
        var sonuclar = Calistirici.TestleriCalistir(new PortfoyPusulaSektoru());
        Assert.Equal(5, sonuclar.Count);
        Assert.All(sonuclar, s => Assert.True(s.Basarili, s.Ad + ": " + s.Mesaj));
    }
}
