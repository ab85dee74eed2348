using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using CompanyGym;
using Example;
using Galtavo.Economy;
using UnityEngine;
using Xunit;

// The gym's own jobs through the example host: pass, training, coffee, rest, fixtures, radio, workout sounds, HUD, wallet.
public sealed class GymVisitTests : IDisposable
{
    static readonly string[] Keys = { "LeftArrow", "UpArrow", "RightArrow", "DownArrow" };
    readonly string game = Path.Combine(Path.GetTempPath(), "company-gym-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter log = new StringWriter();
    readonly Host host;
    static GymPlugin Gym => GymPlugin.Instance;
    GymSession Session => Gym.SessionFor(0);

    public GymVisitTests() { host = new Host(new Options { Game = game, Port = 0 }, log); host.Run("land company"); }
    public void Dispose() { host.Dispose(); Directory.Delete(game, true); }

    // Runs the command lines and returns what they printed.
    string Do(params string[] lines)
    {
        int from = log.GetStringBuilder().Length;
        foreach (string line in lines) host.Run(line);
        return log.ToString().Substring(from);
    }

    void Until(Func<bool> done, float seconds = 15)
    {
        for (int i = 0; i < seconds / Host.Step && !done(); i++) host.Frames(1);
        Assert.True(done());
    }

    void Pass(int tier, int bm) => Do("credit " + bm, "goto Purchase pass " + tier, "interact");

    // Waits for the set to open and answers its pattern.
    void Solve()
    {
        var s = Session;
        Until(() => !s.Resting && Gym.Now >= s.Started);
        foreach (char c in GymRules.Sequence(s.Station, s.Series)) host.Run("press " + Keys[c - 8592]);
    }

    [Fact]
    public void PassesAreSoldForTheDifferenceAndEndWithTheShip()
    {
        Assert.Contains("hud: Pass purchase failed. Price: 20 BM", Do("goto Purchase pass 1", "interact", "show"));
        string bought = Do("credit 60", "wait 0.5", "interact", "show");
        Assert.Contains("hud: Pass until departure: Beginner / Choose a bay", bought);
        Assert.Contains("wallet: 40.00 BM", bought);
        Assert.Contains("hud: Already included in your pass.", Do("wait 0.5", "interact", "show"));
        string upgraded = Do("goto Purchase pass 3", "interact", "show");
        Assert.Contains("hud: Pass until departure: Advanced", upgraded);
        Assert.Contains("wallet: 5.00 BM", upgraded);
        Assert.Contains("Beginner · First machine in every bay / 20 BM · until departure [E]", Do("leave", "land company", "goto Purchase pass 1"));
    }

    [Fact]
    public void ThreeSeriesCompleteTheStationAndEscapeKeepsTheSetsDone()
    {
        Pass(1, 20);
        Do("goto Workout interaction 0", "interact");
        Assert.Contains("hud keys: ↑ next  →  ↓", Do("wait 1", "show"));
        Assert.Contains("hud keys: ↑ done  → next  ↓", Do("press UpArrow", "show"));
        string wrong = Do("press UpArrow", "show");
        Assert.Contains("hud: Wrong key. Start at the first arrow.", wrong);
        Assert.Contains("hud keys: ↑ next  →  ↓", wrong);
        Solve();
        Assert.Contains("hud: Sequence complete. Next set starts automatically in", Do("show"));
        Until(() => Session.Series == 1);
        Do("press Escape");
        Assert.Null(Session);
        Assert.Contains("Bench press [E] / Resume at set 2 of 3", Do("goto Workout interaction 0"));
        Do("interact");
        Assert.Contains("hud: Set 2 of 3    ●○○", Do("wait 1", "show"));
        Solve(); Until(() => Session.Series == 2);
        Solve(); Until(() => Session == null);
        string done = Do("show");
        Assert.Contains("hud: Earned: Strongman I · 3 expeditions / Hold G to charge a throw.", done);
        Assert.Contains("label: [x] COMPLETED", done);
        Assert.Contains("Bench press [E] / Already completed.", Do("goto Workout interaction 0"));
    }

    [Fact]
    public void AWorkoutStartsOnlyWithThePassEmptyHandsAFreeStationAndWithinReach()
    {
        Assert.Contains("hud: Reception: Beginner · 20 BM", Do("goto Workout interaction 0", "interact", "show"));
        Pass(1, 40);
        Do("goto Workout interaction 0", "grab bolt");
        Assert.Contains("hud: Put down your held item first.", Do("interact", "show"));
        Do("drop");
        // A second player (a simulated client) takes the station first; one far away is refused.
        var other = host.Round.allPlayerScripts[1];
        ulong id = Unity.Netcode.NetworkManager.Singleton.ConnectFakeClient();
        other.isPlayerControlled = true;
        CrewWallet.Credit(other, 2000);
        other.TeleportPlayer(Gym.World.PassButton(1));
        Send(id, 6, 1);
        other.TeleportPlayer(Gym.World.InteractAt(0) + Vector3.up * 9);
        Send(id, 1, 0);
        Assert.Null(Gym.SessionFor(id));
        Assert.Contains("Workout start rejected: too far", log.ToString());
        other.TeleportPlayer(Gym.World.InteractAt(0) - Vector3.up * .66f);
        Send(id, 1, 0);
        Assert.NotNull(Gym.SessionFor(id));
        Assert.Contains("hud: This station is occupied.", Do("wait 0.5", "interact", "show"));
        // Unsolved, the set rests and is retried; a player taken away loses the session.
        Until(() => Gym.SessionFor(id).Resting);
        Assert.Equal(0, Gym.SessionFor(id).Series);
        Until(() => Gym.SessionFor(id).Attempt == 2);
        other.TeleportPlayer(Gym.World.InteractAt(0) + Vector3.forward * 5);
        Until(() => Gym.SessionFor(id) == null, 1);
    }

    void Send(ulong id, byte action, int station)
    {
        var payload = new MemoryStream();
        var w = new BinaryWriter(payload);
        w.Write(action); w.Write((uint)typeof(GymPlugin).GetField("epoch", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Gym));
        w.Write(station); w.Write(0u); w.Write(0); w.Write(0);
        Unity.Netcode.NetworkManager.Singleton.ReceiveFromFake(id, GymPlugin.Id + "/12/command", payload.ToArray());
        host.Frames(2);
    }

    [Fact]
    public void CoffeeIsChargedOncePerVisitAndChainsShortSets()
    {
        Assert.Contains("hud: Coffee purchase failed. Price is 2 BM.", Do("goto Espresso", "interact", "show"));
        Pass(1, 24);
        string drinking = Do("wait 1", "goto Espresso", "interact", "wait 1", "show");
        Assert.Contains("wallet: 2.00 BM", drinking);
        Assert.Contains("you: held in place", drinking);
        Assert.Matches("fixture: espresso cup 0\\.[0-2]\\d m from your nearest hand", drinking);
        string broken = Do("wait 0.7", "show");
        Assert.Contains("sound: Ceramic cup shatter", broken);
        Assert.DoesNotContain("fixture: espresso cup", broken);
        Assert.DoesNotContain("you: held", Do("wait 0.3", "show"));
        Assert.Contains("wallet: 2.00 BM", Do("goto Espresso", "interact", "wait 2", "show"));
        Do("goto Workout interaction 0", "interact");
        Assert.Contains("hud: 4 s", Do("show"));
        Solve();
        Until(() => Session.Series == 1, 4);
        Assert.False(Session.Resting);
        Assert.Contains("hud: Set 2 of 3    ●○○", Do("show"));
    }

    [Fact]
    public void FiveSecondsOnABenchMakeTheNextWorkoutCompleteByItself()
    {
        Pass(1, 20);
        Do("goto Sit", "interact", "wait 5.1");
        Assert.DoesNotContain("you: held", Do("press E", "show"));
        Do("goto Workout interaction 0", "interact");
        Assert.Contains("hud: Workout in progress", Do("wait 1", "show"));
        Until(() => Session == null, 10);
        Assert.Contains("hud: Earned: Strongman I", Do("show"));
    }

    [Fact]
    public void StandingUpTakesHalfASecondSeatedAndFourSecondsEarnNoRest()
    {
        Pass(1, 20);
        Do("goto Sit", "interact");
        Assert.Contains("you: held in place", Do("press E", "show"));
        Assert.DoesNotContain("you: held", Do("wait 4", "press Escape", "show"));
        Assert.Contains("hud: Set 1 of 3", Do("goto Workout interaction 0", "interact", "wait 1", "show"));
    }

    [Fact]
    public void FixturesShowerFlushWashOpenAndPlay()
    {
        Assert.Contains("you: held in place, body hidden", Do("goto Shower", "interact", "wait 1", "show"));
        Assert.DoesNotContain("body hidden", Do("press Escape", "show"));
        Assert.Matches("sound: (Water stream|Toilet plops)", Do("goto Toilet", "interact", "wait 1", "show"));
        Do("press E", "wait 0.7");
        Assert.DoesNotContain("Cistern flush", Do("show"));
        Assert.Contains("sound: Cistern flush", Do("wait 0.2", "show"));
        Do("goto Wash hands", "interact", "wait 4.3");
        Assert.Contains("you: held in place", Do("show"));
        Assert.DoesNotContain("you: held", Do("wait 0.3", "show"));
        Assert.Contains("fixture: fridge door open 96°", Do("goto Fridge", "interact", "wait 1", "show"));
        Assert.Contains("fixture: fridge door closed", Do("interact", "wait 1", "show"));
        Assert.Contains("hud: QUOTA FM  ·  Enter the Party", Do("goto next track", "interact", "show"));
        Assert.Contains("label: 100%", Do("goto Turn up", "interact", "wait 0.5", "interact", "show"));
        Assert.Contains("label: 80%", Do("goto Turn down", "interact", "wait 0.5", "interact", "show"));
    }

    static List<(AudioSource source, AudioClip clip, float volume)> Radio() =>
        AudioSource.Playing.Where(p => p.clip.name == GymMusic.Titles[Gym.Track]).ToList();

    [Fact]
    public void TheRadioPlaysTheDecodedTrackFromItsStartTimeAtTheSetVolume()
    {
        host.Frames(50);
        var radio = Radio();
        Assert.Equal(2, radio.Count);
        Assert.True(radio[0].clip.length > 0 && radio[0].clip.frequency > 0);
        float gain = Mathf.Clamp01(.28f * 1.92f) * .85f;
        Assert.Equal(gain, radio.Sum(p => p.volume), 3);
        Do("goto next track", "interact", "wait 1.5", "goto Turn up", "interact");
        host.Frames(50);
        radio = Radio();
        Assert.Equal("Enter the Party", radio[0].clip.name);
        float len = radio[0].clip.length, lag = (float)((Gym.Now - Gym.TrackStart - radio[0].source.time) % len + len) % len;
        Assert.True(Mathf.Min(lag, len - lag) < .06f);
        Assert.Equal(gain * 100 / 90, radio.Sum(p => p.volume), 3);
    }

    [Fact]
    public void WorkoutSoundsFollowTheRepetitionsAndStopWithTheSet()
    {
        Pass(1, 20);
        Do("goto Workout interaction 0", "interact");
        var s = Session;
        var contacts = new List<double>();
        var breaths = new HashSet<string>();
        bool was = false;
        while (!s.Resting)
        {
            host.Frames(1);
            var heard = AudioSource.Playing.Where(p => p.clip.name.StartsWith("Company Gym / ")).ToList();
            bool contact = heard.Any(p => p.clip.name.Contains("BenchCollars") && p.source.time < .1f);
            if (contact && !was) contacts.Add(Gym.Now - s.Started);
            was = contact;
            foreach (var p in heard.Where(p => !p.clip.name.Contains("BenchCollars"))) breaths.Add(p.clip.name);
        }
        // Four repetitions in the 10 s set, each touching the collars at 52 % of the rep.
        Assert.Equal(new[] { 1.3, 3.8, 6.3, 8.8 }, contacts.Select(t => Math.Round(t * 10) / 10));
        Assert.NotEmpty(breaths);
        host.Frames(1);
        Assert.DoesNotContain(AudioSource.Playing, p => p.clip.name.StartsWith("Company Gym / "));
    }

    [Fact]
    public void TheHudShowsTheIdleStatusNoticesForFiveOrEightSecondsAndSpeaksPolish()
    {
        Assert.Contains("hud: COMPANY GYM    0 / 3", Do("goto Sit", "show"));
        Assert.DoesNotContain("COMPANY GYM", Do("goto -10 -2.6 -46", "show"));
        Pass(1, 20);
        Assert.Contains("hud: Pass until departure", Do("wait 7.8", "show"));
        Assert.DoesNotContain("hud: Pass until departure", Do("wait 0.3", "show"));
        Do("goto next track", "interact");
        Assert.Contains("hud: QUOTA FM", Do("wait 4.8", "show"));
        Assert.DoesNotContain("hud: QUOTA FM", Do("wait 0.3", "show"));
        string config = Path.Combine(game, "BepInEx", "config", "galtavo.companygym.cfg");
        File.WriteAllText(config, File.ReadAllText(config).Replace("Language = en", "Language = pl"));
        Gym.Config.Reload();
        string held = Do("goto Workout interaction 0", "interact", "wait 1", "show");
        Assert.Contains("hud: Wyciskanie sztangi", held);
        Assert.Contains("hud: Seria 1 z 3", held);
        Assert.Contains("wallet: 0,00 Ż", held);
        Assert.Contains("you: held in place", held);
        Assert.True((Gym.World.Feet(0) - host.Player.transform.position).magnitude < .01f);
        Do("press Escape");
        Assert.True((Gym.World.ExitAt(0) - host.Player.transform.position).magnitude < .1f);
    }

    [Fact]
    public void TheWalletHudShowsTheBalanceAndAPayoutForFiveSeconds()
    {
        Assert.Contains("wallet: 12.50 BM / +12.50 BM from scrap", Do("credit 12.5", "show"));
        Assert.Contains("wallet: 20.00 BM / +20.00 BM from scrap", Do("credit 7.5", "show"));
        Assert.Matches("wallet: 20.00 BM\r?\n", Do("wait 5", "show"));
        Assert.Matches("wallet: 0.00 BM\r?\n", Do("goto Purchase pass 1", "interact", "show"));
    }
}
