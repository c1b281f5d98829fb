// The start: `dotnet run --project stubs/Host -- [--dir DIR] [--name NAME]`, then input lines on stdin.
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string dir = Path.Combine(Path.GetTempPath(), "SocialSystemHost");
            string name = "Host";
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--dir") dir = Path.GetFullPath(args[i + 1]);
                else if (args[i] == "--name") name = args[i + 1];
            }

            var host = new GameHost(dir, name).Start();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                System.Console.WriteLine("> " + line);
                if (!host.Execute(line)) return 0;
            }
            host.Quit();
            return 0;
        }
    }
}
