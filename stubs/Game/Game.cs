// Stand-in for the game that PrineNia launches: not the game itself. It records the
// arguments and the ANI_LAUNCH_TOKEN it was started with in game_started.txt in its
// working folder, prints them and exits.
using System;
using System.IO;

namespace PrineNia.Stubs
{
    static class Game
    {
        static void Main(string[] args)
        {
            string text = "args: " + string.Join(" ", args) + Environment.NewLine
                + "ANI_LAUNCH_TOKEN: " + Environment.GetEnvironmentVariable("ANI_LAUNCH_TOKEN") + Environment.NewLine;
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "game_started.txt"), text);
            Console.Write(text);
        }
    }
}
