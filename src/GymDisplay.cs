/*
 * Builds and refreshes a screen-space canvas for the gym: a workout panel with the arrow-key
 * puzzle, a nearby-gym status card, a timed notice banner and a throw-charge bar. Ensure creates
 * the whole hierarchy once, on the first call that finds a camera named "UICamera". After that it
 * only reattaches the canvas to that camera. Update drives every panel from plugin and session
 * state. DrawKeys lays out the same key row either into canvas images or, through DrawFallback,
 * with IMGUI calls. The static text helpers turn session flags into headings and hints.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace CompanyGym
{
    internal sealed class GymDisplay : IDisposable
    {
        /// <summary>
        /// Ink fills every panel, Gold marks accents and bars, Green highlights keys, Tile is the
        /// key-box fill.
        /// </summary>
        private static readonly Color Ink = new Color(.025f,.045f,.055f,.96f);
        private static readonly Color Gold = new Color(.94f,.6f,.16f);
        private static readonly Color Muted = new Color(.72f,.8f,.81f);
        private static readonly Color Green = new Color(.2f,.98f,.4f);
        private static readonly Color Waiting = new Color(.89f,.94f,.93f);
        private static readonly Color Tile = new Color(.075f,.12f,.13f);
        private GameObject root, workout, idle, notification, power;
        private Canvas canvas;
        private Font font;
        private Text name, series, puzzle, status, timer, controls,
            idleTitle, idleDetail, notice, powerText;
        /// <summary>
        /// Five reusable key boxes and icons; DrawKeys shows at most the first five arrows of any
        /// sequence.
        /// </summary>
        private readonly Image[] borders = new Image[5];
        private readonly RawImage[] icons = new RawImage[5];
        /// <summary>
        /// One lazily built texture per arrow direction, filled by Arrow and destroyed in Dispose.
        /// </summary>
        private readonly Texture2D[] arrows = new Texture2D[4];
        private Image progress, charge;
        /// <summary>
        /// Unscaled time before which Ensure will not search for the camera again.
        /// </summary>
        private float nextCamera;
        /// <summary>
        /// Turns false when the camera is destroyed, which makes Ensure look for it and reattach.
        /// </summary>
        internal bool Ready => root && canvas && canvas.worldCamera;

        /// <summary>
        /// Both anchors sit on one point, so position and size are plain offsets and pixel sizes in
        /// the 1280×720 reference space.
        /// </summary>
        private static RectTransform Rect(GameObject go, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            var r = go.GetComponent<RectTransform>();
            r.anchorMin = r.anchorMax = anchor;
            r.pivot = pivot;
            r.anchoredPosition = position;
            r.sizeDelta = size;
            return r;
        }

        private static GameObject Child(Transform parent, string name)
        {
            // worldPositionStays is false so the new child keeps its local layout instead of
            // compensating for the parent's transform.
            var o = new GameObject(name, typeof(RectTransform)) { layer = 5 };
            o.transform.SetParent(parent, false);
            return o;
        }

        /// <summary>
        /// Needs root to exist, so it is only called from inside Ensure.
        /// </summary>
        private GameObject Panel(string name, Vector2 anchor, Vector2 pivot, Vector2 position, Vector2 size)
        {
            var panel = Child(root.transform, name);
            Rect(panel, anchor, pivot, position, size);
            var image = panel.AddComponent<Image>();
            image.color = Ink; image.raycastTarget = false;
            return panel;
        }

        private Image Block(Transform parent, string name, float x, float top, float w, float h, Color color)
        {
            var o = Child(parent, name);
            // Anchored at the parent's top-left with top measured downward, so top 205 becomes y =
            // -205.
            Rect(o, new Vector2(0,1), new Vector2(0,1), new Vector2(x,-top), new Vector2(w,h));
            var image = o.AddComponent<Image>();
            image.color = color; image.raycastTarget = false; return image;
        }

        private Text Label(Transform parent, string name, float top, float height, int size, Color color, bool bold = false)
        {
            var o = Child(parent, name+" XUAIGNORE"); var r = o.GetComponent<RectTransform>();
            r.anchorMin = new Vector2(0,1); r.anchorMax = new Vector2(1,1);
            r.pivot = new Vector2(.5f,1); r.anchoredPosition = new Vector2(0,-top);
            // Anchors stretch across the width, so -24 insets the label 12 units from each side;
            // text does not wrap unless a caller changes it, and is clipped vertically.
            r.sizeDelta = new Vector2(-24,height);
            var text = o.AddComponent<Text>();
            text.font = font; text.fontSize = size; text.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
            text.color = color; text.alignment = TextAnchor.MiddleCenter;
            text.horizontalOverflow = HorizontalWrapMode.Overflow; text.verticalOverflow = VerticalWrapMode.Truncate;
            text.raycastTarget = false; return text;
        }

        /// <summary>
        /// Returns whether the canvas can be used, searching for the camera at most once per second
        /// while it cannot.
        /// </summary>
        private bool Ensure()
        {
            if (Ready) return true;
            if (Time.unscaledTime < nextCamera) return false;
            nextCamera = Time.unscaledTime + 1;
            Camera overlay = UnityEngine.Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.name == "UICamera");
            if (!overlay) return false;
            // The hierarchy already exists and only lost its camera, so it is reused rather than
            // built twice.
            if (root) { canvas.worldCamera = overlay; return true; }

            root = new GameObject("CompanyGym interface", typeof(RectTransform)) { layer = 5 };
            UnityEngine.Object.DontDestroyOnLoad(root);
            canvas = root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            // A plane distance of 1 with a very high sorting order keeps this canvas in front of
            // other UI on that camera.
            canvas.worldCamera = overlay; canvas.planeDistance = 1; canvas.sortingOrder = 30000;
            var scaler = root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Layout numbers below are in 1280×720 units; a match of 0.5 blends width- and
            // height-based scaling equally.
            scaler.referenceResolution = new Vector2(1280,720); scaler.matchWidthOrHeight = .5f;
            font = Font.CreateDynamicFontFromOSFont("Arial",40);

            // Bottom-right corner, 24 units in from the right edge and 45 up from the bottom.
            workout = Panel("Workout", new Vector2(1,0), new Vector2(1,0), new Vector2(-24,45), new Vector2(360,300));
            Block(workout.transform,"Accent",0,0,360,4,Gold);
            name = Label(workout.transform,"Exercise",10,38,23,Gold,true);
            series = Label(workout.transform,"Series",49,30,18,Color.white,true);
            puzzle = Label(workout.transform,"Arrow sequence",83,53,38,Color.white,true);
            // Key boxes are added after the puzzle label, so they render above it.
            BuildArrows();
            status = Label(workout.transform,"Feedback",140,50,18,Color.white);
            status.horizontalOverflow = HorizontalWrapMode.Wrap;
            Block(workout.transform,"Progress background",20,205,320,9,new Color(.18f,.23f,.24f));
            // Drawn over its background at full width; Update shrinks it to show remaining time.
            progress = Block(workout.transform,"Progress",20,205,320,9,Gold);
            timer = Label(workout.transform,"Time",220,24,15,Muted);
            controls = Label(workout.transform,"Controls",253,38,14,Muted);

            idle = Panel("Gym status", Vector2.zero, Vector2.zero, new Vector2(22,52), new Vector2(290,73));
            idleTitle = Label(idle.transform,"Muscle level",6,30,20,Color.white);
            idleDetail = Label(idle.transform,"Hint",39,25,15,Muted);

            notification = Panel("Notice", new Vector2(.5f,1), new Vector2(.5f,1), new Vector2(0,-28), new Vector2(730,104));
            notice = Label(notification.transform,"Message",4,96,19,Color.white);
            notice.horizontalOverflow = HorizontalWrapMode.Wrap;

            power = Panel("Scrap throw", new Vector2(.5f,0), new Vector2(.5f,0), new Vector2(0,116), new Vector2(420,76));
            powerText = Label(power.transform,"Throw charge",4,44,18,Color.white);
            Block(power.transform,"Charge background",16,56,388,8,new Color(.18f,.23f,.24f));
            // Starts empty; Update sets its width from the charge amount.
            charge = Block(power.transform,"Charge",16,56,0,8,Gold);
            return true;
        }

        /// <summary>
        /// Expects one of the four consecutive arrow characters starting at 8592, since key - 8592
        /// is the cache index; builds a 48×48 white alpha mask once and reuses it.
        /// </summary>
        private Texture2D Arrow(char key)
        {
            int i = key - 8592;
            if (arrows[i]) return arrows[i];
            var t = new Texture2D(48,48,TextureFormat.RGBA32,false);
            t.wrapMode = TextureWrapMode.Clamp; t.filterMode = FilterMode.Bilinear;
            var pixels = new Color32[48*48];
            for (int y=0;y<48;y++) for (int x=0;x<48;x++)
            {
                float coverage=0;
                for (int yy=0;yy<2;yy++) for (int xx=0;xx<2;xx++)
                {
                    // Two-by-two subsamples per pixel mapped into -1..1; for x = 0, xx = 0 this
                    // gives px = 0.25/24 - 1 ≈ -0.99.
                    float px = (x+(xx+.5f)/2)/24-1, py=(y+(yy+.5f)/2)/24-1;
                    // along runs toward the arrow tip and across is the distance from its centre
                    // line; index parity selects which axis counts as across.
                    float along = key=='↓' ? -py : key=='↑' ? py : key=='→' ? px : -px;
                    float across = Mathf.Abs(i%2 == 1 ? px : py);
                    // A subsample is inside if it hits the shaft (along -0.83..0.12, half-width
                    // 0.21) or the head triangle narrowing to zero at 0.88; each hit adds a
                    // quarter of alpha, which smooths the edges.
                    if ((along>=-.83f && along<=.12f && across<=.21f) ||
                        (along>=-.07f && along<=.88f && across<=(.88f-along)*.87f)) coverage += .25f;
                }
                pixels[y*48+x] = new Color32(255,255,255,(byte)(coverage*255));
            }
            // No mipmaps, and the CPU copy is released once the texture is uploaded.
            t.SetPixels32(pixels); t.Apply(false,true);
            return arrows[i]=t;
        }

        private void BuildArrows()
        {
            for (int i=0;i<5;i++)
            {
                // Placed at x 0; DrawKeys moves each box horizontally and recolours its 3-unit
                // rim.
                var border = borders[i] = Block(workout.transform,"Key "+(i+1),0,84,48,48,Tile);
                Block(border.transform,"Inset",3,3,42,42,Tile);
                var go = Child(border.transform,"Direction");
                Rect(go,new Vector2(.5f,.5f),new Vector2(.5f,.5f),Vector2.zero,new Vector2(35,35));
                icons[i] = go.AddComponent<RawImage>(); icons[i].raycastTarget = false;
            }
        }

        /// <summary>
        /// Empty while the session is Recovered or the set is running; otherwise it holds the rest
        /// text, or a get-ready prompt before Started.
        /// </summary>
        private static string PauseText(GymPlugin p, GymSession s)
            => s.Recovered ? "" : (s.Resting ? p.T("Przerwa","Short rest") : (p.Now < s.Started ? p.T("Przygotuj się…","Get ready…") : ""));

        /// <summary>
        /// canvasMode writes to the canvas images; otherwise it draws the same boxes with IMGUI at
        /// origin (x, y).
        /// </summary>
        private void DrawKeys(GymPlugin p, GymSession s, bool canvasMode, float x = 0, float y = 0)
        {
            string paused = PauseText(p,s);
            string sequence = GymRules.Sequence(s.Station,s.Series);
            int steps = p.DisplayedSteps(s);
            if (canvasMode) puzzle.text = paused;
            for (int i=0;i<5;i++)
            {
                // Keys show only when no pause text is showing and the index falls inside the
                // sequence.
                bool active = !s.Recovered && paused.Length==0 && i<sequence.Length;
                if (canvasMode) borders[i].gameObject.SetActive(active);
                if (!active) continue;
                // Centres the row of 48-wide boxes spaced 54 apart: five keys span 264, so the
                // first sits at 48 and the last at 264; three keys start at 102.
                float left = (360-(sequence.Length*54-6))/2f+i*54;
                // The box for the next expected key gets a green rim, and the icons of already
                // matched keys turn green.
                Color border = i==steps ? Green : Tile;
                Color icon = i<steps ? Green : Waiting;
                Texture2D texture = Arrow(sequence[i]);
                if (canvasMode)
                {
                    borders[i].rectTransform.anchoredPosition = new Vector2(left,-84);
                    borders[i].color = border; icons[i].color = icon; icons[i].texture = texture;
                }
                else
                {
                    // GUI.color is global IMGUI state, so it is restored after tinting; offsets 3
                    // and 6.5 centre the inset and the 35-unit icon in the 48-unit box.
                    Color saved = GUI.color;
                    GUI.color = border; GUI.DrawTexture(new Rect(x+left,y+84,48,48),Texture2D.whiteTexture);
                    GUI.color = Tile; GUI.DrawTexture(new Rect(x+left+3,y+87,42,42),Texture2D.whiteTexture);
                    GUI.color = icon; GUI.DrawTexture(new Rect(x+left+6.5f,y+90.5f,35,35),texture);
                    GUI.color = saved;
                }
            }
        }

        internal void RefreshKeys(GymPlugin p, GymSession s)
        {
            // Skipped until the canvas exists and the workout panel is shown.
            if (Ready && workout.activeSelf) DrawKeys(p,s,true);
        }

        internal void DrawFallback(GymPlugin p, GymSession s, float x, float y, GUIStyle style)
        {
            // Shows the pause text in the same rectangle the canvas puzzle label uses.
            GUI.Label(new Rect(x+12,y+83,336,53),PauseText(p,s),style);
            DrawKeys(p,s,false,x,y);
        }

        internal static string SetHeading(GymPlugin plugin, GymSession s)
        {
            if (s.Recovered) return plugin.T("Trening w toku","Workout in progress");
            // One filled dot per finished set and hollow dots for the rest; with Series 1 the
            // heading reads "Set 2 of 3".
            string stars = new string('●',s.Series)+new string('○',GymRules.SeriesCount-s.Series);
            // During a rest after a solved set it counts finished sets instead of naming the next
            // one.
            string heading = s.Resting && s.Solved
                ? plugin.T("Ukończone serie: ","Sets finished: ")+s.Series
                : plugin.T("Seria ","Set ")+(s.Series+1);
            return heading+plugin.T(" z 3"," of 3")+"    "+stars;
        }

        internal static string Feedback(GymPlugin plugin, GymSession session)
        {
            if (session.Recovered) return "";
            // Resting without Solved means the timer ran out; resting after a solve counts down to
            // Started, when Tick begins the next attempt.
            if (session.Resting) return !session.Solved
                ? plugin.T("Czas minął. Powtórz tę serię.","Time is up. Retry this set.")
                    +(session.Series>0?plugin.T(" Zaliczone serie: "," Sets kept: ")+session.Series+".":"")
                : plugin.T("Seria zapisana. Następna ruszy za ","Set saved. Next set starts in ")
                    +Math.Max(0,Math.Ceiling(session.Started-plugin.Now))+" s.";
            if (session.Solved)
            {
                bool last = session.Series+1==GymRules.SeriesCount;
                // Mirrors Tick: the last set and coffee sets continue with no rest, so the
                // countdown ends at the set's end.
                double next = session.Started+session.SetSeconds+(last || session.Coffee?0:GymRules.RestSeconds);
                return plugin.T("Strzałki poprawne. ","Sequence complete. ")
                    +(last?plugin.T("Nagroda za ","Reward in "):plugin.T("Następna seria ruszy sama za ","Next set starts automatically in "))
                    +Math.Max(0,Math.Ceiling(next-plugin.Now))+" s.";
            }
            return session.Mistake
                ? plugin.T("Pomyłka. Zacznij od pierwszej strzałki.","Wrong key. Start at the first arrow.")
                : plugin.T("Naciskaj strzałki od lewej do prawej.","Press the arrow keys from left to right.");
        }

        internal void Update(GymPlugin plugin, string message, float until)
        {
            // Nothing is drawn until Ensure has built the canvas.
            if (!Ensure()) return;
            var local = GymPlugin.LocalPlayer;
            var current = local && plugin.Ready ? plugin.SessionFor(local.actualClientId) : null;

            workout.SetActive(current!=null);
            // The status card appears only without an active session and within 17 units of the
            // gym.
            idle.SetActive(local && current==null && plugin.Ready &&
                Vector3.Distance(local.transform.position,plugin.GymPosition)<17f);
            notification.SetActive(local && Time.unscaledTime<until);
            // The text is set even while hidden; the until argument alone decides visibility.
            notice.text = message;

            power.SetActive(local && plugin.Powers.Charging);
            if (power.activeSelf)
            {
                float amount = plugin.Powers.ChargeAmount;
                powerText.text = plugin.T("RZUT ","THROW ")+Mathf.RoundToInt(amount*100)+
                    "%  •  "+plugin.T("Puść, aby rzucić","Release to throw")+"\n"+
                    plugin.T("SYLWETKA ","MUSCLE ")+plugin.LevelOf(local.actualClientId)+" / 3";
                // The bar grows with the charge amount, from 0 to 388 units at amount 1.
                charge.rectTransform.sizeDelta = new Vector2(388*amount,8);
            }
            if (idle.activeSelf)
            {
                int level = plugin.LevelOf(local.actualClientId);
                idleTitle.text = "COMPANY GYM    "+level+" / 3";
                idleDetail.text = plugin.PerkStatus(local.actualClientId)+
                    (level>0 ? " • "+plugin.FlexKey.ToString()+plugin.T(": poza",": flex") : "");
            }
            if (current==null) return;

            name.text = plugin.Polish ? GymRules.NamesPl[current.Station]
                : GymRules.NamesEn[current.Station];
            series.text = SetHeading(plugin,current);
            DrawKeys(plugin,current,true);
            status.text = Feedback(plugin,current);
            // Seconds left in the set, never below zero.
            double time = Math.Max(0,current.Started+current.SetSeconds-plugin.Now);
            progress.rectTransform.sizeDelta = new Vector2(
                320*(current.Resting ? 0 : Mathf.Clamp01((float)(time/current.SetSeconds))),9);
            // The bar turns red after a wrong key.
            progress.color = current.Mistake ? new Color(.8f,.25f,.19f) : Gold;
            timer.text = current.Resting ? "" : Math.Ceiling(time)+" s";
            controls.text = plugin.T("ESC — wyjdź","ESC — leave");
        }

        internal void Hide()
        {
            // Safe to call before Ensure has built anything, because it does nothing then.
            if (!root) return;
            workout.SetActive(false); idle.SetActive(false); notification.SetActive(false); power.SetActive(false);
        }

        public void Dispose()
        {
            // Destroys the cached arrow textures, then the canvas hierarchy and the generated
            // font.
            foreach (var texture in arrows) if (texture) UnityEngine.Object.Destroy(texture);
            if (root) UnityEngine.Object.Destroy(root);
            if (font) UnityEngine.Object.Destroy(font);
        }
    }
}
