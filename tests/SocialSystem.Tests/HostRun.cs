using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SocialSystem.Tests
{
    /// <summary>
    /// Runs the start command's program (the host) in its own process, as a user would: input lines on
    /// stdin, everything the game shows on stdout. Each run gets a fresh folder unless one is given.
    /// </summary>
    internal static class HostRun
    {
        public static string NewDir() => Path.Combine(Path.GetTempPath(), "SocialSystemTests", Guid.NewGuid().ToString("N"));

        public static string Run(string dir, string name, params string[] lines)
        {
            var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(AppContext.BaseDirectory, "Host.dll")}\" --dir \"{dir}\" --name {name}")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false
            };
            using var process = Process.Start(start);
            var output = process.StandardOutput.ReadToEndAsync();
            var errors = process.StandardError.ReadToEndAsync();
            foreach (string line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60000), "the host did not exit");
            Assert.True(process.ExitCode == 0, errors.Result + output.Result);
            return output.Result;
        }

        /// <summary>The lines run in a new world, played as Ann.</summary>
        public static string Run(params string[] lines) => Run(NewDir(), "Ann", lines);

        /// <summary>Cheats on and the given test characters online, then the lines.</summary>
        public static string[] WithFakes(string[] names, params string[] lines)
        {
            var all = new System.Collections.Generic.List<string> { ":console devcommands" };
            foreach (string name in names) all.Add(":console socialsystem_fake add " + name);
            all.AddRange(lines);
            return all.ToArray();
        }

        /// <summary>The output after the echo of the given input line.</summary>
        public static string After(string output, string line)
        {
            int at = output.IndexOf("> " + line + "\n", StringComparison.Ordinal);
            Assert.True(at >= 0, $"no echo of {line}");
            return output.Substring(at);
        }
    }
}
