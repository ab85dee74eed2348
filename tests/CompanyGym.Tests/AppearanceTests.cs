using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using CompanyGym;
using Example;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class AppearanceTests : HostTest
{
    Vector3 Bone(string name) => Host.Player.thisPlayerModel.bones.First(b => b.name == name).position;
    static string Face(Vector3 d) => "face " + (Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg).ToString(CultureInfo.InvariantCulture);
    static string Goto(Vector3 at) => string.Format(CultureInfo.InvariantCulture, "goto {0} {1} {2}", at.x, at.y, at.z);

    [Fact]
    public void TrainedBodyIsSculptedByLevelAndPosedSeatedTrainingAndFlexingThenPutBack()
    {
        Start();
        Run("land company", "credit 100", "goto Purchase pass 3", "interact", "goto Sit", "interact", "wait 5.5");
        float floor = Host.Top;
        Assert.InRange(Bone("spine").y - floor, .6f, .85f); // seated: hips at the bench (standing: 1.15)
        Run("press E", "wait .5");
        Assert.InRange(Bone("spine").y - floor, 1.1f, 1.2f);
        Run("goto Workout interaction 0", "interact", "wait 2");
        // Bench press: lying on the bench, the bar goes up and down with the repetitions.
        Vector3 hips = Bone("spine"), hand = Bone("hand.L");
        Run("wait .3");
        Assert.Equal(hips, Bone("spine"));
        Assert.True(Mathf.Abs(Bone("hand.L").y - hand.y) > .1f);
        Assert.InRange(hips.y - floor, .7f, .9f);
        string shown = Run("wait 10", "show body");
        Assert.Contains("body: mesh CompanyGym_Strongman_1_Placeholder suit", shown);
        Assert.Matches(@"body: hips \([-\d., ]+\), hands .+, feet .+", shown);
        Run("goto Sit", "interact", "wait 5.5", "press E", "goto Workout interaction 2", "interact", "wait 12");
        Assert.Contains("body: mesh CompanyGym_Strongman_2_", Run("show body"));
        // F6: the flex pose raises the hands for 3.5 s.
        Run("press F6", "wait 1");
        Assert.True(Bone("hand.R").y > Bone("spine").y + .6f);
        Run("wait 3");
        Assert.True(Bone("hand.R").y < Bone("spine").y + .2f);
        Assert.Contains("body: mesh Placeholder suit,", Run("die", "show body"));
    }

    [Fact]
    public void MirrorFollowsThePlayerPostersCarryTheConfigKeysAndTheClerkGreetsAndSells()
    {
        Start();
        Edit("SlideKey", "X");
        GymPlugin.Instance.Config.Reload();
        string shown = Run("land company", "goto Purchase pass 1", "wait .7", "show");
        Assert.Contains("training poster 1: SPRINTER · EFFECT: Level 1 | Level 2 | Level 3", shown);
        Assert.Contains("  Sprint speed: +7% | +14% | +21%", shown);
        Assert.Contains("then press X / right stick.", shown);
        var head = Regex.Match(shown, @"clerk: head turned (-?\d+)° \(you at (-?\d+)°\); left hand [\d.]+ m above the head.*\(waving\)");
        Assert.True(head.Success, shown);
        Assert.Equal(head.Groups[2].Value, head.Groups[1].Value);
        Assert.Matches(@"right hand [\d.]+ m below the head, [\d.]+ m ahead \(sale gesture\)", Run("credit 30", "interact", "wait .8", "show"));
        // In front of the glass, facing it: the mirror's camera is the eye mirrored through the glass, wherever the player stands.
        var glass = GameObject.Find("Silvered glass").transform;
        foreach (float x in new[] { -.8f, .5f })
        {
            Vector3 stand = glass.TransformPoint(new Vector3(x, 0, 2));
            shown = Run(Goto(new Vector3(stand.x, Host.Top, stand.z)), Face(-glass.forward), "wait .1", "show");
            Vector3 eye = glass.InverseTransformPoint(Host.Player.gameplayCamera.transform.position);
            Assert.Contains("mirror: your eye " + eye.ToString("F2") + " from the glass; its camera at " + new Vector3(eye.x, eye.y, -eye.z).ToString("F2"), shown);
            Assert.Matches(@"drawn 0\.0\d s ago with your body", shown);
        }
        shown = Run(Face(glass.forward), "wait .3", "show");
        Assert.True(Regex.IsMatch(shown, @"mirror: .+ drawn 0\.[2-9]\d s ago"), shown);
    }

    // Issue 3: the stations' points turn with the gym, lie where the host's distance checks expect them, and render a session each.
    [Fact]
    public void WorldBuiltAtYaw90PutsStationPointsWhereTheHostChecksExpectAndRendersASessionAtEveryStation()
    {
        Start();
        Run("land company");
        var turned = GymPlugin.Instance.World;
        var straight = new GymWorld(GymPlugin.Instance, SceneManager.GetSceneByName(Host.CompanyScene), turned.Root.transform.position, 0);
        try
        {
            Vector3 root = turned.Root.transform.position;
            void Same(Vector3 yaw0, Vector3 yaw90) => Assert.True((Quaternion.Euler(0, 90, 0) * (yaw0 - root) - (yaw90 - root)).magnitude < 1e-3f, yaw0 + " vs " + yaw90);
            for (int s = 0; s < 12; s++)
            {
                Same(straight.Feet(s), turned.Feet(s));
                Same(straight.InteractAt(s), turned.InteractAt(s));
                Run(Goto(turned.Feet(s)));
                Assert.Contains("At Workout interaction " + s + ":", Run("goto Workout interaction " + s));
                Assert.True((Host.Player.transform.position - turned.InteractAt(s)).magnitude <= 4);
            }
            for (int f = 0; f < 12; f++)
                if (turned.Anchor(f))
                {
                    Same(straight.Anchor(f).position, turned.Anchor(f).position);
                    Assert.True((turned.Anchor(f).position - turned.UsePoint(f)).magnitude < Mathf.Sqrt(14), "seat " + f);
                }
            var sessions = Enumerable.Range(0, 12).Select(s => new GymSession { Station = s, Player = 100 + (ulong)s, Id = 1 }).ToArray();
            foreach (var session in sessions) session.Begin(GymPlugin.Instance.Now);
            for (double t = 0; t < 11; t += .37)
                foreach (var world in new[] { turned, straight }) world.Render(sessions, GymPlugin.Instance.Now + t);
        }
        finally { straight.Dispose(); }
    }

    // A body mesh that is not readable is copied from its buffers: a 16-bit one reaches past vertex 65535 through a
    // sub-mesh's base vertex, and the copy keeps every vertex and index.
    [Fact]
    public void AReadbackKeepsA16BitMeshWhoseSubMeshReachesPastVertex65535()
    {
        var source = new Mesh { vertices = new Vector3[70000], subMeshCount = 2 };
        source.SetTriangles(new[] { 0, 1, 2 }, 0);
        source.SetTriangles(new[] { 0, 1, 2 }, 1, true, 69000);
        source.UploadMeshData(true);
        Mesh copy = GymMeshReadback.Read(source, null, null);
        Assert.Equal(70000, copy.vertexCount);
        Assert.Equal(new[] { 69000, 69001, 69002 }, copy.GetIndices(1));
    }
}
