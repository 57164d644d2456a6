/*
 * Runs the program's start routine with the --test option while capturing console output, then
 * requires zero failures and exactly five lines beginning with a check mark.
 */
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
        int basarisiz;
        try { basarisiz = CY.Arayuz.Baslat.Calistir(new PortfoyPusulaSektoru(), ["--test"]); }
        finally { Console.SetOut(onceki); }
        Assert.True(basarisiz == 0, cikti.ToString());
        Assert.Equal(5, cikti.ToString().Split('\n').Count(s => s.StartsWith('✓')));
    }
}
