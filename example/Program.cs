// Starts the example host: `RayRiskHost [--extra-slots] [--config DIR] [SCRIPT]` reads commands
// from SCRIPT, or from standard input, one a line (README.md lists them).
using System;
using System.IO;
using System.Linq;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The word after "--config" names the config folder; without the flag the folder is
            // "config".
            int config = Array.IndexOf(args, "--config");
            var host = new Host(config >= 0 ? args[config + 1] : "config", args.Contains("--extra-slots"));
            host.LoadContent();
            Console.WriteLine(Host.Content());
            // The script is the first argument that is neither a flag nor the config folder:
            // "--config cfg run.txt" picks run.txt.
            var script = args.Where((a, i) => !a.StartsWith("--") && (config < 0 || i != config + 1)).FirstOrDefault();
            var input = script != null ? new StringReader(File.ReadAllText(script)) : Console.In;
            for (string line; (line = input.ReadLine()) != null;)
            {
                // "quit" ends the run early, as the end of input does.
                if (line.Trim() == "quit") break;
                Console.WriteLine("> " + line);
                // Argument, format and index errors are printed after "!" and the next line runs;
                // any other exception ends the program.
                try
                {
                    var output = host.Execute(line);
                    if (output.Length > 0) Console.WriteLine(output);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Console.WriteLine("! " + e.Message);
                }
            }
            return 0;
        }
    }
}
