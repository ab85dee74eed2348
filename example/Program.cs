// The example's start: dotnet run --project example -- --game DIR [--port N] [--client] [--name NAME], commands on stdin.
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Options options;
            try { options = Options.Parse(args); }
            catch (ArgumentException e) { Console.Error.WriteLine(e.Message + "\n" + Options.Usage); return 2; }
            if (options.Client) { Console.WriteLine("client mode comes with the multiplayer issue"); return 2; }
            Host host;
            try { host = new Host(options, Console.Out); }
            catch (System.IO.IOException e) { Console.Error.WriteLine(e.Message); return 1; }
            using var _ = host;
            for (string line; (line = Console.ReadLine()) != null;)
                if (!host.Run(line)) break;
            return 0;
        }
    }
}
