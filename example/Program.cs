using System;
using System.IO;

namespace SolbeRel.Example
{
    /// <summary>
    /// The example host: loads the plug-in the way the loader does and plays a match from a script
    /// of line commands (the file named on the command line, else match.txt).
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            string path = args.Length > 0 ? args[0] : File.Exists("example/match.txt") ? "example/match.txt" : Path.Combine(AppContext.BaseDirectory, "match.txt");
            if (!File.Exists(path))
            {
                Console.WriteLine("no script at " + path);
                return 1;
            }
            new Script(Console.Out).Run(File.ReadAllLines(path));
            return 0;
        }
    }
}
