using System;
using System.IO;
using System.Linq;
using Example;
using Unity.Collections;
using Unity.Netcode;

// What the tests through the example host share: a game folder of their own, hosts started in it as the example starts
// them (one at a time), what their commands print, and the client's 21-byte command.
public abstract class HostTest : IDisposable
{
    protected readonly string Game = NewGame();
    protected readonly StringWriter Log = new StringWriter();
    protected Host Host { get; private set; }

    protected static string NewGame() => Path.Combine(Path.GetTempPath(), "company-gym-" + Guid.NewGuid().ToString("N"));

    // Stops the running host, then starts one with these options (by default an offline host in the game folder).
    protected Host Start(Options options = null)
    {
        Stop();
        return Host = new Host(options ?? new Options { Game = Game, Port = 0 }, Log);
    }

    protected void Stop()
    {
        Host?.Dispose();
        Host = null;
    }

    // Runs the command lines on the running host and returns what they printed.
    protected string Run(params string[] lines)
    {
        int from = Log.GetStringBuilder().Length;
        foreach (string line in lines) Host.Run(line);
        return Log.ToString().Substring(from);
    }

    protected string Config => Path.Combine(Game, "BepInEx", "config", "galtavo.companygym.cfg");

    // Sets a key of the plug-in's config file.
    protected void Edit(string key, string value)
    {
        var lines = File.ReadAllLines(Config);
        File.WriteAllLines(Config, lines.Select(l => l.StartsWith(key + " = ") ? key + " = " + value : l));
    }

    protected static byte[] Command(byte action, uint epoch, int station, uint session = 0, int attempt = 0, int arrow = 0)
    {
        var w = new FastBufferWriter(32, Allocator.Temp, 64);
        w.WriteValueSafe(action); w.WriteValueSafe(epoch); w.WriteValueSafe(station); w.WriteValueSafe(session); w.WriteValueSafe(attempt); w.WriteValueSafe(arrow);
        return w.ToArray();
    }

    public void Dispose()
    {
        Stop();
        if (Directory.Exists(Game)) Directory.Delete(Game, true);
    }
}
