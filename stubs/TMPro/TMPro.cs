// Stand-in for TextMeshPro (TMPro): text components keep their settings; layout is approximated.
using System;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Center = 514, MidlineLeft = 4097, Midline = 4098 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1 }

    public class TMP_FontAsset : UnityEngine.Object { }

    public static class TMP_Settings
    {
        static TMP_FontAsset font;
        public static TMP_FontAsset defaultFontAsset => font ? font : font = new TMP_FontAsset { name = "LiberationSans SDF" };
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public bool enableWordWrapping { get; set; } = true;
        public bool richText { get; set; } = true;
        public virtual bool isOverlay { get; set; }
        /// <summary>
        /// Does nothing in this stub, whereas TextMeshPro rebuilds the text mesh and its bounds
        /// here.
        /// </summary>
        public virtual void ForceMeshUpdate(bool ignoreActiveState = false, bool forceTextReparsing = false) { }
        // Em = fontSize / 10 world units; glyphs advance about .55 em.
        public Bounds textBounds
        {
            // Estimated from character counts in this stub, where rich-text tags also count as
            // characters: with fontSize 36, "abc" gives 5.94 by 3.6. TextMeshPro measures the
            // generated glyphs instead.
            get
            {
                if (string.IsNullOrEmpty(text)) return default;
                string[] lines = text.Split('\n');
                int widest = 0;
                foreach (string line in lines) widest = Math.Max(widest, line.Length);
                return new Bounds(Vector3.zero, new Vector3(widest * fontSize * .055f, lines.Length * fontSize * .1f, 0f));
            }
        }
    }

    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
}
