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
using Xunit;

// Perk effects through the game methods the plug-in rewrites, measured on the example's quay (runway, ramp, pool).
public class PerkEffectTests : IDisposable
{
    static readonly Vector3 Runway = new Vector3(-25, Host.Top, -95), Ramp = Host.RampFoot + new Vector3(0, .2f, .5f);
    static readonly double Slower = Math.Log(10) / (Math.Log(10) + .3);

    class Body { public float Walk, Loaded, LoadedCost, Sprint, Cost, FirstStep, Ramp, Jump, Volume, Range, Loudness, Air, Fov; }

    readonly string game = Path.Combine(Path.GetTempPath(), "company-gym-" + Guid.NewGuid().ToString("N"));
    readonly StringWriter log = new StringWriter();
    Host h;

    Host Start()
    {
        h?.Dispose();
        h = new Host(new Options { Game = game, Port = 0 }, log);
        h.Run("land company");
        return h;
    }

    public void Dispose()
    {
        h?.Dispose();
        if (Directory.Exists(game)) Directory.Delete(game, true);
    }

    static void Near(double expected, double actual, double relative = .01) => Assert.Equal(expected, actual, 1e-4 + Math.Abs(expected) * relative);

    // `walk ARGS` from a rested stand at `at`, facing north: ground covered and stamina spent (with the frame of rest after it).
    (float distance, float cost) Walk(string args, Vector3? at = null)
    {
        var p = h.Player;
        p.TeleportPlayer(at ?? Runway, true, 0);
        p.sprintMultiplier = p.sprintMeter = 1;
        h.Frames(2);
        Vector3 from = p.transform.position;
        h.Run("walk " + args);
        Vector3 d = p.transform.position - from;
        float spent = 1 - p.sprintMeter;
        p.sprintMeter = .5f;
        h.Frames(1);
        return (new Vector2(d.x, d.z).magnitude, spent + p.sprintMeter - .5f);
    }

    Body Measure()
    {
        var p = h.Player;
        var b = new Body { Walk = Walk("1 0 .5").distance, Volume = p.movementAudio.LastOneShot.volume };
        var noise = RoundManager.Instance.noises.Last();
        (b.Range, b.Loudness) = (noise.range, noise.loudness);
        (b.Sprint, b.Cost) = Walk("1 0 .5 sprint");
        b.Ramp = Walk("1 0 .5 sprint", Ramp).distance;
        Walk("1 0 .02 sprint");
        b.FirstStep = p.sprintMultiplier - 1;
        h.Run("jump");
        b.Jump = float.Parse(log.ToString().Split("Jumped ").Last().Split(' ')[0], System.Globalization.CultureInfo.InvariantCulture);
        p.TeleportPlayer(Host.Pool);
        p.drowningTimer = 1;
        h.Run("wait 2");
        b.Air = p.drowningTimer;
        b.Fov = p.gameplayCamera.fieldOfView;
        h.Run("grab box 2");
        b.Loaded = Walk("1 0 .5").distance;
        b.LoadedCost = Walk("1 0 .5 sprint").cost;
        h.Run("drop");
        return b;
    }

    // As three completed stations of the perk's bay (training itself is the gym's own job).
    void Train(GymPerk perk)
    {
        var campaign = (GymCampaign)AccessTools.Field(typeof(GymPlugin), "campaign").GetValue(GymPlugin.Instance);
        for (int tier = 0; tier < 3; tier++) campaign.Complete(CrewWallet.Key(h.Player), GymRules.Bays[(int)perk - 9, tier]);
        h.Frames(5);
        Assert.Equal(3, GymPlugin.Instance.LevelOf(h.Player.actualClientId));
    }

    [Fact]
    public void PatchesApplyAndAnAgilePlayerJumpsHigherWithQuieterSteps()
    {
        Start();
        Assert.True(GymPlugin.Instance.enabled);
        var untrained = Measure();
        // A walkie-talkie in hand, switched on, passes the footsteps to another one.
        var held = new GameObject("Walkie").AddComponent<WalkieTalkie>();
        var other = new GameObject("Other walkie").AddComponent<WalkieTalkie>();
        held.isBeingUsed = other.isBeingUsed = true;
        h.Player.GrabObject(held);
        Walk("1 0 .5");
        float radio = other.thisAudio.LastOneShot.volume;
        h.Player.DiscardHeldObject();
        Train(GymPerk.Agile);
        var agile = Measure();
        Near(untrained.Jump * 1.3, agile.Jump, .02);
        Near(untrained.Volume * .55, agile.Volume);
        Near(untrained.Range * .55, agile.Range);
        Near(untrained.Loudness * .55, agile.Loudness);
        Near(untrained.Loaded * 2 / 2.15, agile.Loaded);
        h.Player.GrabObject(held);
        Walk("1 0 .5");
        Near(radio * .55, other.thisAudio.LastOneShot.volume);
    }

    [Fact]
    public void StrongmanWalksSlowerButFeelsLessOfTheLoad()
    {
        Start();
        var untrained = Measure();
        Train(GymPerk.Strongman);
        var strong = Measure();
        Near(untrained.Walk * .85, strong.Walk);
        Near(untrained.Walk * .85, strong.Loaded);
        Near(untrained.LoadedCost / 2, strong.LoadedCost);
        Near(untrained.Sprint, strong.Sprint);
    }

    [Fact]
    public void RunnerSprintsFasterAtAHigherCostAndLosesLessUphill()
    {
        Start();
        var untrained = Measure();
        Assert.InRange(untrained.Ramp / untrained.Sprint, .8, .86);
        Train(GymPerk.Runner);
        var runner = Measure();
        Near(untrained.Sprint * 1.21, runner.Sprint);
        Near(untrained.Cost * 1.12, runner.Cost);
        Near(Mathf.Lerp(untrained.Ramp / untrained.Sprint, 1, .45f), runner.Ramp / runner.Sprint);
        Near(untrained.Walk, runner.Walk);
    }

    [Fact]
    public void DistancePaysLessStaminaStaysUnderWaterLongerAndSpeedsUpSlower()
    {
        Start();
        var untrained = Measure();
        Train(GymPerk.Distance);
        var distance = Measure();
        Near(untrained.Cost * .48, distance.Cost);
        Near((1 - untrained.Air) / 2, 1 - distance.Air);
        Near(untrained.FirstStep * Slower, distance.FirstStep);
    }

    [Fact]
    public void CoffeeDoublesTheSprintAndWidensTheView()
    {
        Start();
        var before = Measure();
        foreach (string line in new[] { "credit 2", "goto coffee", "interact", "wait 8" }) h.Run(line);
        var coffee = Measure();
        Near(before.Sprint * 2, coffee.Sprint);
        Near(before.Fov + 12, coffee.Fov);
        Near(before.Walk, coffee.Walk);
    }

    // The patches leave an untrained player as the game's own methods move it.
    [Fact]
    public void AnUntrainedPlayerMovesAsWithoutThePatches()
    {
        Start();
        var patched = Measure();
        ((Harmony)AccessTools.Field(typeof(GymPlugin), "harmony").GetValue(GymPlugin.Instance)).UnpatchSelf();
        Assert.True(Harmony.GetPatchInfo(AccessTools.Method(typeof(PlayerControllerB), "Update"))?.Transpilers.Count is null or 0);
        var plain = Measure();
        foreach (var f in typeof(Body).GetFields()) Near((float)f.GetValue(plain), (float)f.GetValue(patched), .001);
    }

    // The stats terminal's max HP: the other mod's health cap (looked up by the names in the plug-in's code) when loaded, else 100.
    [Fact]
    public void MaxHealthComesFromTheOtherModsCapWhenPresent()
    {
        var install = PatchProcessor.GetOriginalInstructions(AccessTools.Method(typeof(GymTrainingPatches), "Install"));
        int at = install.FindIndex(i => i.operand is MethodInfo { Name: nameof(AccessTools.TypeByName) });
        string typeName = (string)install[at - 1].operand, method = (string)install.Last(i => i.opcode == OpCodes.Ldstr).operand;
        foreach (bool present in new[] { false, true })
        {
            if (present)
            {
                var assembly = new PersistedAssemblyBuilder(new AssemblyName("HealthCap"), typeof(object).Assembly);
                var type = assembly.DefineDynamicModule("HealthCap").DefineType(typeName, TypeAttributes.Public);
                var extra = type.DefineField("Extra", typeof(int), FieldAttributes.Public | FieldAttributes.Static);
                var il = type.DefineMethod(method, MethodAttributes.Public | MethodAttributes.Static, typeof(int), new[] { typeof(int) }).GetILGenerator();
                il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldsfld, extra); il.Emit(OpCodes.Add); il.Emit(OpCodes.Ret);
                type.CreateType();
                Directory.CreateDirectory(Path.Combine(game, "BepInEx", "plugins", "HealthCap"));
                assembly.Save(Path.Combine(game, "BepInEx", "plugins", "HealthCap", "HealthCap.dll"));
            }
            Start();
            // A static the test sets: 0 (as absent) for every later start in this process.
            var cap = AccessTools.TypeByName(typeName)?.GetField("Extra");
            cap?.SetValue(null, present ? 25 : 0);
            try
            {
                foreach (string line in new[] { "goto Read stats", "interact", "wait 1", "show" }) h.Run(line);
                Assert.Contains(present ? "label: HP   100 / 125" : "label: HP   100 / 100", log.ToString());
            }
            finally { cap?.SetValue(null, 0); }
        }
    }
}
