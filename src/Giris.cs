/*
 * Starts the program by passing a new PortfoyPusulaSektoru and the arguments to Baslat.Calistir,
 * returning its result as the process exit code.
 */
using System;
using CY.Arayuz;
using CY.Veri;

namespace PortfoyPusula;

public static class Giris
{
    [STAThread]
    public static int Main(string[] args)
    {
        return Baslat.Calistir(new PortfoyPusulaSektoru(), args);
    }
}
