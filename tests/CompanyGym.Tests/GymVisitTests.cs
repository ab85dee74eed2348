using System;
using System.Collections.Generic;
using System.Linq;
using CompanyGym;
using Example;
using Galtavo.Economy;
using UnityEngine;
using Xunit;

// The gym's own jobs through the example host: pass, training, coffee, rest, fixtures, radio, workout sounds, HUD, wallet.
public sealed class GymVisitTests : HostTest
{
    static readonly string[] Keys = { "LeftArrow", "UpArrow", "RightArrow", "DownArrow" };
    static GymPlugin Gym => GymPlugin.Instance;
    GymSession Session => Gym.SessionFor(0);

    public GymVisitTests() { Start(); Run("land company"); }

    void Until(Func<bool> done, float seconds = 15)
    {
        for (int i = 0; i < seconds / Host.Step && !done(); i++) Host.Frames(1);
        Assert.True(done());
    }

    void Pass(int tier, int bm) => Run("credit " + bm, "goto Purchase pass " + tier, "interact");

    // Waits for the set to open and answers its pattern.
    void Solve()
    {
        var s = Session;
        Until(() => !s.Resting && Gym.Now >= s.Started);
        foreach (char c in GymRules.Sequence(s.Station, s.Series)) Host.Run("press " + Keys[c - 8592]);
    }

    [Fact]
    public void PassesAreSoldForTheDifferenceAndEndWithTheShip()
    {
        Assert.Contains("hud: Pass purchase failed. Price: 20 BM", Run("goto Purchase pass 1", "interact", "show"));
        string bought = Run("credit 60", "wait 0.5", "interact", "show");
        Assert.Contains("hud: Pass until departure: Beginner / Choose a bay", bought);
        Assert.Contains("wallet: 40.00 BM", bought);
        Assert.Contains("hud: Already included in your pass.", Run("wait 0.5", "interact", "show"));
        string upgraded = Run("goto Purchase pass 3", "interact", "show");
        Assert.Contains("hud: Pass until departure: Advanced", upgraded);
        Assert.Contains("wallet: 5.00 BM", upgraded);
        Assert.Contains("Beginner · First machine in every bay / 20 BM · until departure [E]", Run("leave", "land company", "goto Purchase pass 1"));
    }

    [Fact]
    public void ThreeSeriesCompleteTheStationAndEscapeKeepsTheSetsDone()
    {
        Pass(1, 20);
        Run("goto Workout interaction 0", "interact");
        Assert.Contains("hud keys: ↑ next  →  ↓", Run("wait 1", "show"));
        Assert.Contains("hud keys: ↑ done  → next  ↓", Run("press UpArrow", "show"));
        string wrong = Run("press UpArrow", "show");
        Assert.Contains("hud: Wrong key. Start at the first arrow.", wrong);
        Assert.Contains("hud keys: ↑ next  →  ↓", wrong);
        Solve();
        Assert.Contains("hud: Sequence complete. Next set starts automatically in", Run("show"));
        Until(() => Session.Series == 1);
        Run("press Escape");
        Assert.Null(Session);
        Assert.Contains("Bench press [E] / Resume at set 2 of 3", Run("goto Workout interaction 0"));
        Run("interact");
        Assert.Contains("hud: Set 2 of 3    ●○○", Run("wait 1", "show"));
        Solve(); Until(() => Session.Series == 2);
        Solve(); Until(() => Session == null);
        string done = Run("show");
        Assert.Contains("hud: Earned: Strongman I · 3 expeditions / Hold G to charge a throw.", done);
        Assert.Contains("label: [x] COMPLETED", done);
        Assert.Contains("Bench press [E] / Already completed.", Run("goto Workout interaction 0"));
    }

    [Fact]
    public void AWorkoutStartsOnlyWithThePassEmptyHandsAFreeStationAndWithinReach()
    {
        Assert.Contains("hud: Reception: Beginner · 20 BM", Run("goto Workout interaction 0", "interact", "show"));
        Pass(1, 40);
        Run("goto Workout interaction 0", "grab bolt");
        Assert.Contains("hud: Put down your held item first.", Run("interact", "show"));
        Run("drop");
        // A second player (a simulated client) takes the station first; one far away is refused.
        var other = Host.Round.allPlayerScripts[1];
        ulong id = Unity.Netcode.NetworkManager.Singleton.ConnectFakeClient();
        other.isPlayerControlled = true;
        CrewWallet.Credit(other, 2000);
        other.TeleportPlayer(Gym.World.PassButton(1));
        Send(id, 6, 1);
        other.TeleportPlayer(Gym.World.InteractAt(0) + Vector3.up * 9);
        Send(id, 1, 0);
        Assert.Null(Gym.SessionFor(id));
        Assert.Contains("Workout start rejected: too far", Log.ToString());
        other.TeleportPlayer(Gym.World.InteractAt(0) - Vector3.up * .66f);
        Send(id, 1, 0);
        Assert.NotNull(Gym.SessionFor(id));
        Assert.Contains("hud: This station is occupied.", Run("wait 0.5", "interact", "show"));
        // Unsolved, the set rests and is retried; a player taken away loses the session.
        Until(() => Gym.SessionFor(id).Resting);
        Assert.Equal(0, Gym.SessionFor(id).Series);
        Until(() => Gym.SessionFor(id).Attempt == 2);
        other.TeleportPlayer(Gym.World.InteractAt(0) + Vector3.forward * 5);
        Until(() => Gym.SessionFor(id) == null, 1);
    }

    void Send(ulong id, byte action, int station)
    {
        uint epoch = (uint)typeof(GymPlugin).GetField("epoch", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(Gym);
        Unity.Netcode.NetworkManager.Singleton.ReceiveFromFake(id, GymPlugin.Id + "/12/command", Command(action, epoch, station));
        Host.Frames(2);
    }

    [Fact]
    public void CoffeeIsChargedOncePerVisitAndChainsShortSets()
    {
        Assert.Contains("hud: Coffee purchase failed. Price is 2 BM.", Run("goto Espresso", "interact", "show"));
        Pass(1, 24);
        string drinking = Run("wait 1", "goto Espresso", "interact", "wait 1", "show");
        Assert.Contains("wallet: 2.00 BM", drinking);
        Assert.Contains("you: held in place", drinking);
        Assert.Matches("fixture: espresso cup 0\\.[0-2]\\d m from your nearest hand", drinking);
        string broken = Run("wait 0.7", "show");
        Assert.Contains("sound: Ceramic cup shatter", broken);
        Assert.DoesNotContain("fixture: espresso cup", broken);
        Assert.DoesNotContain("you: held", Run("wait 0.3", "show"));
        Assert.Contains("wallet: 2.00 BM", Run("goto Espresso", "interact", "wait 2", "show"));
        Run("goto Workout interaction 0", "interact");
        Assert.Contains("hud: 4 s", Run("show"));
        Solve();
        Until(() => Session.Series == 1, 4);
        Assert.False(Session.Resting);
        Assert.Contains("hud: Set 2 of 3    ●○○", Run("show"));
    }

    [Fact]
    public void FiveSecondsOnABenchMakeTheNextWorkoutCompleteByItself()
    {
        Pass(1, 20);
        Run("goto Sit", "interact", "wait 5.1");
        Assert.DoesNotContain("you: held", Run("press E", "show"));
        Run("goto Workout interaction 0", "interact");
        Assert.Contains("hud: Workout in progress", Run("wait 1", "show"));
        Until(() => Session == null, 10);
        Assert.Contains("hud: Earned: Strongman I", Run("show"));
    }

    [Fact]
    public void StandingUpTakesHalfASecondSeatedAndFourSecondsEarnNoRest()
    {
        Pass(1, 20);
        Run("goto Sit", "interact");
        Assert.Contains("you: held in place", Run("press E", "show"));
        Assert.DoesNotContain("you: held", Run("wait 4", "press Escape", "show"));
        Assert.Contains("hud: Set 1 of 3", Run("goto Workout interaction 0", "interact", "wait 1", "show"));
    }

    [Fact]
    public void FixturesShowerFlushWashOpenAndPlay()
    {
        Assert.Contains("you: held in place, body hidden", Run("goto Shower", "interact", "wait 1", "show"));
        Assert.DoesNotContain("body hidden", Run("press Escape", "show"));
        Assert.Matches("sound: (Water stream|Toilet plops)", Run("goto Toilet", "interact", "wait 1", "show"));
        Run("press E", "wait 0.7");
        Assert.DoesNotContain("Cistern flush", Run("show"));
        Assert.Contains("sound: Cistern flush", Run("wait 0.2", "show"));
        Run("goto Wash hands", "interact", "wait 4.3");
        Assert.Contains("you: held in place", Run("show"));
        Assert.DoesNotContain("you: held", Run("wait 0.3", "show"));
        Assert.Contains("fixture: fridge door open 96°", Run("goto Fridge", "interact", "wait 1", "show"));
        Assert.Contains("fixture: fridge door closed", Run("interact", "wait 1", "show"));
        Assert.Contains("hud: QUOTA FM  ·  Enter the Party", Run("goto next track", "interact", "show"));
        Assert.Contains("label: 100%", Run("goto Turn up", "interact", "wait 0.5", "interact", "show"));
        Assert.Contains("label: 80%", Run("goto Turn down", "interact", "wait 0.5", "interact", "show"));
    }

    static List<(AudioSource source, AudioClip clip, float volume)> Radio() =>
        AudioSource.Playing.Where(p => p.clip.name == GymMusic.Titles[Gym.Track]).ToList();

    [Fact]
    public void TheRadioPlaysTheDecodedTrackFromItsStartTimeAtTheSetVolume()
    {
        Host.Frames(50);
        var radio = Radio();
        Assert.Equal(2, radio.Count);
        float gain = Mathf.Clamp01(.28f * 1.92f) * .85f;
        Assert.Equal(gain, radio.Sum(p => p.volume), 3);
        Run("goto next track", "interact", "wait 1.5", "goto Turn up", "interact");
        Host.Frames(50);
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
        Run("goto Workout interaction 0", "interact");
        var s = Session;
        var contacts = new List<double>();
        var breaths = new HashSet<string>();
        bool was = false;
        while (!s.Resting)
        {
            Host.Frames(1);
            var heard = AudioSource.Playing.Where(p => p.clip.name.StartsWith("Company Gym / ")).ToList();
            bool contact = heard.Any(p => p.clip.name.Contains("BenchCollars") && p.source.time < .1f);
            if (contact && !was) contacts.Add(Gym.Now - s.Started);
            was = contact;
            foreach (var p in heard.Where(p => !p.clip.name.Contains("BenchCollars"))) breaths.Add(p.clip.name);
        }
        // Four repetitions in the 10 s set, each touching the collars at 52 % of the rep.
        Assert.Equal(new[] { 1.3, 3.8, 6.3, 8.8 }, contacts.Select(t => Math.Round(t * 10) / 10));
        Assert.NotEmpty(breaths);
        Host.Frames(1);
        Assert.DoesNotContain(AudioSource.Playing, p => p.clip.name.StartsWith("Company Gym / "));
    }

    [Fact]
    public void TheHudShowsTheIdleStatusNoticesForFiveOrEightSecondsAndSpeaksPolish()
    {
        Assert.Contains("hud: COMPANY GYM    0 / 3", Run("goto Sit", "show"));
        Assert.DoesNotContain("COMPANY GYM", Run("goto -10 -2.6 -46", "show"));
        Pass(1, 20);
        Assert.Contains("hud: Pass until departure", Run("wait 7.8", "show"));
        Assert.DoesNotContain("hud: Pass until departure", Run("wait 0.3", "show"));
        Run("goto next track", "interact");
        Assert.Contains("hud: QUOTA FM", Run("wait 4.8", "show"));
        Assert.DoesNotContain("hud: QUOTA FM", Run("wait 0.3", "show"));
        Edit("Language", "pl");
        Gym.Config.Reload();
        string held = Run("goto Workout interaction 0", "interact", "wait 1", "show");
        Assert.Contains("hud: Wyciskanie sztangi", held);
        Assert.Contains("hud: Seria 1 z 3", held);
        Assert.Contains("wallet: 0,00 Ż", held);
        Assert.Contains("you: held in place", held);
        Assert.True((Gym.World.Feet(0) - Host.Player.transform.position).magnitude < .01f);
        Run("press Escape");
        Assert.True((Gym.World.ExitAt(0) - Host.Player.transform.position).magnitude < .1f);
    }

    [Fact]
    public void TheWalletHudShowsTheBalanceAndThePayouts()
    {
        Assert.Contains("wallet: 12.50 BM / +12.50 BM from scrap", Run("credit 12.5", "show"));
        Assert.Contains("wallet: 20.00 BM / +20.00 BM from scrap", Run("credit 7.5", "show"));
        Assert.Contains("wallet: 0.00 BM", Run("goto Purchase pass 1", "interact", "show"));
    }
}
