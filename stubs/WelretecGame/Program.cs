// Stand-in for the game: the real Game/WelretecGame.exe is another program and is not rebuilt here.
// It only says that it was started, and where.
using System;

namespace Welretec.GameStandIn
{
    internal static class Program
    {
        private static void Main()
        {
            Console.WriteLine("Welretec game stand-in started in " + Environment.CurrentDirectory);
        }
    }
}
