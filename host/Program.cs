using System;

namespace Host
{
    /// <summary>The start: plays the engine's part for the game's scripts.</summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.WriteLine("host: nothing is booted yet");
            return 0;
        }
    }
}
