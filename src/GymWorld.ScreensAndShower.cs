/*
 * Builds the in-world screens and the washroom: the crew report page on the stats terminal, the
 * per-station displays, the bay poster tables, and the shower whose water animates while a player
 * occupies it. Every screen graphic is a ScreenArt shape list baked into a mesh. All of these
 * meshes share one unlit material whose texture is a single row of phosphors colours indexed by
 * Pixel, and text comes from separate TextMeshPro labels. The report page is driven by a
 * request/answer loop: a key press reaches SelectReport, which asks plugin.RequestReport for a
 * period and person, and the answer comes back through DisplayReport. UpdateShower compares the
 * current shower occupant with bathingPlayer on each call, hiding the new occupant's renderers and
 * restoring the previous occupant's saved state from hiddenSuit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CompanyGym;

internal sealed partial class GymWorld : IDisposable
{
    /// <summary>
    /// Builds the report view and its three keys. The view starts inactive and only key 0 starts
    /// active. DisplayReport later shows or hides keys 1 and 2 depending on how many periods and
    /// people the page has.
    /// </summary>
    private void BuildReportControls(Transform terminal)
    {
        reportView = Group(terminal, "Crew report", Vector3.zero);
        reportScope = DisplayLabel(reportView, "Expedition and crew member", 0f, .308f, 1.96f, .135f, .99f, Pixel.Mist, "");
        emptyView = Group(reportView, "Awaiting expeditions", Vector3.zero);
        // Graphic shown in place of the four tiles while the page is loading or has no cards.
        ScreenArt orbit = new();
        orbit.Rect(0f, -.13f, 1.96f, .79f, Pixel.Panel, .075f);
        orbit.Rect(-.637f, -.13f, .56f, .615f, Pixel.Teal, .063f);
        orbit.Arc(-.637f, -.13f, .145f, 0f, 360f, .013f, Pixel.Aqua, 32);
        orbit.Arc(-.637f, -.13f, .214f, 22f, 229f, .008f, Pixel.Mist, 20);
        orbit.Line(-.849f, -.242f, -.419f, -.035f, .019f, Pixel.Aqua);
        orbit.Rect(-.473f, .011f, .039f, .039f, Pixel.Chalk, 0f);
        MountArt(emptyView, "Expedition orbit", orbit, .059f);
        reportEmpty = DisplayLabel(emptyView, "Empty report", .325f, -.13f, 1.2f, .53f, 1.04f, Pixel.Chalk, "");
        reportEmpty.enableWordWrapping = true;
        reportTiles = Group(reportView, "Metrics", Vector3.zero);
        ScreenArt panels = new();
        for (int i = 0; i < 4; i++)
        {
            // Lays the tiles out two by two. Even i goes left and odd i goes right; i 0 and 1 form
            // the top row and i 2 and 3 the bottom row, so tile 1 is top right.
            float x = i % 2 == 0 ? -.498f : .498f, y = i < 2 ? .010f : -.433f;
            panels.Rect(x, y, .974f, .425f, Pixel.Rule, .048f);
            panels.Rect(x, y, .966f, .417f, Pixel.Panel, .046f);
            panels.Rect(x - .346f, y + .134f, .245f, .124f, Shade(i), .025f);
            panels.Icon(i, x - .351f, y + .134f, .077f, Bright(i));
            panels.Line(x - .465f, y - .033f, x - .465f, y + .059f, .012f, Bright(i));
            metricHeadings[i] = DisplayLabel(reportTiles, "Metric heading " + i, x + .121f, y + .132f, .665f, .115f, .87f, Pixel.Chalk, "", true);
            // Tile 1's value is narrower so the slide meter fits beside it. With width .50 the
            // label spans x .075 to .575 of the tile at .498, and the meter track starts at .568.
            float width = i == 1 ? .50f : .86f;
            // Keeps every value's left edge at x - .423 whatever its width, by centring it at that
            // edge plus half the width.
            metricValues[i] = DisplayLabel(reportTiles, "Metric value " + i, x - .423f + width * .5f, y + .012f, width, .139f, 1.48f, Bright(i), "", true);
            metricDetails[i] = DisplayLabel(reportTiles, "Metric detail " + i, x, y - .118f, .880f, .148f, .74f, Pixel.Mist, "");
            metricDetails[i].alignment = TextAlignmentOptions.MidlineLeft;
        }
        panels.Rect(.750f, .014f, .364f, .027f, Pixel.Rule, 0);
        // Five ticks at .568, .659, .750, .841 and .932 span the .364-wide track. Even m gets the
        // taller tick.
        for (int m = 0; m < 5; m++) panels.Rect(.568f + m * .091f, -.016f, .006f, m % 2 == 0 ? .020f : .011f, Pixel.Mist, 0);
        MountArt(reportTiles, "Metric panels", panels, .059f);
        // Uses the same left edge and width as the track rect at .750, so FillMeter's scale grows
        // the fill along it.
        slideFill = Meter(reportTiles, "Slide success", .568f, .014f, .364f, .027f, Pixel.Lime, .062f);
        reportView.gameObject.SetActive(false);
        for (int i = 0; i < 3; i++)
        {
            // Copies the loop variable because all iterations of a for loop share one variable, so
            // the lambda would otherwise see its final value, 3.
            int button = i;
            // Puts key 0 at x .72, key 1 at 0 and key 2 at -.72.
            Transform plate = Group(terminal, "Report key " + i, new Vector3((1 - i) * .72f, -.84f, .02f));
            Box(plate, "Button", Vector3.zero, new Vector3(.69f, .24f, .09f), dark);
            string label = i == 0 ? plugin.T("Raport załogi", "Crew report") : i == 1 ? plugin.T("Wyprawa ›", "Expedition ›") : plugin.T("Gracz ›", "Player ›");
            TMP_Text text = ScreenText(plate, "Label", 0f, 0f, .63f, .16f, 1.04f, ScreenAccent, label);
            text.alignment = TextAlignmentOptions.Center;
            ScreenArt art = new();
            art.Rect(0f, 0f, .675f, .224f, Pixel.Tile, .048f);
            art.Rect(-.230f, .096f, .140f, .009f, i == 0 ? Pixel.Lime : Pixel.Mist, 0f);
            MountArt(plate, "Keycap", art, .05f);
            // Only key 0's label changes later, toggling between "Crew report" and "Your stats".
            if (i == 0) tabLabel = text;
            GameObject keyTrigger = plate.gameObject;
            // Gives the plate the layer and tag that the game's InteractTrigger objects carry,
            // plus a trigger collider slightly deeper than the keycap.
            keyTrigger.layer = LayerMask.NameToLayer("InteractableObject");
            keyTrigger.tag = "InteractTrigger";
            BoxCollider collider = keyTrigger.AddComponent<BoxCollider>();
            collider.isTrigger = true;
            collider.size = new Vector3(.69f, .24f, .12f);
            InteractTrigger trigger = keyTrigger.AddComponent<InteractTrigger>();
            trigger.hoverIcon = statsButton.hoverIcon;
            trigger.twoHandedItemAllowed = true;
            trigger.interactCooldown = true;
            trigger.cooldownTime = .28f;
            trigger.hoverTip = label + " [E]";
            trigger.onInteract = new InteractEvent();
            trigger.onInteract.AddListener(p =>
            {
                // Ignores presses from anyone other than the local, living player, and any press
                // before the plugin is ready.
                if (p && p == GymPlugin.LocalPlayer && !p.isPlayerDead && plugin.Ready) SelectReport(button, p);
            });
            reportKeys[i] = trigger;
            // Keys 1 and 2 stay hidden until DisplayReport sees more than one period or person.
            if (i > 0) keyTrigger.SetActive(false);
        }
    }
    /// <summary>
    /// Key 0 toggles between the stats view and the report, and keys 1 and 2 cycle the page. Every
    /// path that does not return early ends by requesting the current period and person.
    /// </summary>
    private void SelectReport(int button, PlayerControllerB viewer)
    {
        if (button == 0 && ReadingReport) ShowStats(true, viewer);
        else if (button == 0)
        {
            // Opening always starts at the first period and person. Clearing reportPage makes keys
            // 1 and 2 do nothing until a page arrives.
            period = person = 0;
            reportPage = null;
            statsIdle.gameObject.SetActive(false);
            statsDetails.gameObject.SetActive(false);
            reportView.gameObject.SetActive(true);
            terminalTitle.text = plugin.T("RAPORT ZAŁOGI", "CREW REPORT");
            tabLabel.text = plugin.T("Twoje statystyki", "Your stats");
            reportKeys[0].hoverTip = tabLabel.text + " [E]";
            statsButton.hoverTip = plugin.T("Zamknij", "Close") + " [E]";
            reportScope.text = "";
            reportEmpty.text = plugin.T("Odczytywanie raportu…", "Loading report…");
            emptyView.gameObject.SetActive(true);
            reportTiles.gameObject.SetActive(false);
        }
        else
        {
            if (!ReadingReport || reportPage == null) return;
            // Advancing the period wraps and resets the person. For example, with 3 periods,
            // period 2 goes to 0. Those keys are only shown when the count is above 1, so the
            // modulus is at least 2.
            if (button == 1) { period = (period + 1) % reportPage.Periods; person = 0; }
            else person = (person + 1) % reportPage.People;
        }
        plugin.RequestReport(period, person);
    }
    internal void DisplayReport(ReportPage page)
    {
        // Drops pages that arrive after the report has been closed.
        if (!ReadingReport) return;
        reportPage = page;
        reportScope.text = page.Scope;
        // Tiles appear only with exactly four cards. A null Cards array gives null, which is not
        // equal to 4, so the page's Empty text is shown instead.
        bool full = page.Cards?.Length == 4;
        emptyView.gameObject.SetActive(!full);
        reportTiles.gameObject.SetActive(full);
        // Runs for both layouts. FillMeter hides the meter when the fraction is not positive.
        FillMeter(slideFill, page.SlideSuccess);
        if (full)
        {
            for (int i = 0; i < 4; i++)
            {
                ReportCard c = page.Cards[i];
                metricHeadings[i].text = c.Title;
                metricValues[i].text = c.Value;
                metricDetails[i].text = c.Detail;
            }
        }
        else reportEmpty.text = page.Empty;
        reportKeys[1].gameObject.SetActive(page.Periods > 1);
        reportKeys[2].gameObject.SetActive(page.People > 1);
    }
    /// <summary>
    /// Leaves period and person as they are, because SelectReport resets them the next time the
    /// report opens.
    /// </summary>
    private void CloseReport()
    {
        reportView.gameObject.SetActive(false);
        reportKeys[1].gameObject.SetActive(false);
        reportKeys[2].gameObject.SetActive(false);
        terminalTitle.text = plugin.T("TWOJE STATYSTYKI", "YOUR STATS");
        tabLabel.text = plugin.T("Raport załogi", "Crew report");
        reportKeys[0].hoverTip = tabLabel.text + " [E]";
    }

    /// <summary>
    /// Offsets the enum by bay, so bay 0 maps to Rose and Coral and later bays map to the members
    /// that follow them in Pixel's declaration order.
    /// </summary>
    private static Pixel Bright(int bay) => Pixel.Rose + bay;
    private static Pixel Shade(int bay) => Pixel.Coral + bay;
    /// <summary>
    /// On the first call, creates the shared palette texture and material that later calls reuse.
    /// The texture is phosphors.Length by 1 texels with point filtering, so each Pixel index
    /// samples one exact colour. Apply(false, true) uploads it without mipmaps and drops the
    /// CPU-side copy.
    /// </summary>
    private void MountArt(Transform parent, string name, ScreenArt art, float depth, bool facesYard = true)
    {
        if (!displayInk)
        {
            displayPalette = new Texture2D(phosphors.Length, 1, TextureFormat.RGBA32, false)
            { name = "Gym display inks", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            displayPalette.SetPixels32(phosphors);
            displayPalette.Apply(false, true);
            displayInk = Mat(Color.white, 0f, 0f);
            // Prefers HDRP/Unlit with the palette as its colour map. Otherwise it falls back to
            // setting the palette as _BaseColorMap on the material from Mat.
            Shader unlit = Shader.Find("HDRP/Unlit");
            if (unlit)
            {
                displayInk.shader = unlit;
                displayInk.SetColor("_UnlitColor", Color.white);
                displayInk.SetTexture("_UnlitColorMap", displayPalette);
                displayInk.EnableKeyword("_UNLIT_COLOR_MAP");
            }
            else displayInk.SetTexture("_BaseColorMap", displayPalette);
        }
        // Yard-facing art sits at +depth and is turned 180° about Y; other art sits at -depth
        // unrotated. The different depths keep stacked layers, such as the meter fill at .062 over
        // the panels at .059, off one plane.
        Transform canvas = Group(parent, name, new Vector3(0f, 0f, facesYard ? depth : -depth));
        if (facesYard) canvas.localRotation = Quaternion.Euler(0f, 180f, 0f);
        Mesh mesh = art.Bake(name);
        screenMeshes.Add(mesh);
        canvas.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = canvas.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = displayInk;
        // Screen art neither casts nor receives shadows.
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
    }
    private TMP_Text DisplayLabel(Transform parent, string name, float x, float y, float w, float h, float size, Pixel ink, string value, bool bold = false, bool facesYard = true)
    {
        // Colours the text from the same phosphors entry the art uses for that Pixel.
        TMP_Text text = ScreenText(parent, name, x, y, w, h, size, phosphors[(int)ink], value, facesYard);
        text.alignment = TextAlignmentOptions.MidlineLeft;
        // Lowers the auto-size floor for small labels. Size 1.04 keeps .55, while .87 gives about
        // .48.
        text.fontSizeMin = Mathf.Min(.55f, size * .55f);
        text.fontStyle = bold ? FontStyles.Bold : FontStyles.Normal;
        // Rich text is off, so tags in report strings are shown as typed.
        text.richText = false;
        return text;
    }
    private Transform Meter(Transform parent, string name, float left, float y, float width, float height, Pixel ink, float depth)
    {
        // Places the group at -left because yard-facing art and text mirror x. The fill rect
        // begins at the group origin, so scaling the group's x keeps that end fixed.
        Transform meter = Group(parent, name, new Vector3(-left, y, 0f));
        ScreenArt art = new();
        art.Rect(width * .5f, 0f, width, height, ink, 0f);
        MountArt(meter, "Fill", art, depth);
        return meter;
    }
    private static void FillMeter(Transform meter, float fraction)
    {
        // Hides the meter at zero or below and clamps the scale to 0–1. For example, .4 gives an x
        // scale of .4, and 1.7 gives 1.
        meter.gameObject.SetActive(fraction > 0f);
        meter.localScale = new Vector3(Mathf.Clamp01(fraction), 1f, 1f);
    }
    /// <summary>
    /// Colours the plate by the station's zone and looks up its exercise name by station index. It
    /// stores the status label and progress meter so they can be updated later.
    /// </summary>
    private void BuildStationDisplay(Transform plate, int station)
    {
        int zone = ZoneOf(station);
        ScreenArt art = new();
        art.Rect(0f, 0f, .845f, .382f, Pixel.Night, .038f);
        art.Rect(-.318f, .062f, .165f, .188f, Shade(zone), .032f);
        art.Icon(zone, -.318f, .062f, .068f, Bright(zone));
        art.Rect(.087f, -.03f, .587f, .008f, Pixel.Rule, 0);
        art.Rect(0f, -.152f, .754f, .014f, Pixel.Rule, 0f);
        // Three ticks at -.377, -.126 and .125 along the progress track, which runs from -.377 to
        // .377.
        for (int i = 0; i < 3; i++) art.Rect(-.377f + i * .251f, -.170f, .011f, .016f, Pixel.Mist, 0f);
        MountArt(plate, "Station display graphics", art, .042f);
        DisplayLabel(plate, "Exercise", .083f, .071f, .598f, .137f, 1.02f, Pixel.Chalk, (plugin.Polish ? GymRules.NamesPl : GymRules.NamesEn)[station], true);
        stationStatus[station] = DisplayLabel(plate, "Status", .083f, -.082f, .598f, .088f, .79f, Pixel.Lime, "");
        stationProgress[station] = Meter(plate, "Set progress", -.377f, -.152f, .754f, .014f, Bright(zone), .046f);
    }
    private void BuildBathroom()
    {
        Transform sign = Part("Washroom sign", 2.68f, 2.06f, 7.12f, 1.37f, .4f, .05f, dark);
        Text(sign, plugin.T("NATRYSKI", "SHOWERS"), new Vector3(0f, 0f, .03f), .18f, Color.white, true, 1.21f);

        // The shower fixture is also stored as the facility anchor for the shower.
        Transform s = Fixture("Shower", 4.42f, 12.77f, 180f);
        anchors[(int)Facility.Shower] = s;
        Box(s, "Shower tray", new Vector3(0f, .038f, 0f), new Vector3(1.78f, TrayHeight, 1.74f), enamel);
        Box(s, "Drain", new Vector3(.37f, .08f, .42f), new Vector3(.22f, .012f, .22f), steel, false);
        Box(s, "Tiled splashback", new Vector3(0f, 1.73f, -.89f), new Vector3(1.96f, 3.46f, .1f), enamel);
        for (int l = 0; l < 7; l++) Box(s, "Grout", new Vector3(0f, .33f + l * .49f, -.835f), new Vector3(1.95f, .014f, .012f), steel, false);
        Pipe(s, new Vector3(.02f, 1.01f, -.74f), new Vector3(.02f, 3.27f, -.74f), .025f, chrome, false);
        Pipe(s, new Vector3(.02f, 3.27f, -.74f), new Vector3(0f, 3.27f, 0f), .025f, chrome, false);
        Primitive(s, "Rain head", PrimitiveType.Cylinder, new Vector3(0f, ShowerHeadHeight, 0f),
            new Vector3(.45f, .04f, .45f), chrome, false);
        Primitive(s, "Valve", PrimitiveType.Sphere, new Vector3(.27f, 1.33f, -.75f), new Vector3(.23f, .23f, .15f), zonePaint[2], false);
        Control(Facility.Shower, s, new Vector3(0f, 1.16f, -.47f), new Vector3(1.3f, 1.7f, .9f), "Weź prysznic", "Take a shower");

        Transform w = Fixture("Washbasin", 4.85f, 8.45f, 90f);
        Box(w, "Vanity", new Vector3(0f, .55f, 0f), new Vector3(1.02f, 1.1f, .63f), enamel);
        Box(w, "Basin inset", new Vector3(0f, 1.11f, 0f), new Vector3(.74f, .025f, .43f), steel, false);
        Pipe(w, new Vector3(0f, 1.08f, .22f), new Vector3(0f, 1.39f, .22f), .024f, chrome, false);
        Pipe(w, new Vector3(0f, 1.39f, .22f), new Vector3(0f, 1.39f, .015f), .024f, chrome, false);

        BuildToilet();

        spray = Group(s, "Running shower", Vector3.zero);
        // One luminous material is shared by the hand-wash water and every shower drop.
        Material silver = Luminous(new Color(.45f, .81f, .93f), .4f);
        BuildHandWash(w, silver);
        // Drop lengths cycle .16, .20, .24, .28 by d % 4.
        for (int d = 0; d < drops.Length; d++) drops[d] = Box(spray, "Falling water", Vector3.zero,
            new Vector3(.011f, .16f + d % 4 * .04f, .011f), silver, false);
        BuildBather(s);
        // Spray and bather start hidden, and UpdateShower toggles them.
        spray.gameObject.SetActive(false);
        bather.gameObject.SetActive(false);
    }
    private void UpdateShower(double now)
    {
        // An occupant of ulong.MaxValue means the shower is empty. A dead occupant is treated as
        // no occupant.
        ulong occupant = plugin.Occupant(Facility.Shower);
        PlayerControllerB player = occupant == ulong.MaxValue ? null : plugin.FindPlayer(occupant);
        if (player && player.isPlayerDead) player = null;
        if (bathingPlayer != player)
        {
            // On any change of occupant, restores the previous occupant's renderers before hiding
            // the new one's.
            RestoreSuit();
            bathingPlayer = player;
            if (player)
            {
                Transform body = player.thisPlayerModel ? player.thisPlayerModel.transform.parent : null;
                if (body)
                    foreach (Renderer part in body.GetComponentsInChildren<Renderer>(true)) HideSuit(part);
                HideSuit(player.thisPlayerModelLOD1);
                HideSuit(player.thisPlayerModelLOD2);
                HideSuit(player.thisPlayerModelArms);
                // Finds cosmetic components by type name only, so no compile-time reference to
                // their type is needed.
                foreach (MonoBehaviour behaviour in player.GetComponentsInChildren<MonoBehaviour>(true))
                    if (behaviour && behaviour.GetType().Name == "CosmeticInstance")
                        foreach (Renderer part in behaviour.GetComponentsInChildren<Renderer>(true)) HideSuit(part);
            }
        }
        // Hiding happens whenever someone occupies the shower, but water and bather only show once
        // the plugin is ready.
        bool running = player && plugin.Ready;
        spray.gameObject.SetActive(running);
        bather.gameObject.SetActive(running);
        if (!running) return;
        // Wraps time at 300 s to keep float precision. The wrap causes no jump, because 300 ×
        // (1.36 + .03k) is a whole number (408 + 9k), so Repeat lands on the same phase.
        float clock = (float)(now % 300.0);
        for (int d = 0; d < drops.Length; d++)
        {
            // Golden-angle spacing with a square-root radius spreads the drops evenly over a disc
            // of radius .18.
            float angle = d * 2.39996f, radial = .18f * Mathf.Sqrt((d + .5f) / drops.Length);
            // Each drop completes 1.36 to 1.48 falls per second, and a per-drop phase offset of
            // .371 × d keeps the drops out of step.
            float cycle = Mathf.Repeat(clock * (1.36f + .03f * (d % 5)) + d * .371f, 1.0f);
            // The spray widens to 2.33 times its radius at the bottom of each fall.
            float spread = 1f + cycle * 1.33f, height = drops[d].localScale.y * .5f;
            // cycle squared makes each drop speed up as it falls. It starts just under the head
            // and ends half its length above TrayHeight.
            float y = Mathf.Lerp(ShowerHeadHeight - .04f - height, TrayHeight + height, cycle * cycle);
            drops[d].localPosition = new Vector3(Mathf.Sin(angle) * radial * spread, y, Mathf.Cos(angle) * radial * spread);
        }
        AnimateBather(clock, player);
    }
    private void HideSuit(Renderer renderer)
    {
        // Saves only the first-seen state. The body search and the LOD and arm fields can return
        // the same renderer, and a second save would record true instead of the original value.
        if (!renderer || hiddenSuit.ContainsKey(renderer)) return;
        hiddenSuit.Add(renderer, renderer.forceRenderingOff);
        renderer.forceRenderingOff = true;
    }
    private void RestoreSuit()
    {
        // Skips renderers that were destroyed in the meantime.
        foreach (KeyValuePair<Renderer, bool> pair in hiddenSuit)
            if (pair.Key) pair.Key.forceRenderingOff = pair.Value;
        hiddenSuit.Clear();
        // Clearing bathingPlayer means the next UpdateShower will hide a still-present occupant
        // again.
        bathingPlayer = null;
    }
    private void ClearShower()
    {
        RestoreSuit();
        DisposeBathroomAudio();
        if (mosaic) Object.Destroy(mosaic);
    }
    private TMP_Text ScreenText(Transform parent, string name, float x, float y, float w, float h, float size, Color color, string value, bool facesYard = true)
    {
        GameObject panel = new(name + " XUAIGNORE", typeof(RectTransform));
        RectTransform rect = (RectTransform)panel.transform;
        rect.SetParent(parent, false);
        // Yard-facing text mirrors x and turns 180°, so it can use the same layout coordinates as
        // the art, and sits .066 off the plate.
        rect.localPosition = new Vector3(facesYard ? -x : x, y, facesYard ? .066f : -.066f);
        rect.localRotation = Quaternion.Euler(0f, facesYard ? 180f : 0f, 0f);
        TextMeshPro text = panel.AddComponent<TextMeshPro>();
        text.font = TMP_Settings.defaultFontAsset;
        rect.sizeDelta = new Vector2(w, h);
        text.alignment = TextAlignmentOptions.TopLeft;
        text.enableWordWrapping = false;
        // Auto-sizing shrinks text between .55 and the requested size to fit the box. DisplayLabel
        // may lower that floor.
        text.enableAutoSizing = true;
        text.fontSizeMin = .55f;
        text.fontSizeMax = size;
        text.fontSize = size;
        text.color = color;
        text.text = value;
        return text;
    }
    private Transform Monitor(Transform parent, string name, Vector3 at, float width, float height, Material accent)
    {
        Transform screen = Group(parent, name, at);
        Box(screen, "Housing", Vector3.zero, new Vector3(width, height, .09f), steel);
        Box(screen, "Display glass", new Vector3(0f, 0f, .046f), new Vector3(width - .065f, height - .065f, .018f), dark, false);
        Box(screen, "Trim", new Vector3(0f, height * .5f - .039f, .057f), new Vector3(width - .09f, .024f, .008f), accent, false);
        return screen;
    }
    private void BuildPosterTable(Transform board, int bay, float center, float width)
    {
        ScreenArt art = new();
        // The effect column takes 46% of the width and the ranks share the rest equally. For
        // example, a width of 3 with a MaxLevel of 3 gives an effect column of 1.38 and rank
        // columns of .54.
        float left = center - width * .5f, right = center + width * .5f;
        Pixel bright = Bright(bay), shade = Shade(bay);
        art.Rect(center, 0f, width + .2f, 2.23f, Pixel.Night, .07f);
        art.Rect(center, .858f, width, .357f, shade, .095f);
        art.Rect(left + .224f, .858f, .403f, .309f, bright, .052f);
        art.Icon(bay, left + .221f, .858f, .154f, Pixel.Night);
        for (int i = 0; i < 3; i++)
            art.Line(right - .48f + i * .11f, .734f, right - .34f + i * .11f, .984f, .04f, bright);
        // Titles the board with the type of the bay's first perk.
        GymPerk first = GymRules.Types[GymRules.Bays[bay, 0]];
        DisplayLabel(board, "Build title", center + .02f, .86f, width - 1.03f, .28f, 2.45f, Pixel.Chalk,
            GymRules.TypeName(first, plugin.Polish).ToUpperInvariant(), true, false);

        float effectWidth = width * .46f, rankWidth = (width - effectWidth) / GymRules.MaxLevel;
        DisplayLabel(board, "Effect heading", left + effectWidth * .5f + .055f, .501f, effectWidth - .17f, .153f, 1.04f,
            Pixel.Mist, plugin.T("EFEKT", "EFFECT"), true, false);
        for (int rank = 0; rank < GymRules.MaxLevel; rank++)
        {
            float x = left + effectWidth + (rank + .5f) * rankWidth;
            art.Rect(x, .50f, rankWidth - .052f, .218f, shade, .04f);
            // Draws rank + 1 pips that grow .026 taller each, forming a small staircase.
            for (int pip = 0; pip <= rank; pip++)
                art.Rect(x - rankWidth * .5f + .110f + .048f * pip, .50f, .028f, .055f + pip * .026f, bright, 0f);
            DisplayLabel(board, "Rank " + (rank + 1), x + .102f, .50f, rankWidth - .27f, .151f, 1.12f,
                bright, plugin.T("Poziom ", "Level ") + (rank + 1), true, false).alignment = TextAlignmentOptions.Midline;
        }

        // row advances only for stats shown on the poster, so hidden stats leave no gaps. Penalty
        // rows use coral and orange; other rows alternate Panel and Tile.
        int row = 0; foreach (StatRow stat in BayStats[bay])
        {
            if (!stat.InPosterTable) continue;
            float y = .269f - row * .197f;
            art.Rect(center, y, width, .184f, stat.Penalty ? Pixel.Coral : row % 2 == 0 ? Pixel.Panel : Pixel.Tile, .036f);
            art.Rect(left + .022f, y, .026f, .130f, stat.Penalty ? Pixel.Orange : bright, 0f);
            DisplayLabel(board, "Effect " + row, left + effectWidth * .5f + .045f, y, effectWidth - .13f, .164f, 1.21f,
                stat.Penalty ? Pixel.Rose : Pixel.Chalk, (stat.Penalty ? plugin.T("Kara · ", "Penalty · ") : "") + stat.Name(plugin.Polish), false, false);
            for (int rank = 1; rank <= GymRules.MaxLevel; rank++)
            {
                // Ranks are counted from 1 here, so rank - .5 lands on the same column centres as
                // the header's rank + .5.
                float x = left + effectWidth + (rank - .5f) * rankWidth;
                art.Rect(x - rankWidth * .5f, y, .010f, .115f, Pixel.Rule, 0f);
                DisplayLabel(board, "Value " + row + "-" + rank, x, y, rankWidth - .080f, .162f, 1.30f,
                    stat.Penalty ? Pixel.Orange : bright, stat.Value(rank, plugin.Polish), true, false).alignment = TextAlignmentOptions.Midline;
            }
            row++;
        }

        art.Rect(center, -.786f, width, .624f, Pixel.Panel, .076f);
        art.Rect(left + .232f, -.786f, .373f, .501f, shade, .069f);
        art.Icon(bay, left + .232f, -.780f, .151f, bright);
        DisplayLabel(board, "Ability", center + .229f, -.761f, width - .59f, .53f, 1.21f,
            Pixel.Chalk, PosterInstructions(bay), false, false).alignment = TextAlignmentOptions.TopLeft;

        // Mounted last, after every rect has been added, because MountArt bakes the shapes at this
        // point.
        MountArt(board, "Training display graphics", art, .055f, false);
    }
}
