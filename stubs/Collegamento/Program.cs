// Stand-in del programma di assistenza remota distribuito dal server: quello vero permette
// a un tecnico di collegarsi al computer e qui non si ricostruisce. Questo dice solo cos'è
// e aspetta Invio, così EvleNex ha un programma vero da scaricare, verificare e avviare.
using System;

namespace Collegamento
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("Collegamento: stand-in del programma di assistenza remota, per le prove di EvleNex.");
            Console.WriteLine("Premi Invio per chiudere.");
            Console.ReadLine();
        }
    }
}
