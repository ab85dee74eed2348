using System;
using System.IO;
using System.Linq;
using System.Reflection;
using CompanyGym;
using Example;
using GameNetcodeStuff;
using HarmonyLib;
using Xunit;

// The engine, the singletons and Harmony are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ExampleTests
{
    static string NewGame() => Path.Combine(Path.GetTempPath(), "company-gym-" + Guid.NewGuid().ToString("N"));
    static string Config(string game) => Path.Combine(game, "BepInEx", "config", "galtavo.companygym.cfg");
    static Host Start(string game, StringWriter log) => new Host(new Options { Game = game, Port = 0 }, log);

    static void Edit(string game, string key, string value)
    {
        var lines = File.ReadAllLines(Config(game));
        File.WriteAllLines(Config(game), lines.Select(l => l.StartsWith(key + " = ") ? key + " = " + value : l));
    }

    [Fact]
    public void LoadWritesTheConfigAppliesEveryPatchAndReadsAnEditBack()
    {
        string game = NewGame();
        var log = new StringWriter();
        using (Start(game, log))
        {
            Assert.Contains("[Info   :Company Gym] Company Gym 3.5.2 loaded. All players must install the same version.", log.ToString());
            Assert.True(File.Exists(Path.Combine(game, "BepInEx", "plugins", "CompanyGym", "Radio", "Radio1.ogg")));
            var targets = typeof(GymPlugin).Assembly.GetTypes().SelectMany(t => t.GetMethods(AccessTools.all))
                .SelectMany(m => m.GetCustomAttributes<HarmonyPatch>()).Where(a => a.info.methodName != null).Select(a => AccessTools.Method(a.info.declaringType, a.info.methodName))
                .Concat(new[] { "Update", "LateUpdate", "PlayFootstepLocal", "PlayFootstepServer", "SetFaceUnderwaterFilters", "PlayFootstepSound" }
                    .Select(n => AccessTools.Method(typeof(PlayerControllerB), n)))
                .Append(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerControllerB), "PlayerJump"))).Distinct().ToList();
            Assert.Equal(22, targets.Count);
            Assert.All(targets, m => Assert.Contains(GymPlugin.Id, Harmony.GetPatchInfo(m).Owners));
        }
        Assert.Contains("Language = en", File.ReadAllText(Config(game)));
        Edit(game, "Language", "pl");
        using (Start(game, log)) Assert.True(GymPlugin.Instance.Polish);
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(GymPlugin.Id));
        Directory.Delete(game, true);
    }

    [Fact]
    public void LandingPlacesTheGymAtTheDefaultSpotOrALevelFreeConfiguredOne()
    {
        string game = NewGame();
        var log = new StringWriter();
        using (var host = Start(game, log))
        {
            host.Run("land company");
            Assert.Contains("Company Gym placed at (15.50, -2.65, -46.76), yaw=90, landed=True", log.ToString());
            host.Run("leave");
            Assert.Null(GymPlugin.Instance.World);
            // The shipping container stands on this spot: refused, and retried while the quay is loaded.
            Edit(game, "PositionX", "15.5"); Edit(game, "PositionZ", "-85");
            GymPlugin.Instance.Config.Reload();
            host.Run("land company");
            host.Run("wait 1");
            Assert.Contains("No gym yet: its spot is not level and free", log.ToString());
            Assert.Null(GymPlugin.Instance.World);
            Edit(game, "PositionZ", "-20"); Edit(game, "Yaw", "0");
            GymPlugin.Instance.Config.Reload();
            host.Run("wait 0.5");
            Assert.Contains("Company Gym placed at (15.50, -2.65, -20.00), yaw=0, landed=True", log.ToString());
            // Half on the lower dock: not level.
            host.Run("leave");
            Edit(game, "PositionX", "50");
            GymPlugin.Instance.Config.Reload();
            host.Run("land company");
            Assert.Null(GymPlugin.Instance.World);
        }
        Directory.Delete(game, true);
    }
}
