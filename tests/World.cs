using System;
using System.Diagnostics;
using System.IO;
using Example;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The loader and the game start once a process, so the tests share one host; each test starts
    // from a cleared stage.
    public static class World
    {
        static Host host;
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "rayrisk-tests-" + Environment.ProcessId);

        public static Host Fresh()
        {
            if (host == null)
            {
                host = new Host(Path.Combine(Folder, "config"), false);
                host.LoadContent();
            }
            host.ClearStage();
            return host;
        }

        // The example host as its own process, for what only a new start shows.
        public static string Run(string script, params string[] args)
        {
            Directory.CreateDirectory(Folder);
            string file = Path.Combine(Folder, "script.txt");
            File.WriteAllText(file, script);
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Folder };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "RayRiskHost.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            start.ArgumentList.Add(file);
            using var process = Process.Start(start);
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return output;
        }
    }
}
