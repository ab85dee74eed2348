// The host's view of the gym beyond texts: the workout's key row as drawn, the player held or hidden, moving fixtures in reach.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    public partial class Host
    {
        // Each shown arrow image, left to right: its direction from the drawn pixels, "done" when drawn green, "next" when its tile's border is green.
        static string KeyRow(Canvas canvas)
        {
            var tiles = canvas.GetComponentsInChildren<RawImage>().Where(i => i.isActiveAndEnabled && i.texture is Texture2D t && t.Shown != null && i.transform.parent.GetComponent<Image>())
                .OrderBy(i => ((RectTransform)i.transform.parent).anchoredPosition.x).ToList();
            return tiles.Count == 0 ? null : string.Join("  ", tiles.Select(i => Direction((Texture2D)i.texture)
                + (Green(i.color) ? " done" : Green(i.transform.parent.GetComponent<Image>().color) ? " next" : "")));
        }

        static bool Green(Color c) => c.g > .8f && c.r < .5f && c.b < .6f;

        // An arrow's head carries most of its ink: the side the ink leans to is where it points.
        static string Direction(Texture2D t)
        {
            float x = 0, y = 0;
            var p = t.Shown;
            for (int i = 0; i < p.Length; i++) { x += p[i].a * (i % t.width - (t.width - 1) / 2f); y += p[i].a * (i / t.width - (t.height - 1) / 2f); }
            return Mathf.Abs(x) < 1 && Mathf.Abs(y) < 1 ? "?" : Mathf.Abs(x) > Mathf.Abs(y) ? x > 0 ? "→" : "←" : y > 0 ? "↑" : "↓";
        }
    
        // What holds or hides the player (the game's input flags, the body's renderer) and the fixtures that move within 4 m.
        void ShowFixtures(Vector3 eye)
        {
            var model = Player.thisPlayerModel;
            if (Player.disableMoveInput || model && model.forceRenderingOff)
                Print("you: " + string.Join(", ", new[] { Player.disableMoveInput ? "held in place" : null, model && model.forceRenderingOff ? "body hidden" : null }.Where(s => s != null)));
            foreach (var t in Object.FindObjectsOfType<Transform>().Where(t => (t.position - eye).magnitude <= 4).OrderBy(t => t.name))
                if (t.name == "Hinged door") Print("fixture: fridge door " + (Mathf.Abs(Mathf.DeltaAngle(0, t.localEulerAngles.y)) > 1 ? "open " + Mathf.RoundToInt(Mathf.Abs(Mathf.DeltaAngle(0, t.localEulerAngles.y))) + "°" : "closed"));
                else if (t.name == "Espresso cup" && t.gameObject.activeInHierarchy)
                    Print("fixture: espresso cup " + F(new[] { "hand.L", "hand.R" }.Min(h => (Bone(h).position - t.position).magnitude)) + " m from your nearest hand");
        }

        Transform Bone(string name) => Player.thisPlayerModel.bones.First(b => b.name == name);
    }
}
