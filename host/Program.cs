// The start: plays the Unity player's part for the game's scripts and no more.
using System;
using UnityStandIn;

namespace Host
{
    public static class Program
    {
        const string Usage = "usage: Host [--frames N] [--data DIR]";

        public static int Main(string[] args)
        {
            return Run(args);
        }

        public static int Run(string[] args)
        {
            int frames = -1;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--frames" && i + 1 < args.Length && int.TryParse(args[i + 1], out frames))
                {
                    i++;
                }
                else if (args[i] == "--data" && i + 1 < args.Length)
                {
                    Player.PersistentDataPath = args[++i];
                }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }

            var game = typeof(FileSystem.Filesystem).Assembly;
            Player.RunInitializeOnLoadMethods(game);
            for (int frame = 0; frame != frames && !Player.QuitRequested; frame++)
            {
                Player.Frame();
            }
            if (!Player.QuitRequested)
            {
                UnityEngine.Application.Quit();
            }
            return 0;
        }
    }
}
