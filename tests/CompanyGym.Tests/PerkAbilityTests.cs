/*
 * Scripted runs of a host game that check each perk ability: a player is trained at a gym station,
 * sent to a moon or the company, and driven with Run commands, and the results are read from the
 * HUD log, the expedition report and the power-state messages sent to simulated clients. The
 * second half of the tests forge requests, either straight into the host's handler or from a
 * simulated client, and check that the host drops any request that does not match what it sees.
 * Trained must come before Join, Send or Report, because those use the running host and its
 * plug-in instance.
 */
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
public class PerkAbilityTests : HostTest
{
    /// <summary>
    /// Saves keyed by station index, kept for the whole test class, so only the first test for a
    /// station pays for the workout and later tests restart from a copy of that save.
    /// </summary>
    static readonly Dictionary<int, byte[]> trainedSaves = new Dictionary<int, byte[]>();
    /// <summary>
    /// Each line only has to appear somewhere in the whole log, so text written by earlier steps of
    /// the same test also matches.
    /// </summary>
    void Sees(params string[] lines) { foreach (var l in lines) Assert.Contains(l, Log.ToString()); }

    // A host on a copy of this save (null: a new game).
    Host StartFrom(byte[] save)
    {
        // The host is stopped before its Saves folder is deleted or replaced.
        Stop();
        string saves = Path.Combine(Game, "Saves");
        // Removing the folder means a null save really starts a new game instead of loading a
        // leftover one.
        if (Directory.Exists(saves)) Directory.Delete(saves, true);
        if (save != null) { Directory.CreateDirectory(saves); File.WriteAllBytes(Path.Combine(saves, Host.SaveFile), save); }
        return Start();
    }

    // A host whose player finished a station (rest on a chair, then the workout completes by itself), landed on a moon (an
    // expedition) or at the company. The first host for a station trains and saves; later ones start on a copy of that save.
    Host Trained(int station, string land = "land moon Vow")
    {
        // A cached save already holds the level, so the host only has to land at the destination.
        if (trainedSaves.TryGetValue(station, out byte[] saved)) { StartFrom(saved); Run(land); return Host; }
        StartFrom(null);
        // The script buys a pass at the company, rests on ChairLeft, presses E, then uses the
        // chosen station and waits for the workout to finish before saving.
        Run("credit 100", "land company", "goto Purchase pass 1", "interact", "goto ChairLeft", "interact", "wait 5.2",
            "press E", "goto " + GymRules.NamesEn[station], "interact", "wait 10.7", "save");
        // Player 0 must have reached level 1, otherwise the save cached below would hold an
        // untrained player.
        Assert.Equal(1, GymPlugin.Instance.LevelOf(0));
        trainedSaves[station] = File.ReadAllBytes(Path.Combine(Game, "Saves", Host.SaveFile));
        // Training happens at the company, so the player only leaves when the destination is
        // somewhere else.
        if (land != "land company") Run("leave", land);
        return Host;
    }

    // A second player as a simulated client of the host (the netcode stand-in's fake client).
    static PlayerControllerB Join(Host host, Vector3 at)
    {
        var p = host.Mirror(NetworkManager.Singleton.ConnectFakeClient(), "Mate", at);
        // Two frames give the new client time to spawn before the test uses it.
        host.Frames(2);
        return p;
    }

    // A request as the host's own player (handled in-process, as the plug-in does) or from a simulated client.
    static void Send(Host host, ulong from, int kind, uint sequence = 0, ulong item = 0, double time = 0, Vector3? at = null, Vector3? velocity = null, ulong target = 0, int damage = 0)
    {
        // Position defaults to the host player's position even when the request comes from a
        // client, and Velocity defaults to zero.
        var m = new PowerMessage { Kind = kind, Sequence = sequence, Item = item, Time = time, Target = target, Damage = damage, Position = new PowerVector(at ?? host.Player.transform.position), Velocity = new PowerVector(velocity ?? Vector3.zero) };
        using var w = new FastBufferWriter(2048, Allocator.Temp);
        w.WriteValueSafe(GymJson.Write(m));
        // Sender 0 calls the private Handle by reflection with the message object; the serialized
        // writer is used only by the client branch below.
        if (from == 0) AccessTools.Method(typeof(GymPowers), "Handle").Invoke(GymPlugin.Instance.Powers, new object[] { 0UL, m });
        else NetworkManager.Singleton.ReceiveFromFake(from, "galtavo.companygym/6/power", w.ToArray());
        // Two frames let the host handle the request and queue any replies before the test
        // asserts.
        host.Frames(2);
    }

    /// <summary>
    /// Returns every power-state message ever queued for that client, so tests that call Single on
    /// a kind expect exactly one such message so far.
    /// </summary>
    static List<PowerMessage> Received(ulong to) => NetworkManager.Singleton.FakeOutbox.Where(o => o.To == to && o.Name == "galtavo.companygym/6/power-state").Select(o =>
    {
        new FastBufferReader(o.Payload, Allocator.Temp).ReadValueSafe(out string text);
        return GymJson.Read<PowerMessage>(text);
    }).ToList();

    static ExpeditionResult Report(Host host) => GymPlugin.Instance.ReportMember(host.Player);
    /// <summary>
    /// The first EnemyAI found, which these courses use as the Brute.
    /// </summary>
    static EnemyAI Brute => UnityEngine.Object.FindObjectOfType<EnemyAI>();

    [Fact]
    public void StrongmanChargesAThrowThatFliesLandsAndIsReportedAndSwingsABoostedShovel()
    {
        var host = Trained(0);
        Run("goto -16.5 -2.65 -14", "face 90", "take bottle", "wait 0.5", "hold G", "wait 0.8", "show");
        Sees("hud: THROW 50%  •  Release to throw / MUSCLE 1 / 3");
        Run("wait 0.5", "release G", "wait 0.2");
        var bottle = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().First(i => i.name == "Bottle");
        Assert.False(bottle.grabbable); // in flight
        Run("wait 3", "take bottle");
        Sees("Bottle lies at ("); // out of reach, on the ground 16-18 m east
        // The throw started at x = -16.5, so adding 16.5 gives the distance flown east, between 16
        // and 18.5 m.
        Assert.InRange(bottle.transform.position.x + 16.5f, 16, 18.5f);
        Assert.True(bottle.grabbable && !bottle.isHeld);
        var report = Report(host);
        Assert.Equal((1, "Bottle"), (report.Throws, report.Item));
        Assert.InRange(report.Range, 15.5f, 18);
        // The shovel's stock force 1 becomes 4/3: 1, 1, 2 over three swings (the thirds carry over).
        Run("goto -16.5 -2.65 -15", "take shovel", "goto -23 -2.65 -16.3", "face 180");
        // The HP values 5, 4, 2 mean the Brute starts at 6. With force 4/3 and carried thirds the
        // swings deal 1 (1.33, carry .33), 1 (1.67, carry .67) and 2 (2.0).
        foreach (int hp in new[] { 5, 4, 2 }) { Run("use", "wait 0.5"); Assert.Equal(hp, Brute.enemyHP); }
        Assert.Equal(3, report.Hits);
        Assert.True(host.Player.health < 100); // the Brute swings back
        var victim = Join(host, new Vector3(-40, Host.Top, -41.2f));
        Run("goto -40 -2.65 -40", "face 180", "use");
        // Exactly one hit message goes to the victim's client. Its damage is read as an Int32 at
        // byte 8 and must equal 80 / 3 in integer arithmetic, which is 26.
        var hit = NetworkManager.Singleton.FakeOutbox.Single(o => o.Name == "__standin/hit" && o.To == victim.actualClientId).Payload; // to the victim's peer
        Assert.Equal(80 / 3, BitConverter.ToInt32(hit, 8));
    }

    [Fact]
    public void RunnerSlidesThroughTheBruteDodgingItsSwingThenWaitsForTheCooldown()
    {
        var host = Trained(6);
        Run("goto -23 -2.65 -32", "face 0", "walk 1 0 2.4 sprint LeftAlt@0.6");
        Sees("Low for 1.20 s (height 1.25).");
        Assert.Equal(100, host.Player.health);
        Assert.True(host.Player.transform.position.z > -12); // through the Brute
        var report = Report(host);
        Assert.Equal((1, 1), (report.Slides, report.Dodges));
        Run("face 180", "walk 1 0 2.4 sprint LeftAlt@0.6");
        // The second slide comes inside the cooldown, so no second "Low for" line appears and the
        // Brute's swing lands.
        Assert.Single(Log.ToString().Split("Low for").Skip(1));
        Assert.True(host.Player.health < 100);
    }

    [Fact]
    public void DistanceMarchStartsAtEmptyStaminaAndAFollowerBehindRecoversFasterAndCreditsTheMarcher()
    {
        var host = Trained(10);
        Run("goto -40 -2.65 -140", "face 0", "walk 1 0 13.4 sprint");
        var marcher = host.Player; var powers = GymPlugin.Instance.Powers;
        var follower = Join(host, marcher.transform.position - Vector3.forward * 2);
        // While the march runs, both the marcher and a follower two metres behind get divisor 4
        // instead of the base 9.
        Assert.Equal((4f, 4f), (powers.RecoveryDivisor(9, marcher), powers.RecoveryDivisor(9, follower)));
        follower.sprintMeter = .2f;
        host.Frames(50);
        // Over 50 frames the follower's meter must rise by 2 / (sprintTime + 4), which uses the
        // reduced divisor.
        Assert.Equal(.2f + 2f / (follower.sprintTime + 4), follower.sprintMeter, .01f);
        var march = Received(follower.actualClientId).Single(m => m.Kind == 11);
        // The follower credits the march it was told about, citing its sequence, batch 1 and 5
        // points.
        Send(host, follower.actualClientId, 19, march.Sequence, 1, 5);
        var report = Report(host);
        Assert.Equal((1, 5f, "player:Mate"), (report.Marches, report.Stamina, report.Followers.Single()));
        Run("wait 4");
        // Four seconds later the march is over and the follower's divisor is back to 9.
        Assert.Equal(9f, powers.RecoveryDivisor(9, follower));
    }

    [Fact]
    public void AgileMantlesOntoTheLedgeAndRigsAClimbableCrewRopeThatPacksAtEitherEnd()
    {
        var host = Trained(3);
        Run("goto -20 -2.65 -11.5", "face 0", "hold Space", "wait 1");
        var p = host.Player;
        Assert.InRange(p.transform.position.y, Host.Top + .3f, Host.Top + 1.7f);
        Run("wait 2.5", "release Space");
        // After the mantle finishes, the player stands 1.8 above Host.Top, the ledge height.
        Assert.Equal(Host.Top + 1.8f, p.transform.position.y, .05f);
        Assert.Equal(1, Report(host).Climbs);
        Run("goto -25 -2.65 -30", "press H", "show", "hold Space", "press H", "release Space", "wait 1", "show");
        // The first H faces no edge with a clear drop; the second is pressed in mid-jump, off
        // solid ground.
        Sees("hud: Face out over an edge with a clear drop to solid ground.", "hud: Stand on solid ground to rig or pack your rope.");
        var mate = Join(host, new Vector3(-40, Host.Top, -40));
        Run("goto -24.6 0.32 -10", "face 90", "press H", "goto -25 -2.65 -30", "press H", "show");
        // With the rope already rigged at the ledge, pressing H far from both ends gives the
        // collect-first hint.
        Sees("hud: Collect your rope first. You can pack it at either end.");
        var rope = GameObject.Find("Company Gym crew rope");
        Assert.Equal(1, Report(host).Ropes);
        // A crew mate at the foot climbs: the host answers with the exit at the top; arriving there counts a ride.
        mate.TeleportPlayer(new Vector3(-22.5f, Host.Top, -10));
        var site = Received(mate.actualClientId).Single(m => m.Kind == 14);
        Send(host, mate.actualClientId, 15, site.Sequence, 77);
        var exit = Received(mate.actualClientId).Single(m => m.Kind == 15).Position;
        // The exit the host answers with lies 3.07 above Host.Top.
        Assert.Equal(Host.Top + 3.07f, exit.Y, .01f);
        mate.TeleportPlayer(new Vector3(exit.X, exit.Y, exit.Z));
        Send(host, mate.actualClientId, 20, site.Sequence, 77);
        Assert.Equal((1, "player:Mate"), (Report(host).Rides, Report(host).Riders.Single()));
        mate.TeleportPlayer(new Vector3(-40, Host.Top, -40));
        Run("goto Climb rope", "interact", "wait 0.5");
        Assert.Equal(Host.Top + 3, p.transform.position.y, .05f);
        Run("press H", "wait 0.2", "show");
        Sees("hud: Rope packed.");
        Assert.False(rope);
    }

    [Fact]
    public void FlexPosesTheNextCompletedStationUntilItsTimeMovementF6OrEscape()
    {
        // A fresh game with no completed workout, so F6 only shows the hint.
        Start();
        Run("land company", "press F6", "show");
        Sees("hud: Finish a workout to unlock a pose.");
        Trained(0, "land company");
        Run("goto -25 -2.65 -30", "press F6", "wait 1", "show");
        var powers = GymPlugin.Instance.Powers;
        Assert.True(powers.Flexing(0));
        Assert.Equal(0, powers.PoseOf(0));
        // The first pose uses camera view 3.
        Sees(", view 3.");
        // The pose ends by itself after its time runs out.
        Run("wait 2.6");
        Assert.False(powers.Flexing(0));
        // Walking, a second F6 and Escape must each end a new pose.
        foreach (var end in new[] { "walk 1 0 0.3", "press F6", "press Escape" })
        {
            Run("press F6", "wait 0.5");
            Assert.True(powers.Flexing(0));
            Run(end, "wait 0.2");
            Assert.False(powers.Flexing(0));
        }
    }

    [Fact]
    public void MeleeThrowAndFlexRequestsMustMatchWhatTheHostSees()
    {
        var host = Trained(0);
        Run("goto -16.5 -2.65 -15", "take shovel", "goto -23 -2.65 -16.3", "face 180");
        var shovel = host.Player.currentlyHeldObjectServer; var brute = Brute; var powers = GymPlugin.Instance.Powers;
        // Kind 8 is sent as the host's own player, swinging the shovel backwards at the Brute.
        void Hit(uint swing, int damage) => Send(host, 0, 8, swing, shovel.NetworkObjectId, velocity: Vector3.back, target: brute.NetworkObjectId, damage: damage);
        Hit(1, 2); // not the shovel's stock force
        // HP 6 loses only the first swing-2 hit; the duplicate is dropped, and swing 3 comes too
        // soon after it.
        Run("wait 0.3"); Hit(2, 1); Hit(2, 1); Hit(3, 1); // one hit per target and swing; a new swing only 0.3 s after the last
        Assert.Equal(5, brute.enemyHP);
        // Swing 1 is older than the last counted swing; swing 3 is now 0.3 s later and counts,
        // leaving 4.
        Run("wait 0.3"); Hit(1, 1); Hit(3, 1); // an older swing is stale
        Assert.Equal(4, brute.enemyHP);
        Run("goto -23 -2.65 -27", "wait 0.3"); Hit(4, 1); // beyond 8 m
        Assert.Equal(4, brute.enemyHP);
        Send(host, 0, 3); // no pose with an item in hand
        Assert.False(powers.Flexing(0));
        // A throw needs its charge; the held time it claims is capped at the host's own measure + 0.15 s.
        var watcher = Join(host, new Vector3(-40, Host.Top, -40));
        Send(host, 0, 1, 7, shovel.NetworkObjectId);
        Run("wait 0.3");
        // The claimed sequence 8 has no charge behind it, so the throw is ignored.
        Send(host, 0, 5, 8, shovel.NetworkObjectId, 10, velocity: Vector3.forward);
        host.Player.DiscardHeldObject();
        Run("wait 0.3");
        Assert.True(shovel.grabbable);
        // Sequence 7 matches the charge; its claimed 10 s hold is capped, so the launch speed must
        // stay under the bound below.
        Send(host, 0, 5, 7, shovel.NetworkObjectId, 10, velocity: Vector3.forward);
        var launch = Received(watcher.actualClientId).Single(m => m.Kind == 5).Velocity.Value.magnitude;
        Assert.InRange(launch, 1, GymRewards.Speed(1, 1.25f, 1.1f, true, .18f, 1.5f) * .8f);
        Send(host, 0, 3);
        Assert.True(powers.Flexing(0));
        // An end-of-pose request with the wrong id leaves the pose running.
        Send(host, 0, 4, powers.FlexId(0) + 1);
        Assert.True(powers.Flexing(0));
    }

    [Fact]
    public void SlideAndMantleNeedThePerkTheCooldownAndALedgeTheHostFindsToo()
    {
        var runner = Trained(6);
        var report = Report(runner);
        Send(runner, 0, 11, 1); // a march is not the Runner's
        // A slide at half speed is not counted.
        Send(runner, 0, 10, 2, velocity: Vector3.forward * .5f);
        Assert.Equal((0, 0), (report.Marches, report.Slides));
        Send(runner, 0, 10, 3, velocity: Vector3.forward);
        // Of two dodges and a climb in the same slide, only one dodge counts.
        Send(runner, 0, 17, 3); Send(runner, 0, 17, 3); Send(runner, 0, 18, 3); // a dodge counts once; no climb in a slide
        Run("wait 20");
        // At 20 s the 24 s cooldown has not run out, so slide 4 is dropped.
        Send(runner, 0, 10, 4, velocity: Vector3.forward); // 24 s cooldown
        Assert.Equal((1, 1, 0), (report.Slides, report.Dodges, report.Climbs));
        var agile = Trained(3);
        Run("goto -20 -2.65 -11.5", "face 0");
        var a = agile.Player; var powers = GymPlugin.Instance.Powers;
        // The ledge the host itself finds is the reference for the claimed ledges below.
        Assert.True(powers.TryLedge(a, 1, out var root));
        bool Mantles(uint n, Vector3 start, Vector3 claimed)
        {
            // The claimed ledge travels in Position and the claimed start in Velocity. The result
            // is whether the host put the player into a mantle pose.
            Send(agile, 0, 12, n, at: claimed, velocity: start);
            return powers.Pose(a, out _, out _, out _, out _);
        }
        Assert.False(Mantles(1, a.transform.position + Vector3.back * 1.2f, root)); // the start is not where the body is
        Assert.False(Mantles(2, a.transform.position, root + Vector3.up * .5f)); // not the ledge the host finds
        // With a two-handed item held, the mantle is refused.
        a.twoHanded = true;
        Assert.False(Mantles(3, a.transform.position, root));
        a.twoHanded = false;
        Assert.True(Mantles(4, a.transform.position, root));
    }

    [Fact]
    public void MarchCreditAndRopeRidesCountOnlyFromOthersAgainstTheirReceipts()
    {
        var marcher = Trained(10);
        var follower = Join(marcher, new Vector3(-40, Host.Top, -40)); var report = Report(marcher);
        Send(marcher, 0, 11, 5);
        void Credit(ulong from, uint march, ulong batch, double points) => Send(marcher, from, 19, march, batch, points);
        // Credits from the host itself, from an older march, or with 0, 101 or NaN points add
        // nothing.
        Credit(0, 5, 1, 10); Credit(1, 4, 1, 10); Credit(1, 5, 1, 0); Credit(1, 5, 1, 101); Credit(1, 5, 1, double.NaN);
        // Only the first batch-2 credit adds points, so stamina ends at 3.
        Credit(1, 5, 2, 3); Credit(1, 5, 2, 3); Credit(1, 5, 1, 3);
        Assert.Equal(3f, report.Stamina);
        Run("wait 6.1"); // 4 s march, then 2 s of grace
        // This credit comes after the grace window closes, so it is dropped.
        Credit(1, 5, 3, 3);
        Assert.Equal(3f, report.Stamina);
        var host = Trained(3);
        Run("goto -24.6 0.32 -10", "face 90");
        var mate = Join(host, new Vector3(-22.5f, Host.Top, -12));
        var p = host.Player;
        // The claimed site is 1.2 m from where the host's body is, so the mate gets no site
        // message.
        Send(host, 0, 14, at: p.transform.position + Vector3.left * 1.2f, velocity: Vector3.right); // not where the body is
        Assert.Empty(Received(mate.actualClientId));
        Run("press H");
        var site = Received(mate.actualClientId).Single(m => m.Kind == 14).Sequence;
        Send(host, mate.actualClientId, 20, site, 1); // no receipt
        Send(host, mate.actualClientId, 15, site, 2);
        Run("wait 3.1");
        Send(host, mate.actualClientId, 20, site, 2); // too late
        mate.TeleportPlayer(new Vector3(-30, Host.Top, -30));
        Send(host, mate.actualClientId, 15, site, 3); // not at the foot
        // Of the three climb requests, only the one made at the foot gets an exit reply.
        Assert.Single(Received(mate.actualClientId), m => m.Kind == 15);
        // A crate on the top blocks every exit; the rope's owner climbing counts no ride.
        var crate = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // The cube covers the top of the rope, which blocks every exit.
        crate.transform.position = new Vector3(-26, 1.5f, -10); crate.transform.localScale = new Vector3(4, 2, 4);
        Run("goto Climb rope", "interact", "show");
        Sees("hud: Clear the rope route and make room at the top.");
        UnityEngine.Object.Destroy(crate);
        Run("wait 0.2", "interact", "wait 0.5");
        Assert.Equal(Host.Top + 3, p.transform.position.y, .05f);
        // The player climbed their own rope, so no ride is counted.
        Assert.Equal(0, Report(host).Rides);
    }
}
