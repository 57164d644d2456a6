namespace PortfoyPusula.Tests;

public class DavranisTestleri
{
    /// <summary>The program's own behaviour tests (src/PpTestler.cs), through the --test start option.</summary>
    [Fact]
    public void TestSecenegiUygulamaIciSinamalariCalistirir()
    {
        var cikti = new StringWriter();
        var onceki = Console.Out;
        Console.SetOut(cikti);
        int kalan;
        try { kalan = CY.Arayuz.Baslat.Calistir(new PortfoyPusulaSektoru(), ["--test"]); }
        finally { Console.SetOut(onceki); }
        Assert.True(kalan == 0, cikti.ToString());
        Assert.Equal(5, cikti.ToString().Split('\n').Count(s => s.StartsWith('✓')));
    }
}
