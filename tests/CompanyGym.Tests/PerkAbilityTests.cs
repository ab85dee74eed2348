using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CompanyGym;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using Xunit;

// Jobs 13-17 (perk abilities) on the example's course, then the host's checks of each request.
public class PerkAbilityTests
{
    const string Request = "galtavo.companygym/6/power", Event = "galtavo.companygym/6/power-state";
    static readonly Dictionary<int, string> trainedGames = new Dictionary<int, string>();
    static string NewGame() => Path.Combine(Path.GetTempPath(), "company-gym-" + Guid.NewGuid().ToString("N"));

    static Host Run(Host host, params string[] lines) { foreach (var l in lines) host.Run(l); return host; }

    // A host whose player finished a station (rest on a chair, then the workout completes by itself), on a moon (an expedition)
    // or at the company. The first host for a station trains and saves; later ones start on a copy of that save.
    static Host Trained(int station, StringWriter log, string land = "land moon Vow")
    {
        string game = NewGame();
        if (trainedGames.TryGetValue(station, out string saved))
        {
            Directory.CreateDirectory(Path.Combine(game, "Saves"));
            File.Copy(Path.Combine(saved, "Saves", Host.SaveFile), Path.Combine(game, "Saves", Host.SaveFile));
            return Run(new Host(new Options { Game = game, Port = 0 }, log), land);
        }
        var host = Run(new Host(new Options { Game = game, Port = 0 }, log), "credit 100", "land company", "goto Purchase pass 1", "interact", "goto ChairLeft", "interact", "wait 5.2",
            "press E", "goto " + GymRules.NamesEn[station], "interact", "wait 10.7", "save");
        Assert.Equal(1, GymPlugin.Instance.LevelOf(0));
        trainedGames[station] = game;
        return land == "land company" ? host : Run(host, "leave", land);
    }

    static PlayerControllerB Join(Host host, Vector3 at)
    {
        var p = host.Round.allPlayerScripts[NetworkManager.Singleton.ConnectFakeClient()];
        p.isPlayerControlled = true;
        p.TeleportPlayer(at);
        host.Frames(2);
        return p;
    }

    static void Send(Host host, ulong from, PowerMessage m)
    {
        using var w = new FastBufferWriter(2048, Allocator.Temp);
        w.WriteValueSafe(GymJson.Write(m));
        if (from == 0) AccessTools.Method(typeof(GymPowers), "Handle").Invoke(GymPlugin.Instance.Powers, new object[] { 0UL, m });
        else NetworkManager.Singleton.ReceiveFromFake(from, Request, w.ToArray());
        host.Frames(2);
    }

    static List<PowerMessage> Received(ulong to) => NetworkManager.Singleton.FakeOutbox.Where(o => o.To == to && o.Name == Event).Select(o =>
    {
        new FastBufferReader(o.Payload, Allocator.Temp).ReadValueSafe(out string text);
        return GymJson.Read<PowerMessage>(text);
    }).ToList();

    static ExpeditionResult Report(Host host) => GymPlugin.Instance.ReportMember(host.Player);
    static GrabbableObject Lying(string name) => UnityEngine.Object.FindObjectsOfType<GrabbableObject>().First(i => i.name == name);
    static EnemyAI Brute => UnityEngine.Object.FindObjectOfType<EnemyAI>();

    [Fact]
    public void StrongmanChargesAThrowThatFliesLandsAndIsReportedAndSwingsABoostedShovel()
    {
        var log = new StringWriter();
        using var host = Run(Trained(0, log), "goto -18 -2.65 -15.5", "face 180", "take bottle", "wait 0.5", "hold G", "wait 0.8", "show");
        Assert.Contains("hud: THROW 50%  •  Release to throw / MUSCLE 1 / 3", log.ToString());
        Run(host, "wait 0.5", "release G", "wait 0.2");
        var bottle = Lying("Bottle");
        Assert.False(bottle.grabbable);
        Run(host, "wait 3", "take bottle");
        Assert.True(bottle.grabbable && !bottle.isHeld);
        Assert.InRange(-15.5f - bottle.transform.position.z, 16, 18.5f);
        Assert.Equal(Host.Top + .04f, bottle.transform.position.y, .01f);
        Assert.Contains("Bottle lies at (-18.00, -2.65, -3", log.ToString());
        var report = Report(host);
        Assert.Equal((1, "Bottle"), (report.Throws, report.Item));
        Assert.InRange(report.Range, 15.5f, 18);
        // The shovel's stock force 1 becomes 4/3: 1, 1, 2 over three swings (the thirds carry over).
        Run(host, "goto -19 -2.65 -15.5", "take shovel", "goto -20 -2.65 -16.3", "face 180");
        foreach (int hp in new[] { 5, 4, 2 }) { Run(host, "use", "wait 0.5"); Assert.Equal(hp, Brute.enemyHP); }
        Assert.Equal(3, report.Hits);
        Assert.True(host.Player.health < 100); // the Brute swings back
        var victim = Join(host, new Vector3(-40, Host.Top, -41.2f));
        Run(host, "goto -40 -2.65 -40", "face 180", "use");
        Assert.Equal(100 - 80 / 3, victim.health);
    }

    [Fact]
    public void RunnerSlidesThroughTheBruteDodgingItsSwingThenWaitsForTheCooldown()
    {
        var log = new StringWriter();
        using var host = Run(Trained(6, log), "goto -20 -2.65 -30", "face 0", "walk 1 0 2.4 sprint LeftAlt@0.6");
        Assert.Contains("Low for 1.20 s (height 1.25).", log.ToString());
        Assert.Equal(100, host.Player.health);
        Assert.InRange(host.Player.transform.position.z, -11.6f, -11.3f); // past the Brute, up to the ledge
        var report = Report(host);
        Assert.Equal((1, 1), (report.Slides, report.Dodges));
        Run(host, "face 180", "walk 1 0 2.4 sprint LeftAlt@0.6");
        Assert.Single(log.ToString().Split("Low for").Skip(1));
        Assert.True(host.Player.health < 100);
    }

    [Fact]
    public void DistanceMarchStartsAtEmptyStaminaAndAFollowerBehindRecoversFasterAndCreditsTheMarcher()
    {
        var log = new StringWriter();
        using var host = Run(Trained(10, log), "goto -40 -2.65 -140", "face 0", "walk 1 0 13.4 sprint");
        var marcher = host.Player; var powers = GymPlugin.Instance.Powers;
        var follower = Join(host, marcher.transform.position - Vector3.forward * 2);
        Assert.Equal(4f, powers.RecoveryDivisor(9, marcher));
        Assert.Equal(4f, powers.RecoveryDivisor(9, follower));
        follower.sprintMeter = .2f;
        host.Frames(50);
        Assert.Equal(.2f + 2f / (follower.sprintTime + 4), follower.sprintMeter, .01f);
        var march = Received(follower.actualClientId).Single(m => m.Kind == 11);
        Send(host, follower.actualClientId, new PowerMessage { Kind = 19, Target = 0, Sequence = march.Sequence, Item = 1, Time = 5 });
        var report = Report(host);
        Assert.Equal((1, 5f), (report.Marches, report.Stamina));
        Assert.Equal(new[] { "player:Player #1" }, report.Followers);
        Run(host, "wait 4");
        Assert.Equal(9f, powers.RecoveryDivisor(9, follower));
    }

    [Fact]
    public void AgileMantlesOntoTheLedgeAndRigsAClimbableCrewRopeThatPacksAtEitherEnd()
    {
        var log = new StringWriter();
        using var host = Run(Trained(3, log), "goto -20 -2.65 -11.5", "face 0", "hold Space", "wait 1");
        var p = host.Player;
        Assert.InRange(p.transform.position.y, Host.Top + .3f, Host.Top + 1.7f);
        Run(host, "wait 2.5", "release Space");
        Assert.Equal(Host.Top + 1.8f, p.transform.position.y, .05f);
        Assert.Equal(1, Report(host).Climbs);
        Run(host, "goto -20 -2.65 -30", "press H", "show", "hold Space", "press H", "release Space", "wait 1", "show");
        Assert.Contains("hud: Face out over an edge with a clear drop to solid ground.", log.ToString());
        Assert.Contains("hud: Stand on solid ground to rig or pack your rope.", log.ToString());
        var mate = Join(host, new Vector3(-40, Host.Top, -40));
        Run(host, "goto -24.6 0.32 -10", "face 90", "press H", "goto -20 -2.65 -30", "press H", "show");
        Assert.Contains("hud: Collect your rope first. You can pack it at either end.", log.ToString());
        var rope = GameObject.Find("Company Gym crew rope");
        Assert.Equal(1, Report(host).Ropes);
        // A crew mate at the foot climbs: the host answers with the exit at the top; arriving there counts a ride.
        mate.TeleportPlayer(new Vector3(-22.5f, Host.Top, -10));
        var site = Received(mate.actualClientId).Single(m => m.Kind == 14);
        Send(host, mate.actualClientId, new PowerMessage { Kind = 15, Sequence = site.Sequence, Item = 77 });
        var exit = Received(mate.actualClientId).Single(m => m.Kind == 15).Position;
        Assert.Equal(Host.Top + 3.07f, exit.Y, .01f);
        mate.TeleportPlayer(new Vector3(exit.X, exit.Y, exit.Z));
        Send(host, mate.actualClientId, new PowerMessage { Kind = 20, Sequence = site.Sequence, Item = 77 });
        Assert.Equal((1, "player:Player #1"), (Report(host).Rides, Report(host).Riders.Single()));
        mate.TeleportPlayer(new Vector3(-40, Host.Top, -40));
        Run(host, "goto Climb rope", "interact", "wait 0.5");
        Assert.Equal(Host.Top + 3, p.transform.position.y, .05f);
        Run(host, "press H", "wait 0.2", "show");
        Assert.Contains("hud: Rope packed.", log.ToString());
        Assert.False(rope);
    }

    [Fact]
    public void FlexPosesTheNextCompletedStationUntilItsTimeMovementF6OrEscape()
    {
        var log = new StringWriter();
        using var host = Run(new Host(new Options { Game = NewGame(), Port = 0 }, log), "land company", "press F6", "show");
        Assert.Contains("hud: Finish a workout to unlock a pose.", log.ToString());
        host.Dispose();
        using var trained = Run(Trained(0, log, "land company"), "goto -25 -2.65 -30", "press F6", "wait 1", "show");
        var powers = GymPlugin.Instance.Powers;
        Assert.True(powers.Flexing(0));
        Assert.Equal(0, powers.PoseOf(0));
        Assert.Contains(", view 3.", log.ToString());
        Run(trained, "wait 2.6");
        Assert.False(powers.Flexing(0));
        foreach (var end in new[] { "walk 1 0 0.3", "press F6", "press Escape" })
        {
            Run(trained, "press F6", "wait 0.5");
            Assert.True(powers.Flexing(0));
            Run(trained, end, "wait 0.2");
            Assert.False(powers.Flexing(0));
        }
    }
}
