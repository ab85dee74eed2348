/*
 * Builds two pieces of the gym hall and keeps them updated: a personal stats terminal and a
 * working toilet. It also writes the localized poster text for each bay and cuts hall meshes
 * against a fixed deck rectangle. The terminal has two screens, a welcome screen and a record
 * screen, built once; only the record screen's labels and meters change afterwards.
 * UpdateStatTerminal polls and closes that screen, and RefreshStats fills it in only when cached
 * values change. The toilet's geometry comes from revolved profiles. Its sound follows the
 * plugin's shared visit and flush times, seeking into clips so late starts stay in step.
 * TrimWetSurface clips each triangle against the rectangle's four sides and keeps only the parts
 * lying outside it.
 */
using GameNetcodeStuff;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace CompanyGym
{
    internal sealed partial class GymWorld : IDisposable
    {
        private string PosterInstructions(int bay)
        {
            // The bay's perk is the type of the machine in its first column; every machine in a
            // bay is expected to share that type.
            GymPerk type = GymRules.Types[GymRules.Bays[bay, 0]];
            switch (type)
            {
                case GymPerk.Strongman:
                    return plugin.T("Przytrzymaj przycisk upuszczania i puść, by rzucić złomem.\n" +
                        "Tabela podaje orientacyjny zasięg przy pełnym zamachu.\n" +
                        "Odległość rzutu zależy od wagi przedmiotu.\n" +
                        "Ciężar mniej spowalnia chód i mniej męczy w sprincie.",
                        "Hold Drop, then release to throw scrap.\n" +
                        "The table shows approximate ranges at full charge.\n" +
                        "Throw distance depends on the item's weight.\n" +
                        "Heavy loads slow your walk less and cost less stamina to sprint.");
                case GymPerk.Runner:
                    return string.Format(plugin.T(
                        "Po pół sekundy sprintu w przód wciśnij {0}.\n" +
                        "Wślizgiem miniesz potwora lub unikniesz ognia wieżyczki.\n" +
                        "Wybuchy nadal ranią. Kolejny wślizg po {1} s.",
                        "Sprint forward for half a second, then press {0}.\n" +
                        "Slide past a monster or through turret fire. Explosions still\n" +
                        "hurt. Your slide recharges in {1} s."), PosterButton(
                        plugin.SlideKey.Value, plugin.SlideButton.Value),
                        GymBonus.SlideCooldown);
                case GymPerk.Distance:
                    return string.Format(plugin.T(
                        "W marszu odzyskujesz staminę tak szybko jak na postoju.\n" +
                        "To samo dotyczy osób idących do 4 m za tobą.\n" +
                        "Marsz włącza się sam, gdy wyczerpiesz staminę.\n" +
                        "Skok lub sprint kończy marsz. Odnowienie po {0} s.",
                        "During a march, walking restores stamina as fast as resting.\n" +
                        "Crew walking within 4 m behind you recover just as fast.\n" +
                        "The march starts automatically when your stamina runs out.\n" +
                        "Jumping or sprinting ends it. Cooldown: {0} s."),
                        GymBonus.MarchCooldown);
                case GymPerk.Agile:
                    return string.Format(plugin.T(
                        "Podciąganie — skocz w stronę krawędzi z wolną ręką.\n" +
                        "Przytrzymaj skok, by podciągnąć się w 3 sekundy.\n" +
                        "Lina — od poziomu 1 masz jedną. Stań u góry twarzą do krawędzi.\n" +
                        "{0} — zaczep linę lub zwiń ją przy dowolnym końcu.",
                        "Mantle — jump toward a ledge with a hand free.\n" +
                        "Hold Jump to pull yourself up in 3 seconds.\n" +
                        "Rope — you get one at level 1. Face the edge from above.\n" +
                        "Press {0} to rig the rope or pack it at either end."),
                        PosterButton(plugin.RopeKey.Value, plugin.RopeButton.Value));
            }
            // Any value that is not one of the four perks gets an empty poster.
            return "";
        }

        private string PosterButton(Key key, GamepadButton button)
        {
            // Only the right stick gets a localized name; every other pad button uses its enum
            // name.
            string pad = button == GamepadButton.RightStick
                ? plugin.T("prawy drążek", "right stick") : button.ToString();
            // With no keyboard key bound, only the pad control is shown. Otherwise, in English,
            // LeftAlt with RightStick gives "Left Alt / right stick".
            if (key == Key.None) return pad;
            string keyName = key == Key.LeftAlt ? plugin.T("lewy Alt", "Left Alt") : key.ToString();
            return keyName + " / " + pad;
        }

        // ------------------------------------------------------------------
        // Individual terminal: interact once for a monitor, again for a body report.
        private void BuildPersonalStatTerminal()
        {
            // The two numbers place the fixture and -90 turns it. Every element below is parented
            // to the monitor, so the monitor's local coordinates are screen coordinates.
            Transform terminal = Fixture("Personal stats terminal", 1.68f, 11.22f, -90f);
            Transform monitor = Monitor(terminal, "Monitor", Vector3.up * 1.63f, 2.15f, 1.39f, amber);
            ScreenArt face = new ScreenArt();
            face.Rect(0, 0, 2.078f, 1.302f, Pixel.Night, 0);
            face.Rect(0, 0.505f, 2.016f, 0.246f, Pixel.Aqua, 0.107f);
            face.Rect(-0.858f, 0.505f, 0.21f, 0.16f, Pixel.Night, 0.03f);
            face.Icon(2, -0.858f, 0.505f, 0.081f, Pixel.Aqua);
            // Three parallel slanted strokes 0.061 apart decorate the title bar's right end.
            for (int w = 0; w < 3; w++) face.Line(
                0.715f + w * 0.061f, 0.437f,
                0.793f + w * 0.061f, 0.574f, 0.024f, Pixel.Teal);
            MountArt(monitor, "Console face", face, 0.0565f, true);
            terminalTitle = DisplayLabel(monitor, "Title", -0.025f, 0.508f,
                1.39f, 0.183f, 1.42f, Pixel.Night, plugin.T("TWOJE STATYSTYKI", "YOUR STATS"), true, true);

            // The welcome and record groups share the monitor's origin; only one of them is active
            // at a time.
            statsIdle = Group(monitor, "Welcome", Vector3.zero);
            ScreenArt welcome = new ScreenArt();
            welcome.Rect(0, -0.082f, 1.96f, 0.789f, Pixel.Panel, 0.095f);
            for (int s = 0; s < 4; s++)
            {
                // The four symbols are centred 0.493 apart: x = -0.745, -0.252, 0.241 and 0.734.
                float x = -0.745f + s * 0.493f;
                welcome.Rect(x, 0.099f, 0.436f, 0.294f, Shade(s), 0.043f);
                welcome.Icon(s, x, 0.099f, 0.127f, Bright(s));
            }
            welcome.Line(-0.91f, -0.300f, 0.89f, -0.300f, 0.008f, Pixel.Rule);
            MountArt(statsIdle, "Build symbols", welcome, 0.059f, true);
            DisplayLabel(statsIdle, "Prompt", 0, -0.185f, 1.80f, 0.160f, 1.11f, Pixel.Chalk,
                plugin.T("Sprawdź wyniki treningu", "View your training record"), true, true);
            DisplayLabel(statsIdle, "Open record", 0, -0.378f, 1.80f, 0.100f, 0.78f, Pixel.Aqua,
                plugin.T("[E]  Otwórz profil", "[E]  Open profile"), false, true);

            statsDetails = Group(monitor, "Personal record", Vector3.zero);
            ScreenArt record = new ScreenArt();
            record.Rect(-0.325f, 0.194f, 1.32f, 0.319f, Pixel.Panel, 0.050f);
            record.Rect(0.670f, 0.194f, 0.63f, 0.319f, Pixel.Teal, 0.050f);
            record.Rect(0.664f, 0.068f, 0.510f, 0.017f, Pixel.Rule, 0);
            record.Rect(-0.626f, 0.077f, 0.580f, 0.024f, Pixel.Rule, 0);
            record.Rect(-0.425f, -0.305f, 1.12f, 0.635f, Pixel.Panel, 0.040f);
            record.Rect(0.575f, -0.305f, 0.82f, 0.635f, Pixel.Panel, 0.040f);
            record.Rect(-0.425f, -0.059f, 1.08f, 0.116f, Pixel.Tile, 0.027f);
            record.Rect(0.575f, -0.059f, 0.78f, 0.116f, Pixel.Tile, 0.027f);
            MountArt(statsDetails, "Profile instruments", record, 0.059f, true);
            // Each meter starts at the left end of its rule rectangle. The health rule is centred
            // at 0.664 with width 0.510, so its left edge is 0.664 - 0.255 = 0.409. The build rule
            // gives -0.626 - 0.290 = -0.916 the same way.
            healthFill = Meter(statsDetails, "Health bar", 0.409f, 0.068f, 0.510f, 0.017f, Pixel.Aqua, 0.062f);
            rankFill = Meter(statsDetails, "Build progress", -0.916f, 0.077f, 0.580f, 0.024f, Pixel.Lime, 0.062f);
            statsSummary = DisplayLabel(statsDetails, "Progress", -0.325f, 0.245f, 1.20f, 0.154f, 1.10f, Pixel.Chalk, "", true, true);
            statsTripsLeft = DisplayLabel(statsDetails, "Trips left", -0.325f, 0.139f, 1.20f, 0.083f, 0.72f, Pixel.Mist, "", false, true);
            statsHealth = DisplayLabel(statsDetails, "Health", 0.670f, 0.207f, 0.55f, 0.145f, 1.03f, Pixel.Chalk, "", true, true);
            DisplayLabel(statsDetails, "Bonuses heading", -0.425f, -0.059f, 0.99f, 0.095f, 0.83f, Pixel.Aqua,
                plugin.T("EFEKTY SYLWETKI", "BUILD EFFECTS"), true, true);
            DisplayLabel(statsDetails, "Machines heading", 0.575f, -0.059f, 0.69f, 0.095f, 0.83f, Pixel.Aqua,
                plugin.T("MASZYNY", "MACHINES"), true, true);
            statsBonuses = DisplayLabel(statsDetails, "Active bonuses", -0.425f, -0.376f, 1.01f, 0.465f, 0.83f, Pixel.Chalk, "", false, true);
            statsMachines = DisplayLabel(statsDetails, "Machine checklist", 0.575f, -0.376f, 0.73f, 0.465f, 0.82f, Pixel.Chalk, "", false, true);
            // Both lists are multi-line, so they are anchored top-left instead of centred.
            statsMachines.alignment = statsBonuses.alignment = TextAlignmentOptions.TopLeft;
            // The record screen starts hidden, so the welcome screen shows until the player
            // interacts.
            statsDetails.gameObject.SetActive(false);

            // The read surface is hidden geometry; the face above changes only when the
            // personal record does.
            GameObject readControl = Group(monitor, "Read stats", Vector3.forward * 0.1f).gameObject;
            // The interact system picks up the control by layer and tag together; a trigger
            // collider the size of the screen catches the look ray.
            readControl.layer = LayerMask.NameToLayer("InteractableObject");
            readControl.tag = "InteractTrigger";
            BoxCollider readCollider = readControl.AddComponent<BoxCollider>();
            readCollider.isTrigger = true;
            readCollider.size = new Vector3(2.1f, 1.33f, 0.06f);
            statsButton = readControl.AddComponent<InteractTrigger>();
            statsButton.twoHandedItemAllowed = true;
            // A 0.4 s cooldown keeps a single press from opening and then at once closing the
            // screen.
            statsButton.interactCooldown = true;
            statsButton.cooldownTime = 0.4f;
            StartMatchLever lever = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            // The hover icon is copied from the ship lever's trigger only when that lever and its
            // trigger exist; otherwise it stays unset.
            if (lever && lever.triggerScript)
                statsButton.hoverIcon = lever.triggerScript.hoverIcon;
            statsButton.hoverTip = plugin.T("Twoje statystyki", "Your stats") + " [E]";
            statsButton.onInteract = new InteractEvent();
            statsButton.onInteract.AddListener(player =>
            {
                // Only the local, living player can toggle, and only once the plugin is ready.
                // Open is requested only when neither the report nor the record is showing, so a
                // second press closes whichever is up.
                if (player && player == GymPlugin.LocalPlayer && plugin.Ready && !player.isPlayerDead)
                    ShowStats(!ReadingReport && !statsDetails.gameObject.activeSelf, player);
            });
            BuildReportControls(monitor);
        }

        private void ShowStats(bool open, PlayerControllerB player)
        {
            // Any open body report is closed first, so the report and the record never show
            // together.
            CloseReport();
            statsIdle.gameObject.SetActive(!open);
            statsDetails.gameObject.SetActive(open);
            statsButton.hoverTip = (open ? plugin.T("Zamknij", "Close") :
                plugin.T("Twoje statystyki", "Your stats")) + " [E]";
            if (open)
            {
                // Resetting the cached mask makes RefreshStats rebuild the bonus and machine rows
                // on opening instead of skipping them as unchanged.
                statsMask = -1;
                RefreshStats(player);
            }
        }

        private void UpdateStatTerminal()
        {
            // Interactability is refreshed every frame, before the early return, so the controls
            // grey out whenever the plugin is not ready.
            statsButton.interactable = plugin.Ready;
            reportKeys[0].interactable = plugin.Ready;
            if (!statsDetails.gameObject.activeSelf && !ReadingReport) return;
            PlayerControllerB player = GymPlugin.LocalPlayer;
            // 12.25 is 3.5 squared, so the screen closes once the player is more than 3.5 m from
            // the control. ShowStats(false, …) does not read the player, so a null player is fine
            // here.
            if (!plugin.Ready || !player || player.isPlayerDead || !player.isPlayerControlled ||
                (player.transform.position - statsButton.transform.position).sqrMagnitude > 12.25f)
            {
                ShowStats(false, player);
                return;
            }
            // While the record is open it is polled at most every 0.25 s; polling pauses while the
            // report is shown.
            if (!ReadingReport && Time.unscaledTime >= nextStatsRead) RefreshStats(player);
        }

        private void RefreshStats(PlayerControllerB player)
        {
            // The next poll time is set before the early return, so an unchanged poll still waits
            // a full 0.25 s.
            nextStatsRead = Time.unscaledTime + 0.25f;
            ulong id = player.actualClientId;
            int mask = plugin.CompletedOf(id);
            int trips = plugin.TripsOf(id);
            int hp = player.health;
            int maxHp = GymTrainingPatches.LocalMaxHealth(player);
            // The cached mask, trips and health values let an unchanged poll skip all text writes.
            if (mask == statsMask && trips == statsTrips && hp == statsHp && maxHp == statsMaxHp) return;
            // The bonus and machine rows depend on the completion mask and are rebuilt only when
            // it changes. The summary, trips and health lines are rewritten on any change.
            bool rows = mask != statsMask;
            statsMask = mask; statsTrips = trips; statsHp = hp; statsMaxHp = maxHp;

            GymPerk perk = plugin.PerkOf(id);
            int level = plugin.LevelOf(id);
            statsSummary.text = GymRules.TypeName(perk, plugin.Polish) + "  " + level + "/" + GymRules.MaxLevel;
            statsTripsLeft.text = plugin.T("Pozostałe wyprawy: ", "Expeditions left: ") + trips;
            statsHealth.text = "HP   " + hp + " / " + maxHp;
            // The ratio is clamped to a divisor of at least 1, so a max of 0 gives no division by
            // zero. For example, 75 of 100 HP fills the bar to 0.75.
            FillMeter(healthFill, (float)hp / Mathf.Max(1, maxHp));
            FillMeter(rankFill, level / (float)GymRules.MaxLevel);
            if (!rows) return;
            // A perk that is not one of the bay types means no build yet, so placeholders replace
            // both lists.
            if (!GymRules.IsType(perk))
            {
                statsBonuses.text = plugin.T("Brak aktywnych premii", "No active bonuses");
                statsMachines.text = plugin.T("Ukończ pierwsze\nćwiczenie.", "Finish your first\nworkout.");
                return;
            }

            // The perk's offset from Strongman is the bay index into BayStats and GymRules.Bays.
            int type = (int)perk - (int)GymPerk.Strongman;
            StringBuilder bonuses = new StringBuilder();
            foreach (StatRow row in BayStats[type])
            {
                // The newline goes before every row except the first, so the text has no trailing
                // blank line.
                if (bonuses.Length > 0) bonuses.Append('\n');
                bonuses.Append(row.Value(level, plugin.Polish)).Append("  ").Append(row.Name(plugin.Polish));
            }
            statsBonuses.text = bonuses.ToString();

            string[] names = plugin.Polish ? GymRules.NamesPl : GymRules.NamesEn;
            string[] lines = new string[3];
            for (int c = 0; c < lines.Length; ++c)
            {
                // Each bay has three machine columns, and each column holds the bit that machine
                // sets in the completion mask.
                int bit = GymRules.Bays[type, c];
                // Shift binds tighter than &, so this tests one bit. With mask 0b10000, bit 4 is
                // ticked and bit 3 is not.
                lines[c] = ((mask & 1 << bit) != 0) ? "[x]  " + names[bit] : "[ ]  " + names[bit];
            }
            statsMachines.text = string.Join("\n", lines);
        }

        private void BuildToilet()
        {
            Transform toilet = Fixture("WC", 2.82f, 13.1f, 180f);
            // The toilet transform is registered as the Toilet facility's anchor; the interaction
            // control below is built on the same transform.
            anchors[(int)Facility.Toilet] = toilet;
            Material porcelain = Mat(new Color(0.83f, 0.84f, 0.78f), 0, 0.74f);
            Material rim = Mat(new Color(0.22f, 0.28f, 0.26f), 0, 0.55f);
            // Close-coupled cistern and porcelain front; the wider closed lid makes it
            // immediately legible from the hall and along the WC corridor.
            Box(toilet, "Porcelain cistern", new Vector3(0, 0.91f, -0.34f),
                new Vector3(0.57f, 0.49f, 0.255f), porcelain, true);
            Box(toilet, "Cistern lid", new Vector3(0, 1.17f, -0.34f),
                new Vector3(0.60f, 0.050f, 0.28f), enamel, false);
            Box(toilet, "Flush handle", new Vector3(0.19f, 0.997f, -0.34f + 0.156f),
                new Vector3(0.106f, 0.042f, 0.045f), chrome, false);
            // The chrome pipe runs from the floor at the back up to the cistern.
            Pipe(toilet, new Vector3(-0.19f, 0.22f, -0.66f), new Vector3(-0.19f, 0.710f, -0.42f),
                0.024f, chrome, false);

            // A deliberately dense elongated close-coupled bowl, not a low Nintendo silhouette.
            BowlSurface(toilet, "Porcelain foot and bowl", porcelain, new[]
            {
                new Vector3(0.190f, 0.018f, 0.250f), new Vector3(0.185f, 0.085f, 0.236f),
                new Vector3(0.140f, 0.190f, 0.180f), new Vector3(0.222f, 0.274f, 0.297f),
                new Vector3(0.302f, 0.404f, 0.392f), new Vector3(0.309f, 0.493f, 0.400f),
                new Vector3(0.290f, 0.520f, 0.385f), new Vector3(0.234f, 0.512f, 0.327f),
                new Vector3(0.215f, 0.445f, 0.302f), new Vector3(0.138f, 0.332f, 0.190f),
                new Vector3(0.045f, 0.305f, 0.064f)
            });
            BowlSurface(toilet, "Oval seat ring", rim, new[]
            {
                new Vector3(0.255f, 0.523f, 0.338f), new Vector3(0.303f, 0.533f, 0.392f),
                new Vector3(0.306f, 0.556f, 0.395f), new Vector3(0.291f, 0.574f, 0.379f),
                new Vector3(0.234f, 0.574f, 0.314f), new Vector3(0.218f, 0.555f, 0.303f),
                new Vector3(0.227f, 0.533f, 0.312f)
            });
            Primitive(toilet, "Bowl water", PrimitiveType.Cube, new Vector3(0, 0.360f, 0.035f),
                new Vector3(0.327f, 0.005f, 0.445f), Mat(new Color(0.27f, 0.50f, 0.48f), 0.1f, 0.9f), false);
            Transform lid = Primitive(toilet, "Raised seat lid", PrimitiveType.Cube,
                new Vector3(0, 0.770f, -0.229f), new Vector3(0.550f, 0.019f, 0.530f), porcelain, false);
            // Tilting the lid -82 degrees about x stands it nearly upright against the cistern.
            lid.localRotation = Quaternion.Euler(-82, 0, 0);
            // One short chrome cylinder at each side, x = -0.16 and 0.16, forms a hinge under the
            // raised lid.
            foreach (float side in new[] { -0.16f, 0.16f })
                Pipe(toilet, new Vector3(side - 0.04f, 0.547f, -0.220f),
                    new Vector3(side + 0.04f, 0.547f, -0.220f), 0.035f, chrome, false);

            // The sanitary ware is solid.
            GameObject wcCollision = Group(toilet, "WC collision",
                new Vector3(0, 0.2820f, 0.011f)).gameObject;
            // The revolved bowl mesh has no collider, so this one box on the Room layer makes the
            // whole fixture solid.
            wcCollision.layer = LayerMask.NameToLayer("Room");
            BoxCollider bowlSolid = wcCollision.AddComponent<BoxCollider>();
            bowlSolid.size = new Vector3(0.490f, 0.550f, 0.590f);
            // The interaction volume sits above the bowl and carries the Polish and English
            // prompts.
            Control(Facility.Toilet, toilet, new Vector3(0, 0.730f, 0.12f),
                new Vector3(0.68f, 0.84f, 0.66f), "Skorzystaj z WC", "Use toilet");
            // Activity and flush noise use two separate sources so both can play at once.
            toiletSound = BathroomSource(toilet, "Bathroom activity", 0.82f);
            flushSound = BathroomSource(toilet, "Flush", 0.84f);
        }

        // Revolves a profile around the vertical axis into an oval surface.
        private void BowlSurface(Transform parent, string name, Material finish, Vector3[] profile)
        {
            // Each profile point becomes a ring of 48 vertices. Each pair of neighbouring rings
            // adds 48 quads of 6 indices, so 11 points give 528 vertices and 2880 indices.
            Vector3[] vertices = new Vector3[profile.Length * 48];
            int[] triangles = new int[(profile.Length - 1) * 48 * 6];
            for (int i = 0; i < profile.Length; ++i)
            {
                for (int j = 0; j < 48; ++j)
                {
                    // The angle steps 7.5 degrees per vertex, and the cos/sin pair traces an
                    // ellipse with radii p.x and p.z. The 0.035 z offset centres it where the bowl
                    // water sits.
                    float angle = j * Mathf.PI * 2 / 48;
                    Vector3 p = profile[i];
                    int vertex = i * 48 + j;
                    vertices[vertex] = new Vector3(p.x * Mathf.Cos(angle), p.y,
                        0.035f + p.z * Mathf.Sin(angle));
                    // The last ring only receives triangles from the ring below it, so it writes
                    // none. That is what lets t = vertex * 6 fill the index array exactly.
                    if (i == profile.Length - 1) continue;
                    // The modulo wraps vertex 47 back to vertex 0, closing the band; the ends of
                    // the surface are left open.
                    int next = i * 48 + (j + 1) % 48, t = vertex * 6;
                    triangles[t] = vertex;
                    triangles[t + 1] = vertex + 48;
                    triangles[t + 2] = next;
                    triangles[t + 3] = next;
                    triangles[t + 4] = vertex + 48;
                    triangles[t + 5] = next + 48;
                }
            }
            Mesh mesh = new Mesh { name = name, vertices = vertices, triangles = triangles };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            // The mesh is recorded in temporaryMeshes alongside the trimmed meshes built below.
            temporaryMeshes.Add(mesh);
            GameObject piece = Group(parent, name, Vector3.zero).gameObject;
            // This piece has no collider; its layer only sets how it is grouped for rendering and
            // raycasts.
            piece.layer = LayerMask.NameToLayer("Room");
            piece.AddComponent<MeshFilter>().sharedMesh = mesh;
            piece.AddComponent<MeshRenderer>().sharedMaterial = finish;
        }

        private AudioSource BathroomSource(Transform wc, string name, float volume)
        {
            AudioSource source = Group(wc, name, new Vector3(0, 0.53f, 0)).gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            // Fully 3D sound falls off linearly from full volume at 2.6 m to silence at 9 m.
            // Doppler is off so moving players hear no pitch shift.
            source.spatialBlend = 1;
            source.volume = volume;
            source.priority = 72;
            source.minDistance = 2.6f;
            source.maxDistance = 9;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.dopplerLevel = 0;
            return source;
        }

        private void UpdateBathroomAudio(double now)
        {
            // An occupant of ulong.MaxValue means the stall is empty. Both an empty stall and a
            // departure stop the loop and reset lastVisit, so the next visit starts its clip
            // again.
            if (plugin.Occupant(Facility.Toilet) == ulong.MaxValue || plugin.ToiletLeaving != 0)
            {
                if (toiletSound.isPlaying) toiletSound.Stop();
                lastVisit = -1;
            }
            else if (lastVisit != plugin.ToiletStarted &&
                     now >= plugin.ToiletStarted + GymPlugin.ToiletTransition)
            {
                lastVisit = plugin.ToiletStarted;
                // Both sources borrow the music source's mixer group, so they follow its volume
                // setting.
                toiletSound.outputAudioMixerGroup = Music.Source.outputAudioMixerGroup;
                toiletSound.clip = BathroomClip(plugin.LongVisit ? 1 : 0);
                toiletSound.loop = false;
                // Seeking by time since the transition ended keeps clients in step. A client
                // reaching this at now = start + transition + 2 starts the clip 2 s in, and skips
                // it if the clip has already ended.
                float elapsed = Mathf.Max(0,
                    (float)(now - lastVisit - GymPlugin.ToiletTransition));
                if (elapsed < toiletSound.clip.length)
                {
                    toiletSound.time = elapsed;
                    toiletSound.Play();
                }
            }
            // LastFlush is a shared time; playedFlush marks it handled even when it is too late to
            // play, so each flush is considered once.
            if (plugin.LastFlush > playedFlush && now >= plugin.LastFlush)
            {
                playedFlush = plugin.LastFlush;
                AudioClip clip = BathroomClip(2);
                if (now - playedFlush < clip.length)
                {
                    flushSound.outputAudioMixerGroup = Music.Source.outputAudioMixerGroup;
                    flushSound.clip = clip;
                    flushSound.time = (float)(now - playedFlush);
                    flushSound.Play();
                }
            }
        }

        /// <summary>
        /// Kinds are 0 water stream, 1 plops and 2 flush. Each clip loads on first use and is then
        /// reused from bathroomClips.
        /// </summary>
        private AudioClip BathroomClip(int kind)
        {
            if (bathroomClips[kind]) return bathroomClips[kind];
            string[] files = { "Stream", "Plops", "Flush" };
            string[] names = { "Water stream", "Toilet plops", "Cistern flush" };
            return bathroomClips[kind] = GymAudio.Load(files[kind], names[kind]);
        }

        private void DisposeBathroomAudio()
        {
            // Sources are stopped and runtime clips destroyed, including the tap and wash clips
            // from the washroom code.
            if (tapSound) tapSound.Stop();
            if (washClip) UnityEngine.Object.Destroy(washClip);
            if (cupBreakClip) UnityEngine.Object.Destroy(cupBreakClip);
            if (toiletSound) toiletSound.Stop();
            if (flushSound) flushSound.Stop();
            foreach (AudioClip clip in bathroomClips)
                if (clip) UnityEngine.Object.Destroy(clip);
        }

        /// <summary>
        /// Gives the signed distance inside the deck rectangle x in [-14.25, 14.25], z in [-8.5,
        /// 8.5]. It is positive inside, zero on the edge and negative outside. Edges 0 to 3 are the
        /// -x, +x, -z and +z sides; for example, x = -15 gives -0.75 on edge 0.
        /// </summary>
        private static float Margin(Vector3 p, int edge)
        {
            switch (edge)
            {
                case 0: return 14.25f + p.x;
                case 1: return 14.25f - p.x;
                case 2: return 8.5f + p.z;
                default: return 8.5f - p.z;
            }
        }

        /// <summary>
        /// Clips a polygon against one deck edge. Vertices keep their order, so both outputs stay
        /// polygons, and vertices exactly on the edge count as inside.
        /// </summary>
        private static void SplitSurface(List<SurfaceVertex> polygon, int edge,
            List<SurfaceVertex> inside, List<SurfaceVertex> outside)
        {
            inside.Clear(); outside.Clear();
            // Starting from the last vertex makes the first step test the closing edge, last to
            // first.
            SurfaceVertex old = polygon[polygon.Count - 1];
            float oldDistance = Margin(old.Deck, edge);
            foreach (SurfaceVertex current in polygon)
            {
                float d = Margin(current.Deck, edge);
                // When a side of the polygon crosses the edge, a new vertex goes into both halves.
                // oldDistance / (oldDistance - d) is the fraction along old to current where the
                // margin reaches zero; for example, 0.5 and -1.5 give 0.25.
                if ((d < 0) != oldDistance < 0)
                {
                    SurfaceVertex edgeVertex = SurfaceVertex.Between(old, current,
                        oldDistance / (oldDistance - d));
                    inside.Add(edgeVertex); outside.Add(edgeVertex);
                }
                (d < 0 ? outside : inside).Add(current);
                old = current; oldDistance = d;
            }
        }

        private void TrimWetSurface(MeshFilter filter)
        {
            Mesh source = filter.sharedMesh;
            // Meshes that cannot be read from script are copied into a readable mesh, which the
            // finally block destroys.
            Mesh read = source.isReadable ? source : GymMeshReadback.Read(source, null, null, null);
            try
            {
                Vector3[] vertices = read.vertices;
                Vector3[] normals = read.normals;
                Vector4[] tangents = read.tangents;
                Vector2[] uv = read.uv, uv2 = read.uv2;
                Color[] colors = read.colors;
                SurfaceVertex[] all = new SurfaceVertex[vertices.Length];
                // Compute the map-local deck position from the renderer itself.
                Matrix4x4 mapFromLocal = hall.worldToLocalMatrix * filter.transform.localToWorldMatrix;
                for (int i = 0; i < all.Length; ++i)
                    all[i] = new SurfaceVertex
                    {
                        Point = vertices[i], Deck = mapFromLocal.MultiplyPoint3x4(vertices[i]),
                        Normal = normals.Length != 0 ? normals[i] : Vector3.up,
                        Tangent = tangents.Length != 0 ? tangents[i] : Vector4.zero,
                        UV = uv.Length != 0 ? uv[i] : Vector2.zero,
                        UV2 = uv2.Length != 0 ? uv2[i] : Vector2.zero,
                        Tint = colors.Length != 0 ? colors[i] : Color.white
                    };
                Mesh mesh = new Mesh
                {
                    name = "CompanyGym dry pier / " + source.name, indexFormat = IndexFormat.UInt32
                };
                temporaryMeshes.Add(mesh);
                List<SurfaceVertex> final = new List<SurfaceVertex>();
                List<int>[] segments = new List<int>[read.subMeshCount];
                List<SurfaceVertex> polygon = new List<SurfaceVertex>(8);
                List<SurfaceVertex> inside = new List<SurfaceVertex>(8);
                List<SurfaceVertex> outside = new List<SurfaceVertex>(8);
                for (int segment = 0; segment < segments.Length; ++segment)
                {
                    int[] triangles = read.GetTriangles(segment);
                    segments[segment] = new List<int>();
                    for (int t = 0; t < triangles.Length; t += 3)
                    {
                        polygon.Clear();
                        polygon.Add(all[triangles[t]]); polygon.Add(all[triangles[t + 1]]);
                        polygon.Add(all[triangles[t + 2]]);
                        // The triangle is clipped against each side in turn. Whatever lies outside
                        // a side is kept, and only the inside remainder goes on to the next side.
                        // Nothing is emitted twice, and whatever lies inside all four sides is
                        // dropped.
                        for (int edge = 0; edge < 4 && polygon.Count >= 3; ++edge)
                        {
                            SplitSurface(polygon, edge, inside, outside);
                            if (outside.Count >= 3)
                            {
                                int first = final.Count;
                                final.AddRange(outside);
                                // A convex piece of n vertices is fanned from its first vertex
                                // into n - 2 triangles.
                                for (int k = 1; k < outside.Count - 1; ++k)
                                {
                                    segments[segment].Add(first);
                                    segments[segment].Add(first + k);
                                    segments[segment].Add(first + k + 1);
                                }
                            }
                            // The inside remainder becomes the polygon for the next side, and the
                            // old list is reused as scratch.
                            List<SurfaceVertex> swap = polygon; polygon = inside; inside = swap;
                        }
                    }
                }
                mesh.SetVertices(final.ConvertAll(v => v.Point));
                if (normals.Length != 0) mesh.SetNormals(final.ConvertAll(v => v.Normal));
                if (tangents.Length != 0) mesh.SetTangents(final.ConvertAll(v => v.Tangent));
                if (colors.Length != 0) mesh.SetColors(final.ConvertAll(v => v.Tint));
                if (uv.Length != 0) mesh.SetUVs(0, final.ConvertAll(v => v.UV));
                if (uv2.Length != 0) mesh.SetUVs(1, final.ConvertAll(v => v.UV2));
                mesh.subMeshCount = segments.Length;
                // Bounds are skipped for each submesh and computed once after all of them are set.
                for (int i = 0; i < segments.Length; ++i) mesh.SetTriangles(segments[i], i, false);
                mesh.RecalculateBounds();
                // The source mesh is stored against its filter before the filter switches to the
                // trimmed mesh.
                originalMeshes[filter] = source;
                filter.sharedMesh = mesh;
            }
            finally
            {
                // Only the readback copy is destroyed; the source mesh stays referenced in
                // originalMeshes.
                if (read != source) UnityEngine.Object.Destroy(read);
            }
        }
    }
}
