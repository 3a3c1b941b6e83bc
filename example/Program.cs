// Starts the example host: dotnet run --project example -- [SAVE NAME] [--with CheatPP] [--with KeybindFramework]
// then type one command a line (help lists them).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace StoragePP.Example
{
    public static class Program
    {
        private const string Help = "Commands: show | click N | type N TEXT | slide N VALUE | key COMBO | wait SECONDS | "
            + "inspect ID | close | entities | copy FROM TO | upgrade ID | drag N DX DY | dblclick N | quit";

        public static int Main(string[] args)
        {
            string saveName = "Example Save";
            for (int i = 0; i < args.Length; i++)
            {
                // Another mod is loaded when asked, as the game loads the mods the player enabled.
                if (args[i] == "--with" && i + 1 < args.Length) Assembly.Load(new AssemblyName(args[++i]));
                else saveName = args[i];
            }
            // The mod folder lives beside the host's build output, which git does not track.
            string modDirectory = Path.Combine(AppContext.BaseDirectory, "Mods", "StoragePP");
            var game = new Game(saveName, modDirectory);
            Console.WriteLine("Loaded save \"" + saveName + "\" with Storage++. " + Help);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim() == "help") { Console.WriteLine(Help); continue; }
                string output = game.Execute(line);
                if (output.Length > 0) Console.WriteLine(output);
                if (line.Trim() == "quit") return 0;
            }
            game.Execute("quit");
            return 0;
        }
    }
}
