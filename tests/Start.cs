using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReanimatedMadara.Tests
{
    // Runs the start (example/) as a user would: its own process in a fresh working folder,
    // optionally with a config file written first; returns everything it printed.
    public static class Start
    {
        public static string Run(string config, params string[] steps)
        {
            var dir = Path.Combine(Path.GetTempPath(), "rmadara-start-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            if (config != null)
                File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "garvedex.ReanimatedMadara.cfg"), config);
            var psi = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Example.dll"));
            foreach (var s in steps) psi.ArgumentList.Add(s);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            Directory.Delete(dir, true);
            return output + err.Result;
        }
    }
}
