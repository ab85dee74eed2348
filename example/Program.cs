// The example's start: dotnet run --project example -- --game DIR [--port N] [--client] [--name NAME], commands on stdin.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Options options;
            try { options = Options.Parse(args); }
            catch (ArgumentException e) { Console.Error.WriteLine(e.Message + "\n" + Options.Usage); return 2; }
            Host host;
            try { host = new Host(options, Console.Out); }
            catch (System.IO.IOException e) { Console.Error.WriteLine(e.Message); return 1; }
            using var _ = host;
            // Lines come from a reader thread; while none is waiting, a paced session keeps running its frames.
            var lines = new BlockingCollection<string>();
            new Thread(() => { for (string l; (l = Console.ReadLine()) != null;) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            for (;;)
            {
                string line;
                if (host.Paced) { if (!lines.TryTake(out line)) { if (lines.IsCompleted) break; host.Frames(1); continue; } }
                else if (!lines.TryTake(out line, Timeout.Infinite)) break;
                if (!host.Run(line)) break;
            }
            return 0;
        }
    }
}
