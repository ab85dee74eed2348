/*
 * Builds the galley half of the gym lounge and its full-length mirror, and keeps both in step with
 * plugin state while the game runs. BuildGalley, GalleyFinish and CoffeePoster place fixed props
 * and interactive controls, and they store the fridge door, the track marker and the radio and
 * volume labels in fields that TickLounge later rotates, moves or rewrites each frame. BuildMirror
 * creates a textured quad, a render texture and a disabled camera, and it hooks render-pipeline
 * callbacks. UpdateMirror then places that camera as the reflection of the local player's camera
 * and enables it at most 24 times a second. BeginMirror and EndMirror swap the player's body and
 * arms in and out around each mirror render, and ClearMirror unhooks the callbacks and releases
 * everything.
 */
using System;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace CompanyGym;

internal sealed partial class GymWorld : IDisposable
{
    /// <summary>
    /// Must run before TickLounge, which reads fridgeDoor, trackMarker, trackScreen, trackNumber
    /// and volumeScreen without null checks. Child boxes are placed in their fixture's local space,
    /// so moving a Fixture call moves all its parts.
    /// </summary>
    private void BuildGalley()
    {
        var table = Fixture("Break table", -3.65f, 10.5f, 0f);
        Box(table, "Tabletop", new Vector3(0f, 0.87f, 0f),
            new Vector3(1.45f, 0.12f, 1.13f), maple, collider: true);
        // Legs sit at x ±0.55 and z ±0.42, inside the top's half-extents of 0.725 and 0.565. Each
        // leg is 0.84 tall and centred at 0.42, so it reaches the tabletop's underside at 0.81
        // (0.87 − 0.06).
        foreach (float x in new[] { -0.55f, 0.55f })
        {
            foreach (float z in new[] { -0.42f, 0.42f })
                Box(table, "Table leg", new Vector3(x, 0.42f, z), new Vector3(0.08f, 0.84f, 0.08f), steel, collider: true);
        }
        // The chairs sit 1.1 either side of the table's z of 10.5, and the 0 and 180 arguments
        // turn them to face each other across it.
        Seat(Facility.ChairLeft, -3.65f, 9.4f, 0f, 0.56f);
        Seat(Facility.ChairRight, -3.65f, 11.6f, 180f, 0.56f);

        var counter = Fixture("Galley", -2.62f, 13.38f, 0f);
        Box(counter, "Cabinets", new Vector3(0f, 0.49f, 0f),
            new Vector3(3.26f, 0.98f, 0.84f), maple, collider: true);
        // The countertop is 0.14 wider and 0.12 deeper than the cabinets, so it overhangs them,
        // and its top surface is at 1.045.
        Box(counter, "Countertop", new Vector3(0f, 1.00f, 0f),
            new Vector3(3.40f, 0.09f, 0.96f), enamel, collider: true);
        foreach (float x in new[] { -1.12f, 0.00f, 1.12f })
            Box(counter, "Cabinet pull", new Vector3(x, 0.77f, -0.44f), new Vector3(0.32f, 0.045f, 0.04f), chrome);

        // The sink is recessed into the counter instead of floating above it.
        Box(counter, "Inset sink", new Vector3(-0.83f, 1.054f, -0.02f),
            new Vector3(0.84f, 0.025f, 0.63f), steel);
        Box(counter, "Sink bowl", new Vector3(-0.83f, 1.073f, -0.02f),
            new Vector3(0.68f, 0.014f, 0.48f), dark);
        // Each Pipe call takes two end points in the counter's space. The faucet rises 0.42 at the
        // counter's back edge, then runs 0.28 forward at that height so its spout ends just behind
        // the sink's centre.
        Pipe(counter, new Vector3(-0.83f, 1.00f, 0.30f), new Vector3(-0.83f, 1.42f, 0.30f), 0.027f, chrome);
        Pipe(counter, new Vector3(-0.83f, 1.42f, 0.30f), new Vector3(-0.83f, 1.42f, 0.02f), 0.027f, chrome);

        // The group's y of 1.05 puts the machine's base just on the countertop's 1.045 surface.
        var coffee = Group(counter, "Coffee machine", new Vector3(0.90f, 1.05f, 0f));
        Box(coffee, "Espresso body", new Vector3(0f, 0.38f, 0.08f), new Vector3(0.61f, 0.76f, 0.44f), red, collider: true);
        Box(coffee, "Drip tray", new Vector3(0f, 0.055f, -0.20f), new Vector3(0.60f, 0.07f, 0.26f), chrome);
        Box(coffee, "Brew head", new Vector3(0f, 0.49f, -0.18f), new Vector3(0.40f, 0.13f, 0.24f), steel);
        BuildCoffeeCup(coffee, counter);
        // The interaction box sits in front of the espresso body, and it carries a Polish and an
        // English prompt string.
        Control(Facility.Coffee, coffee, new Vector3(0f, 0.43f, -0.20f), new Vector3(0.67f, 0.75f, 0.36f),
            "Przyspiesz swój trening\nEspresso · 2 BM · 4 sekundy na serię",
            "Speed up your workout\nEspresso · 2 BM · 4 seconds per set");
        GalleyFinish(table, counter);
        CoffeePoster();

        var fridge = Fixture("Refrigerator", -4.94f, 13.32f, 0f);
        Box(fridge, "Fridge back", new Vector3(0f, 0.98f, 0.40f), new Vector3(1.08f, 1.96f, 0.13f), enamel, collider: true);
        foreach (float x in new[] { -0.51f, 0.51f })
            Box(fridge, "Liner", new Vector3(x, 0.98f, 0f), new Vector3(0.07f, 1.95f, 0.84f), enamel, collider: true);
        // Five shelves run from 0.09 to 1.90, and the cans at y 0.70 stand between the second and
        // third shelves.
        foreach (float y in new[] { 0.09f, 0.52f, 0.99f, 1.46f, 1.90f })
            Box(fridge, "Shelf", new Vector3(0f, y, 0f), new Vector3(1.04f, 0.07f, 0.84f), enamel, collider: true);
        foreach (float x in new[] { -0.28f, 0f, 0.28f })
            Primitive(fridge, "Chilled can", PrimitiveType.Cylinder, new Vector3(x, 0.70f, -0.16f), new Vector3(0.15f, 0.13f, 0.15f), zonePaint[2]);

        // The group's origin is the fridge's left front edge. The door box is offset 0.55 to the
        // right, so rotating the group about Y in TickLounge swings the door around that edge, and
        // the handle at 0.97 ends up on the far side from the hinge.
        fridgeDoor = Group(fridge, "Hinged door", new Vector3(-0.55f, 0f, -0.46f));
        Box(fridgeDoor, "Door", new Vector3(0.55f, 0.98f, 0f), new Vector3(1.09f, 1.95f, 0.09f), enamel, collider: true);
        Box(fridgeDoor, "Handle", new Vector3(0.97f, 1.12f, -0.08f), new Vector3(0.07f, 0.48f, 0.09f), steel);
        // The control is parented to the fridge fixture rather than the hinged group, so it stays
        // in place while the door swings.
        Control(Facility.Fridge, fridge, new Vector3(0f, 0.99f, -0.53f), new Vector3(1.10f, 1.76f, 0.22f),
            "Otwórz / zamknij lodówkę", "Open / close fridge");

        var listening = Fixture("Music terminal", 0.53f, 12.9f, 0f);
        Box(listening, "Writing desk", new Vector3(0f, 0.94f, 0.04f),
            new Vector3(1.53f, 0.085f, 0.89f), maple, collider: true);
        foreach (float x in new[] { -0.67f, 0.67f })
            Box(listening, "Desk pedestal", new Vector3(x, 0.46f, 0.04f), new Vector3(0.08f, 0.92f, 0.75f), steel, collider: true);
        // One desktop computer is the terminal. The tower stands under the
        // writing desk and the monitor sits on the top.
        Box(listening, "PC tower", new Vector3(0.44f, 0.41f, -0.04f), new Vector3(0.35f, 0.75f, 0.64f), enamel, collider: true);
        // Four slats sit 0.05 apart from y 0.28 to 0.43, at z −0.367, just in front of the tower's
        // face at −0.36 (−0.04 − 0.32).
        for (int i = 0; i < 4; i++)
            Box(listening, "Intake", new Vector3(0.44f, 0.28f + i * 0.05f, -0.367f), new Vector3(0.24f, 0.018f, 0.014f), dark);
        Box(listening, "Floppy drive", new Vector3(0.44f, 0.64f, -0.368f), new Vector3(0.24f, 0.055f, 0.015f), rubber);
        Box(listening, "Power LED", new Vector3(0.55f, 0.50f, -0.369f), new Vector3(0.025f, 0.024f, 0.018f), amber);
        Box(listening, "Monitor foot", new Vector3(-0.13f, 1.01f, 0.17f), new Vector3(0.44f, 0.06f, 0.32f), rubber);
        Box(listening, "Monitor swivel", new Vector3(-0.13f, 1.12f, 0.16f), new Vector3(0.15f, 0.20f, 0.12f), steel);
        Box(listening, "CRT rear housing", new Vector3(-0.13f, 1.50f, 0.26f), new Vector3(0.72f, 0.52f, 0.48f), enamel);
        Box(listening, "CRT bezel", new Vector3(-0.13f, 1.48f, 0.043f), new Vector3(0.92f, 0.66f, 0.18f), enamel);
        Box(listening, "Phosphor display", new Vector3(-0.13f, 1.50f, -0.062f), new Vector3(0.75f, 0.47f, 0.038f), rubber);
        // The fascia is the whole interface: a tuner dial with a pointer,
        // track flags and the current track, all inside the glass.
        var display = Group(listening, "Radio display", new Vector3(-0.13f, 1.50f, -0.045f));
        // The background rectangle, 0.736 by 0.456, is just under the 0.75 by 0.47 phosphor box,
        // so the art stays inside the glass.
        var fascia = new ScreenArt();
        fascia.Rect(0f, 0f, 0.736f, 0.456f, Pixel.Night, 0.021f);
        fascia.Rect(-0.212f, 0.011f, 0.267f, 0.321f, Pixel.Plum, 0.035f);
        // Four concentric arcs have radii 0.105, 0.089, 0.073 and 0.057, alternating gold on even
        // rings and mist on odd ones.
        for (int i = 0; i < 4; i++)
            fascia.Arc(-0.211f, 0.014f, 0.105f - i * 0.016f, -35f, 299f, 0.005f,
                       i % 2 == 0 ? Pixel.Gold : Pixel.Mist, 37);
        fascia.Rect(-0.211f, 0.014f, 0.023f, 0.023f, Pixel.Chalk);
        fascia.Line(-0.202f, 0.009f, -0.123f, 0.122f, 0.009f, Pixel.Violet);
        // One slot is drawn per title, 0.173 apart from x −0.259. TickLounge moves trackMarker by
        // the same spacing, so the violet flag drawn at x 0 in the marker's space covers the
        // current slot. For example, track 2 sits at −0.259 + 2 × 0.173 = 0.087.
        for (int i = 0; i < GymMusic.Titles.Length; i++)
            fascia.Rect(-0.259f + i * 0.173f, -0.185f, 0.153f, 0.017f, Pixel.Rule);
        MountArt(display, "Radio dial", fascia, 0.042f);
        // Starts at zero, and it is placed on a slot only when TickLounge sees displayedTrack
        // differ from plugin.Track.
        trackMarker = Group(display, "Track marker", Vector3.zero);
        var flag = new ScreenArt();
        flag.Rect(0f, -0.185f, 0.153f, 0.017f, Pixel.Violet);
        MountArt(trackMarker, "Selected track", flag, 0.045f);
        DisplayLabel(display, "Radio station", 0.142f, 0.119f, 0.389f, 0.096f, 0.76f, Pixel.Violet, "QUOTA FM", true);
        // Created empty, and it is filled only by TickLounge's track-change branch, as is
        // trackNumber.
        trackScreen = DisplayLabel(display, "Now playing", 0.142f, 0.003f, 0.389f, 0.121f, 0.72f, Pixel.Chalk, "", true);
        trackScreen.enableWordWrapping = true;
        trackNumber = DisplayLabel(display, "Track number", 0.142f, -0.113f, 0.389f, 0.060f, 0.48f, Pixel.Mist, "", false);
        Box(listening, "Keyboard", new Vector3(-0.15f, 1.008f, -0.235f), new Vector3(0.86f, 0.058f, 0.26f), enamel);
        // This gives 3 rows of 12 keys at a pitch of 0.064, from x −0.52 to 0.184. The rows sit at
        // z −0.167, −0.216 and −0.265, and the space bar goes below them at −0.315.
        for (int row = 0; row < 3; row++)
            for (int i = 0; i < 12; i++)
                Box(listening, "Keycap", new Vector3(-0.52f + i * 0.064f, 1.05f, -0.167f - row * 0.049f),
                    new Vector3(0.051f, 0.022f, 0.036f), rubber);
        Box(listening, "Space bar", new Vector3(-0.17f, 1.05f, -0.315f), new Vector3(0.35f, 0.021f, 0.04f), rubber);
        Primitive(listening, "Mouse", PrimitiveType.Sphere, new Vector3(0.46f, 1.03f, -0.22f), new Vector3(0.13f, 0.086f, 0.19f), enamel);
        Pipe(listening, new Vector3(0.46f, 1.03f, -0.14f), new Vector3(0.42f, 1.031f, 0.05f), 0.008f, dark);
        Control(Facility.Stereo, listening, new Vector3(-0.13f, 1.36f, -0.19f), new Vector3(0.99f, 0.80f, 0.25f),
            "Następny utwór", "Play next track");
        // A separate volume panel held by a steel bracket.
        var volume = Group(listening, "Radio volume", new Vector3(0.56f, 1.41f, -0.13f));
        Box(listening, "Volume panel bracket", new Vector3(0.39f, 1.40f, -0.02f), new Vector3(0.32f, 0.09f, 0.20f), steel);
        Box(volume, "Control panel", Vector3.zero, new Vector3(0.35f, 0.54f, 0.09f), rubber);
        volumeScreen = DisplayLabel(volume, "Volume", 0f, 0f, 0.33f, 0.12f, 0.72f, Pixel.Chalk, "", true);
        volumeScreen.alignment = TextAlignmentOptions.Center;
        // Each press changes the volume by 10 points in either direction, and TickLounge shows the
        // result as a percentage.
        AddVolumeButton(volume, 10);
        AddVolumeButton(volume, -10);
    }

    /// <summary>
    /// Only the sign of delta matters for layout. A positive delta gets the top slot (y 0.166), a
    /// plus label and the "turn up" prompt. Zero or a negative delta gets the bottom slot (−0.166)
    /// and the minus label. The delta value itself is captured by the listener and passed to
    /// AdjustRadioVolume.
    /// </summary>
    private void AddVolumeButton(Transform panel, int delta)
    {
        float y = delta > 0 ? 0.166f : -0.166f;
        DisplayLabel(panel, delta > 0 ? "Plus" : "Minus", 0f, y, 0.29f, 0.14f,
                     1f, Pixel.Violet, delta > 0 ? "+" : "−", true)
            .alignment = TextAlignmentOptions.Center;
        // At z −0.079 the button box lies in front of the panel's front face at −0.045, so it is
        // hit before the panel.
        var button = TerminalControl(panel, delta > 0 ? "Volume up" : "Volume down",
            new Vector3(0f, y, -0.079f), new Vector3(0.34f, 0.17f, 0.063f),
            delta > 0 ? "Głośniej dla załogi" : "Ciszej dla załogi",
            delta > 0 ? "Turn up crew radio" : "Turn down crew radio");
        // The lambda captures this button's own delta. The Unity null test on p comes first, and
        // presses by anyone other than the local player, or before the plugin is Ready, do nothing
        // on this machine.
        button.onInteract.AddListener(p =>
        {
            // The knob belongs to whoever is at this console, not the host.
            if (p && p == GymPlugin.LocalPlayer && plugin.Ready) plugin.AdjustRadioVolume(delta);
        });
    }
    private void GalleyFinish(Transform table, Transform counter)
    {
        // A single jade material is shared by the backsplash, the upper cabinets and both skirting
        // runs.
        var tileMat = Mat(new Color(0.19f, 0.38f, 0.35f), 0.06f, 0.51f);
        // Jade tiles run the length of the wall above the counter,
        // broken into courses.
        Box(counter, "Tiled backsplash", new Vector3(0f, 1.48f, 0.475f),
            new Vector3(3.43f, 0.86f, 0.035f), tileMat);
        // Three courses sit at y 1.18, 1.47 and 1.76, with joints 0.48 apart. Odd courses shift
        // 0.24 to stagger the tiles. On course 1 the seventh joint would land at 1.69, so the x <
        // 1.67 test drops it and that course gets six joints. The course lines at y + 0.14 (1.32,
        // 1.61 and 1.90) stay inside the backsplash's 1.05 to 1.91 span.
        for (int course = 0; course < 3; course++)
        {
            float y = 1.18f + 0.29f * course;
            for (int joint = 0; joint < 7; joint++)
            {
                float x = -1.43f + 0.48f * joint + 0.24f * (course % 2);
                if (x < 1.67f) Box(counter, "Tile joint", new Vector3(x, y, 0.449f),
                                   new Vector3(0.012f, 0.28f, 0.006f), steel);
            }
            Box(counter, "Tile course", new Vector3(0f, y + 0.14f, 0.449f),
                new Vector3(3.41f, 0.013f, 0.006f), steel);
        }

        // The two cabinets span x −1.5175 to −0.2025. The lamp below them (−1.405 to −0.195, at y
        // 2.06) sits just under the cabinets' bottom edge at 2.08.
        foreach (float x in new[] { -1.19f, -0.53f })
        {
            Box(counter, "Upper cabinet", new Vector3(x, 2.47f, 0.24f), new Vector3(0.655f, 0.78f, 0.44f), tileMat);
            Box(counter, "Cupboard latch", new Vector3(x + 0.20f, 2.23f, 0.001f), new Vector3(0.13f, 0.025f, 0.037f), chrome);
        }
        Box(counter, "Under cabinet lamp", new Vector3(-0.80f, 2.06f, 0.21f),
            new Vector3(1.21f, 0.036f, 0.105f), porcelain);

        // The mug's origin is the tabletop surface at 0.93 (0.87 + 0.06). The three pipes form a
        // squared handle that goes out, down and back on the +x side.
        var mug = Group(table, "Enamel mug", new Vector3(0.30f, 0.93f, 0.16f));
        Primitive(mug, "Cup", PrimitiveType.Cylinder, new Vector3(0f, 0.076f, 0f), new Vector3(0.15f, 0.075f, 0.15f), enamel);
        Primitive(mug, "Coffee", PrimitiveType.Cylinder, new Vector3(0f, 0.151f, 0f), new Vector3(0.123f, 0.002f, 0.123f), dark);
        Pipe(mug, new Vector3(0.061f, 0.118f, 0f), new Vector3(0.104f, 0.118f, 0f), 0.012f, enamel);
        Pipe(mug, new Vector3(0.104f, 0.118f, 0f), new Vector3(0.104f, 0.054f, 0f), 0.012f, enamel);
        Pipe(mug, new Vector3(0.104f, 0.054f, 0f), new Vector3(0.061f, 0.054f, 0f), 0.012f, enamel);

        // As with the poster, Part takes a centre and then a size in hall coordinates. The first
        // run lies along the x = −5.7 wall for 6.95, and the second lies along the z = 13.86 wall
        // for 7.30.
        Part("Galley skirting", -5.7f, 0.15f, 10.52f, 0.06f, 0.30f, 6.95f, tileMat);
        Part("Galley skirting", -2.01f, 0.15f, 13.86f, 7.30f, 0.30f, 0.06f, tileMat);
        Part("Sink rubber runner", -2.47f, 0.008f, 12.49f, 3.00f, 0.014f, 0.63f, rubber);
    }

    private void CoffeePoster()
    {
        // The texts sit at local z −0.033, just in front of the frame's 0.0275 half-depth, and
        // they repeat the coffee control's prompt.
        var frame = Part("Company coffee advertisement", -1.66f, 2.48f, 13.87f,
                         2.30f, 1.58f, 0.055f, dark);
        // Placed in hall space at x −2.69, inside the frame's left edge at −2.81, and at z 13.83,
        // in front of the frame's face at 13.8425.
        Box(hall, "Poster stripe", new Vector3(-2.69f, 2.48f, 13.83f),
            new Vector3(0.075f, 1.46f, 0.02f), amber);
        Text(frame, plugin.T("Przyspiesz swój trening", "Speed up your workout"),
             new Vector3(0f, 0.49f, -0.033f), 0.20f, new Color(1f, 0.65f, 0.23f), false, 1.91f);
        Text(frame, "ESPRESSO   /   2 BM", new Vector3(0f, 0.13f, -0.033f), 0.15f, Color.white, false, 1.88f);
        Text(frame, plugin.T("4 sekundy na serię", "4 seconds per set"),
             new Vector3(0f, -0.23f, -0.033f), 0.14f, Color.white, false, 1.94f);
    }

    private void Plant(float x, float z)
    {
        var plant = Fixture("Quayside fern", x, z, 0f);
        Primitive(plant, "Planter", PrimitiveType.Cylinder, new Vector3(0f, 0.25f, 0f),
                  new Vector3(0.48f, 0.25f, 0.48f), red, collider: true);
        // Headings step 2.4 radians, which gives nine distinct directions around the pot. The
        // radius cycles through 0.12, 0.155 and 0.19, and the height through 0.68, 0.77 and 0.86.
        for (int i = 0; i < 9; i++)
        {
            float angle = i * 2.4f;
            float radius = 0.12f + 0.035f * (i % 3);
            var blade = Primitive(plant, "Frond", PrimitiveType.Sphere, new Vector3(
                Mathf.Sin(angle) * radius, 0.68f + (i % 3) * 0.09f, Mathf.Cos(angle) * radius),
                new Vector3(0.12f, 0.65f, 0.075f), leaf);
            // The 34° tilt is applied first and the yaw second. Because the position uses sin for
            // x and cos for z, matching Unity's yaw, each frond leans outward along its own
            // heading.
            blade.localRotation = Quaternion.Euler(0f, angle * Mathf.Rad2Deg, 0f) * Quaternion.Euler(34f, 0f, 0f);
        }
    }
    /// <summary>
    /// Text is rewritten only when the cached value changes, while the interactable flags and the
    /// door rotation are updated every frame.
    /// </summary>
    private void TickLounge(double now, float dt)
    {
        UpdateStatTerminal();
        if (displayedVolume != plugin.RadioVolumePercent)
        {
            displayedVolume = plugin.RadioVolumePercent;
            volumeScreen.text = displayedVolume + "%";
        }
        foreach (var control in amenities)
            if (control) control.interactable = plugin.Ready;
        // The door turns at 155 degrees per second toward 96° when open or 0° when shut, so a full
        // swing takes about 0.62 s.
        fridgeDoor.localRotation = Quaternion.RotateTowards(fridgeDoor.localRotation,
            Quaternion.Euler(0f, plugin.Fridge ? 96f : 0f, 0f), dt * 155f);
        if (displayedTrack != plugin.Track)
        {
            displayedTrack = plugin.Track;
            // plugin.Track must be a valid index into GymMusic.Titles, or this line throws.
            trackScreen.text = GymMusic.Titles[displayedTrack];
            // The display counts from one with two digits, so for example index 2 of 7 titles
            // shows "03 / 07".
            trackNumber.text = (displayedTrack + 1).ToString("00") + " / " + GymMusic.Titles.Length.ToString("00");
            trackMarker.localPosition = new Vector3(-0.259f + displayedTrack * 0.173f, 0f, 0f);
        }
        UpdateShower(now);
        UpdateBasin(now);
        UpdateBathroomAudio(now);
        UpdateCup(now);
    }

    // The mirror is a real perspective mirror by reflection, confined to its
    // glass. A camera mirrored behind the glass uses an off-centre frustum.
    private void BuildMirror()
    {
        // The backing is 0.12 larger than the glass on each axis, leaving a dark border behind the
        // chrome frame.
        var mount = Fixture("Full length mirror", 12.54f, 0f, -90f);
        Box(mount, "Mirror backing", new Vector3(0f, 1.48f, 0f), new Vector3(MirrorWidth + 0.12f, MirrorHeight + 0.12f, 0.07f), dark);
        foreach (int side in new[] { -1, 1 })
        {
            // For side = −1 and +1, the 0.048 bars are centred 0.024 beyond each glass edge, so
            // they frame the glass without covering it.
            Box(mount, "Mirror upright", new Vector3(side * (MirrorWidth / 2f + 0.024f), 1.48f, 0.044f),
                new Vector3(0.048f, MirrorHeight + 0.10f, 0.048f), chrome);
            Box(mount, "Mirror edge", new Vector3(0f, 1.48f + side * (MirrorHeight / 2f + 0.024f), 0.044f),
                new Vector3(MirrorWidth, 0.048f, 0.048f), chrome);
        }
        Box(mount, "Mirror light", new Vector3(0f, 2.77f, 0.08f), new Vector3(MirrorWidth - 0.08f, 0.048f, 0.043f), porcelain);
        // A light just in front of the mirror, above head height.
        AddLight(new Vector3(11.95f, 2.58f, 0f), 2700f, 6f, true, null, 135f);
        glass = Group(mount, "Silvered glass", new Vector3(0f, 1.48f, 0.055f));
        // A quad whose UVs map the whole reflection texture.
        const float halfWidth = 1.62f, halfHeight = 1.265f;
        var mesh = new Mesh { name = "Mirror face" };
        mesh.vertices = new[] { new Vector3(-halfWidth, -halfHeight), new Vector3(halfWidth, -halfHeight), new Vector3(halfWidth, halfHeight), new Vector3(-halfWidth, halfHeight) };
        // The winding makes the front face point toward the glass's +z side, which is the side
        // UpdateMirror requires the eye to be on. Each UV corner follows its vertex, so the whole
        // texture covers the quad.
        mesh.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
        mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        temporaryMeshes.Add(mesh);
        glass.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        var material = Mat(new Color(0.69f, 0.76f, 0.78f), 1f, 1f);
        // With HDRP/Unlit the reflection is shown unlit through its colour map. If the shader is
        // missing, the texture goes into _BaseColorMap on the original material, as chosen again
        // on the SetTexture line.
        var screenShader = Shader.Find("HDRP/Unlit");
        if (screenShader)
        {
            material.shader = screenShader;
            material.SetColor("_UnlitColor", Color.white);
            material.EnableKeyword("_UNLIT_COLOR_MAP");
        }
        var surface = glass.gameObject.AddComponent<MeshRenderer>();
        surface.sharedMaterial = material;
        surface.shadowCastingMode = ShadowCastingMode.Off;
        // The texture's 640:500 ratio (1.28) matches the quad's 3.24 by 2.53 (about 1.2806), so
        // the reflection is not stretched. It has a 24-bit depth buffer.
        reflection = new RenderTexture(640, 500, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB)
        {
            name = "Company Gym mirror",
            filterMode = FilterMode.Bilinear,
            wrapMode = TextureWrapMode.Clamp
        };
        reflection.Create();
        material.SetTexture(screenShader ? "_UnlitColorMap" : "_BaseColorMap", reflection);
        var cameraObject = Group(mount, "Mirror camera", Vector3.zero).gameObject;
        mirrorCamera = cameraObject.AddComponent<Camera>();
        // Starts disabled. Only UpdateMirror turns it on, and then only on refresh frames.
        mirrorCamera.enabled = false;
        mirrorCamera.targetTexture = reflection;
        mirrorCamera.depth = -80;
        mirrorCamera.useOcclusionCulling = false;
        mirrorCamera.allowHDR = true;
        mirrorCamera.allowMSAA = false;
        // The reflection is rendered without antialiasing.
        HDAdditionalCameraData mirrorData = cameraObject.GetComponent<HDAdditionalCameraData>() ?? cameraObject.AddComponent<HDAdditionalCameraData>();
        mirrorData.antialiasing = HDAdditionalCameraData.AntialiasingMode.None;
        // These handlers stay registered until ClearMirror removes them.
        RenderPipelineManager.beginCameraRendering += BeginMirror;
        RenderPipelineManager.endCameraRendering += EndMirror;
    }

    internal void UpdateMirror(PlayerControllerB player)
    {
        if (!mirrorCamera) return;
        // Without an active gameplay camera there is nothing to reflect.
        Camera primary = player ? player.gameplayCamera : null;
        if (!primary || !primary.isActiveAndEnabled) { mirrorCamera.enabled = false; return; }
        // Working in the glass's local space makes the reflection a simple negation of z.
        Vector3 eye = glass.InverseTransformPoint(primary.transform.position);
        // Reflect only a real player in front of the glass, aimed at it and near
        // enough that they can actually see their own body.
        if (eye.z <= 0.08f || eye.sqrMagnitude > 100f ||
            Vector3.Dot(primary.transform.forward, glass.position - primary.transform.position) < -0.1f)
        { mirrorCamera.enabled = false; return; }
        // Redraw the reflection at most 24 times a second.
        if (Time.unscaledTime < nextReflection)
        {
            // Between refreshes the camera only renders on the frame it was enabled.
            if (reflectionFrame != Time.frameCount) mirrorCamera.enabled = false;
            return;
        }
        // The unscaled time is used, so time scaling does not change the 24 Hz refresh.
        nextReflection = Time.unscaledTime + 1f / 24f;
        reflectionFrame = Time.frameCount;
        // The camera is placed at the eye mirrored through the glass plane, but it keeps the
        // glass's rotation, so it looks along +z back into the room.
        mirrorCamera.transform.SetPositionAndRotation(glass.TransformPoint(
            new Vector3(eye.x, eye.y, -eye.z)), glass.rotation);
        const float halfWidth = 1.62f, halfHeight = 1.265f;
        // The near plane sits 0.045 past the glass on the room side, which clips the wall and
        // backing behind the mirror. The glass extents are measured at distance eye.z, so they are
        // scaled by near/eye.z to give frustum bounds at the near plane. For an eye at (0.3, 0.2,
        // 1.5), near is 1.545, scale is 1.03, and left/right come to −1.9776 and 1.3596.
        float near = eye.z + 0.045f;
        float scale = near / eye.z;
        mirrorCamera.nearClipPlane = near;
        mirrorCamera.farClipPlane = near + 45f;
        mirrorCamera.projectionMatrix = Matrix4x4.Frustum(
            (-halfWidth - eye.x) * scale, (halfWidth - eye.x) * scale,
            (-halfHeight - eye.y) * scale, (halfHeight - eye.y) * scale,
            near, near + 45f);
        // Include the layer of the player's body model.
        int bodyMask = player.thisPlayerModel ? 1 << player.thisPlayerModel.gameObject.layer : 0;
        // Pick a layer the player's camera does not draw, so a body moved there
        // shows only in the mirror.
        if (reflectionLayer < 0 || (primary.cullingMask & (1 << reflectionLayer)) != 0)
        {
            // If no layer from 31 down to 8 is both undrawn by the player's camera and not in
            // mirrorHiddenLayers, the body's own layer, or 0, is kept.
            reflectionLayer = player.thisPlayerModel ? player.thisPlayerModel.gameObject.layer : 0;
            for (int layer = 31; layer >= 8; layer--)
                if ((primary.cullingMask & (1 << layer)) == 0 && (mirrorHiddenLayers & (1 << layer)) == 0)
                { reflectionLayer = layer; break; }
        }
        // In C# & binds tighter than |, so hidden layers are removed from the player's mask plus
        // the body layer first, and then the reflection layer bit is added.
        mirrorCamera.cullingMask = (primary.cullingMask | bodyMask) & ~mirrorHiddenLayers | (1 << reflectionLayer);
        mirrorCamera.enabled = true;
    }

    /// <summary>
    /// Runs for every camera in the pipeline but acts only for the mirror camera. It relies on
    /// reflectionLayer having been set by UpdateMirror, which is the only place the camera gets
    /// enabled.
    /// </summary>
    private void BeginMirror(ScriptableRenderContext context, Camera camera)
    {
        if (camera != mirrorCamera) return;
        PlayerControllerB player = GymPlugin.LocalPlayer;
        if (!player || player.isPlayerDead || !player.thisPlayerModel) return;
        SkinnedMeshRenderer body = player.thisPlayerModel;
        // A hidden, shadow-only or culled body is moved onto the reflection
        // layer and fully drawn for this render only.
        if (!body.enabled || body.shadowCastingMode == ShadowCastingMode.ShadowsOnly ||
            (camera.cullingMask & (1 << body.gameObject.layer)) == 0)
        {
            // The original state is saved so that EndMirror can put the body back exactly. The
            // body is left untouched when it is already fully visible to the mirror.
            mirrorBody = body;
            wasBodyEnabled = body.enabled;
            oldShadows = body.shadowCastingMode;
            oldBodyLayer = body.gameObject.layer;
            body.gameObject.layer = reflectionLayer;
            body.enabled = true;
            body.shadowCastingMode = ShadowCastingMode.On;
        }
        // Remove the floating arms too; otherwise a bodyless pair of hands
        // shows in the reflection.
        SkinnedMeshRenderer arms = player.thisPlayerModelArms;
        if (arms && arms.enabled)
        {
            mirrorArms = arms;
            arms.enabled = false;
        }
    }

    private void EndMirror(ScriptableRenderContext context, Camera camera)
    {
        // Pairs with BeginMirror, so each change made to the body lasts only for the mirror's own
        // render.
        if (camera == mirrorCamera) RestoreMirrorBody();
    }

    /// <summary>
    /// The arms are always re-enabled, because BeginMirror captures them only when they were
    /// enabled. Clearing both references makes a second call do nothing.
    /// </summary>
    private void RestoreMirrorBody()
    {
        if (mirrorBody)
        {
            mirrorBody.enabled = wasBodyEnabled;
            mirrorBody.shadowCastingMode = oldShadows;
            mirrorBody.gameObject.layer = oldBodyLayer;
        }
        if (mirrorArms) mirrorArms.enabled = true;
        mirrorBody = null;
        mirrorArms = null;
    }

    private void ClearMirror()
    {
        // Unhooking comes first so no later render can move the body again. The following restore
        // then undoes any swap still in place.
        RenderPipelineManager.beginCameraRendering -= BeginMirror;
        RenderPipelineManager.endCameraRendering -= EndMirror;
        RestoreMirrorBody();
        if (mirrorCamera)
        {
            mirrorCamera.enabled = false;
            // The target is detached before the texture is released and destroyed.
            mirrorCamera.targetTexture = null;
        }
        if (reflection)
        {
            reflection.Release();
            Object.Destroy(reflection);
        }
    }
    /// <summary>
    /// True when the root lies within sqrt(0.02), about 0.141 m, of DefaultPosition.
    /// </summary>
    private bool IsHarbourSite() =>
        (Root.transform.position - DefaultPosition).sqrMagnitude < 0.02f;
}
