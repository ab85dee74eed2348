using System.IO;
using System.Linq;
using System.Reflection;
using CompanyGym;
using GameNetcodeStuff;
using HarmonyLib;
using Xunit;

// The engine, the singletons and Harmony are process-wide: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class ExampleTests : HostTest
{
    [Fact]
    public void LoadWritesTheConfigAppliesEveryPatchAndReadsAnEditBack()
    {
        Start();
        Assert.Contains("[Info   :Company Gym] Company Gym 3.5.2 loaded. All players must install the same version.", Log.ToString());
        Assert.True(File.Exists(Path.Combine(Game, "BepInEx", "plugins", "CompanyGym", "Radio", "Radio1.ogg")));
        var targets = typeof(GymPlugin).Assembly.GetTypes().SelectMany(t => t.GetMethods(AccessTools.all))
            .SelectMany(m => m.GetCustomAttributes<HarmonyPatch>()).Where(a => a.info.methodName != null).Select(a => AccessTools.Method(a.info.declaringType, a.info.methodName))
            .Concat(new[] { "Update", "LateUpdate", "PlayFootstepLocal", "PlayFootstepServer", "SetFaceUnderwaterFilters", "PlayFootstepSound" }
                .Select(n => AccessTools.Method(typeof(PlayerControllerB), n)))
            .Append(AccessTools.EnumeratorMoveNext(AccessTools.Method(typeof(PlayerControllerB), "PlayerJump"))).Distinct().ToList();
        Assert.Equal(22, targets.Count);
        Assert.All(targets, m => Assert.Contains(GymPlugin.Id, Harmony.GetPatchInfo(m).Owners));
        Stop();
        Assert.Contains("Language = en", File.ReadAllText(Config));
        Edit("Language", "pl");
        Start();
        Assert.True(GymPlugin.Instance.Polish);
        Stop();
        Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains(GymPlugin.Id));
    }

    [Fact]
    public void LandingPlacesTheGymAtTheDefaultSpotOrALevelFreeConfiguredOne()
    {
        Start();
        Assert.Contains("Company Gym placed at (15.50, -2.65, -46.76), yaw=90, landed=True", Run("land company"));
        Run("leave");
        Assert.Null(GymPlugin.Instance.World);
        // The shipping container stands on this spot: refused, and retried while the quay is loaded.
        Edit("PositionX", "15.5"); Edit("PositionZ", "-85");
        GymPlugin.Instance.Config.Reload();
        Assert.Contains("No gym yet: its spot is not level and free", Run("land company", "wait 1"));
        Assert.Null(GymPlugin.Instance.World);
        Edit("PositionZ", "-20"); Edit("Yaw", "0");
        GymPlugin.Instance.Config.Reload();
        Assert.Contains("Company Gym placed at (15.50, -2.65, -20.00), yaw=0, landed=True", Run("wait 0.5"));
        // Half on the lower dock: not level.
        Run("leave");
        Edit("PositionX", "50");
        GymPlugin.Instance.Config.Reload();
        Run("land company");
        Assert.Null(GymPlugin.Instance.World);
    }
}
