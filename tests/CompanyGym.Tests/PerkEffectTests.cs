/*
 * Drives the hosted game to measure a player's movement, stamina, jump, noise, breath and view. It
 * takes one measurement before a perk or coffee and one after, then compares the two by the
 * expected factors. Measure calls Walk in a fixed order, because sound, noise and multiplier
 * readings come from whatever the last action left behind. Train writes completions straight into
 * the plug-in's private campaign, so no gym session is played.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using CompanyGym;
using Example;
using Galtavo.Economy;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

// Perk effects through the game methods the plug-in rewrites, measured on the example's quay (runway, ramp, pool).
public class PerkEffectTests : HostTest
{
    /// <summary>
    /// Ramp sits 0.2 above the ramp's foot and 0.5 along +z from it.
    /// </summary>
    static readonly Vector3 Runway = new Vector3(-25, Host.Top, -95), Ramp = Host.RampFoot + new Vector3(0, .2f, .5f);

    /// <summary>
    /// All fields are floats, since the unpatched comparison casts every public field to float.
    /// </summary>
    class Body { public float Walk, Loaded, LoadedCost, Sprint, Cost, FirstStep, Ramp, Jump, Volume, Range, Loudness, Air, Fov; }

    void Land() { Start(); Run("land company"); }

    /// <summary>
    /// The tolerance is 1e-4 plus a share of the expected value: expected 10 at the default .01
    /// allows 0.1001 either way.
    /// </summary>
    static void Near(double expected, double actual, double relative = .01) => Assert.Equal(expected, actual, 1e-4 + Math.Abs(expected) * relative);

    // `walk ARGS` from a rested stand at `at`, facing north: ground covered and stamina spent (with the frame of rest after it).
    (float distance, float cost) Walk(string args, Vector3? at = null)
    {
        var p = Host.Player;
        p.TeleportPlayer(at ?? Runway, true, 0);
        // Starting each walk from a full meter and multiplier keeps runs comparable.
        p.sprintMultiplier = p.sprintMeter = 1;
        Host.Frames(2);
        Vector3 from = p.transform.position;
        Run("walk " + args);
        // Only x and z count, so the climb up the ramp is not added to the distance.
        Vector3 d = p.transform.position - from;
        float spent = 1 - p.sprintMeter;
        // The meter is set to .5 for the rest frame, so that frame's change reads as meter minus
        // .5. With 0.1 spent and 0.52 after the frame, the cost is 0.12.
        p.sprintMeter = .5f;
        Host.Frames(1);
        return (new Vector2(d.x, d.z).magnitude, spent + p.sprintMeter - .5f);
    }

    // Seconds of sprinting from a rested stand until 90% of the sprint multiplier (2.25) is reached.
    float TimeTo90PercentSprint()
    {
        var p = Host.Player;
        p.TeleportPlayer(Runway, true, 0);
        p.sprintMultiplier = p.sprintMeter = 1;
        Host.Frames(2);
        var move = InputSystem.actions.FindAction("Move");
        Keyboard.current.Press(Key.LeftShift);
        move.Feed(new Vector2(0, 1));
        int frames = 0;
        // The threshold is 1 + .9 × 1.25 = 2.125, ninety percent of the rise from 1 to 2.25. The
        // loop stops after 500 frames if that is never reached.
        for (; p.sprintMultiplier < 1 + .9f * 1.25f && frames < 500; frames++) Host.Frames(1);
        move.Feed(Vector2.zero);
        Keyboard.current.Release(Key.LeftShift);
        Host.Frames(1);
        // Frame count times Host.Step; the Distance check allows two such steps.
        return frames * Host.Step;
    }

    Body Measure()
    {
        var p = Host.Player;
        // Volume is read right after this walk, before anything else plays a one-shot.
        var b = new Body { Walk = Walk("1 0 .5").distance, Volume = p.movementAudio.LastOneShot.volume };
        var noise = RoundManager.Instance.noises.Last();
        (b.Range, b.Loudness) = (noise.range, noise.loudness);
        (b.Sprint, b.Cost) = Walk("1 0 .5 sprint");
        b.Ramp = Walk("1 0 .5 sprint", Ramp).distance;
        // A shorter sprint walk (.02 in place of .5) so the multiplier shows the gain of the first
        // step.
        Walk("1 0 .02 sprint");
        b.FirstStep = p.sprintMultiplier - 1;
        Run("jump");
        // Takes the number after the last "Jumped " in the log up to the next space, so "Jumped
        // 1.42 m" gives 1.42. The invariant culture keeps the decimal point from depending on the
        // machine's locale.
        b.Jump = float.Parse(Log.ToString().Split("Jumped ").Last().Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
        p.TeleportPlayer(Host.Pool);
        // Starting the pool stay at 1 makes 1 − Air the breath used in two seconds.
        p.drowningTimer = 1;
        Run("wait 2");
        b.Air = p.drowningTimer;
        b.Fov = p.gameplayCamera.fieldOfView;
        // The box walks come last, and the drop leaves the next Measure empty-handed.
        Run("grab box 2");
        b.Loaded = Walk("1 0 .5").distance;
        b.LoadedCost = Walk("1 0 .5 sprint").cost;
        Run("drop");
        return b;
    }

    // As three completed stations of the perk's bay (training itself is the gym's own job).
    void Train(GymPerk perk)
    {
        var campaign = (GymCampaign)AccessTools.Field(typeof(GymPlugin), "campaign").GetValue(GymPlugin.Instance);
        // The bay row is the perk's value minus 9, and its three columns are tiers 1 to 3, all
        // credited under the player's wallet key.
        for (int tier = 0; tier < 3; tier++) campaign.Complete(CrewWallet.Key(Host.Player), GymRules.Bays[(int)perk - 9, tier]);
        Host.Frames(5);
        Assert.Equal(3, GymPlugin.Instance.LevelOf(Host.Player.actualClientId));
    }

    [Fact]
    public void PatchesApplyAndAnAgilePlayerJumpsHigherWithQuieterSteps()
    {
        Land();
        var untrained = Measure();
        // A walkie-talkie in hand, switched on, passes the footsteps to another one.
        var held = new GameObject("Walkie").AddComponent<WalkieTalkie>();
        var other = new GameObject("Other walkie").AddComponent<WalkieTalkie>();
        held.isBeingUsed = other.isBeingUsed = true;
        Host.Player.GrabObject(held);
        Walk("1 0 .5");
        float radio = other.thisAudio.LastOneShot.volume;
        Host.Player.DiscardHeldObject();
        Train(GymPerk.Agile);
        var agile = Measure();
        Near(untrained.Jump * 1.3, agile.Jump, .02);
        Near(untrained.Volume * .55, agile.Volume);
        Near(untrained.Range * .55, agile.Range);
        Near(untrained.Loudness * .55, agile.Loudness);
        // Loaded distance scales by 2/2.15: an untrained 3.0 becomes about 2.79.
        Near(untrained.Loaded * 2 / 2.15, agile.Loaded);
        // The same walkie is held again after training, so the relayed steps must also be 0.55 as
        // loud.
        Host.Player.GrabObject(held);
        Walk("1 0 .5");
        Near(radio * .55, other.thisAudio.LastOneShot.volume);
    }

    [Fact]
    public void StrongmanWalksSlowerButFeelsLessOfTheLoad()
    {
        Land();
        var untrained = Measure();
        Train(GymPerk.Strongman);
        var strong = Measure();
        Near(untrained.Walk * .85, strong.Walk);
        // The loaded walk must match the trained empty walk, so the box adds no slowdown.
        Near(untrained.Walk * .85, strong.Loaded);
        Near(untrained.LoadedCost / 2, strong.LoadedCost);
        Near(untrained.Sprint, strong.Sprint);
    }

    [Fact]
    public void RunnerSprintsFasterAtAHigherCostAndLosesLessUphill()
    {
        Land();
        var untrained = Measure();
        // Untrained, the ramp keeps 80–86% of the flat sprint distance.
        Assert.InRange(untrained.Ramp / untrained.Sprint, .8, .86);
        Train(GymPerk.Runner);
        var runner = Measure();
        Near(untrained.Sprint * 1.21, runner.Sprint);
        Near(untrained.Cost * 1.12, runner.Cost);
        // The ramp's loss shrinks by 45%: a ratio of .83 becomes .83 + .45 × .17 ≈ .9065.
        Near(Mathf.Lerp(untrained.Ramp / untrained.Sprint, 1, .45f), runner.Ramp / runner.Sprint);
        Near(untrained.Walk, runner.Walk);
    }

    [Fact]
    public void DistancePaysLessStaminaStaysUnderWaterLongerAndSpeedsUpSlower()
    {
        Land();
        var untrained = Measure();
        float ramp = TimeTo90PercentSprint();
        Train(GymPerk.Distance);
        var distance = Measure();
        Near(untrained.Cost * .48, distance.Cost);
        // Breath used underwater is halved.
        Near((1 - untrained.Air) / 2, 1 - distance.Air);
        // The Distance poster's "Time to 90% sprint" at level 3: +0.3 s, within two frames.
        Assert.Equal(ramp + .3, TimeTo90PercentSprint(), 2 * Host.Step);
    }

    [Fact]
    public void CoffeeDoublesTheSprintAndWidensTheView()
    {
        Land();
        var before = Measure();
        // Coffee is bought with two credits, and eight seconds pass before measuring.
        Run("credit 2", "goto coffee", "interact", "wait 8");
        var coffee = Measure();
        Near(before.Sprint * 2, coffee.Sprint);
        Near(before.Fov + 12, coffee.Fov);
        Near(before.Walk, coffee.Walk);
    }

    // The patches leave an untrained player as the game's own methods move it.
    [Fact]
    public void AnUntrainedPlayerMovesAsWithoutThePatches()
    {
        Land();
        var patched = Measure();
        ((Harmony)AccessTools.Field(typeof(GymPlugin), "harmony").GetValue(GymPlugin.Instance)).UnpatchSelf();
        Assert.True(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "Update"))?.Transpilers.Count is null or 0);
        var plain = Measure();
        // Every field of the two measurements must agree within 0.1%.
        foreach (var f in typeof(Body).GetFields()) Near((float)f.GetValue(plain), (float)f.GetValue(patched), .001);
    }

    // The stats terminal's max HP: the other mod's health cap (looked up by the names in the plug-in's code) when loaded, else 100.
    [Fact]
    public void MaxHealthComesFromTheOtherModsCapWhenPresent()
    {
        // The type and method names are read from Install's own IL. The string loaded just before
        // the TypeByName call is the type, and the last string loaded is the method.
        var install = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(GymTrainingPatches), "Install"));
        int at = install.FindIndex(i => i.operand is MethodInfo { Name: nameof(AccessTools.TypeByName) });
        string typeName = (string)install[at - 1].operand, method = (string)install.Last(i => i.opcode == OpCodes.Ldstr).operand;
        // The absent case runs first, since the saved assembly stays in the plugins folder
        // afterwards.
        foreach (bool present in new[] { false, true })
        {
            if (present)
            {
                var assembly = new PersistedAssemblyBuilder(new AssemblyName("HealthCap"), typeof(object).Assembly);
                var type = assembly.DefineDynamicModule("HealthCap").DefineType(typeName, TypeAttributes.Public);
                var extra = type.DefineField("Extra", typeof(int), FieldAttributes.Public | FieldAttributes.Static);
                // The emitted method returns its argument plus Extra, so a cap of 100 with Extra
                // 25 gives 125.
                var il = type.DefineMethod(method, MethodAttributes.Public | MethodAttributes.Static, typeof(int), new[] { typeof(int) }).GetILGenerator();
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldsfld, extra); il.Emit(OpCodes.Add); il.Emit(OpCodes.Ret);
                type.CreateType();
                Directory.CreateDirectory(Path.Combine(Game, "BepInEx", "plugins", "HealthCap"));
                assembly.Save(Path.Combine(Game, "BepInEx", "plugins", "HealthCap", "HealthCap.dll"));
            }
            // Starting after the save lets the plug-in find the new type at start-up.
            Land();
            // A static the test sets: 0 (as absent) for every later start in this process.
            var cap = AccessTools.TypeByName(typeName)?.GetField("Extra");
            cap?.SetValue(null, present ? 25 : 0);
            try
            {
                Assert.Contains(present ? "label: HP   100 / 125" : "label: HP   100 / 100", Run("goto Read stats", "interact", "wait 1", "show"));
            }
            finally { cap?.SetValue(null, 0); }
        }
    }
}
