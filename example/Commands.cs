// The example's commands, one per line: what a player does, and `show` for what a player sees.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Galtavo.Economy;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Example
{
    public partial class Host
    {
        public const string Usage = "commands: land company | land moon NAME | leave | endday | wait SECONDS | goto TEXT | goto X Y Z | face DEGREES [PITCH] | interact [TEXT]"
            + " | press KEY | hold KEY | release KEY | button GAMEPADBUTTON | walk FORWARD RIGHT SECONDS [sprint] [KEY@SECONDS...] | jump | grab ITEM [WEIGHT] | take ITEM | use | drop | die"
            + " | credit BM | save | resetsave | show [body] | quit";
        /// <summary>
        /// Reflection handle on the controller's private `cameraUp` field. `Approach` writes a
        /// computed pitch into it together with the camera's local rotation.
        /// </summary>
        static readonly FieldInfo CameraPitch = typeof(GameNetcodeStuff.PlayerControllerB).GetField("cameraUp", BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>
        /// The loaded level's scene, or default when the ship is in orbit. `IsValid()` on it is the
        /// "landed" test used by `land`, `leave`, `endday` and `show`.
        /// </summary>
        Scene level;
        /// <summary>
        /// The text that follows the gym's placement message in the plug-in's log, or null. It is
        /// cleared on every landing and unloading, so it only ever describes the current level.
        /// </summary>
        string placed;

        /// <summary>
        /// Gets every plug-in log line through `ManualLogSource.Sink`. On a placement line it keeps
        /// everything after the first occurrence of the 22-character prefix, which is the offset
        /// added to `IndexOf`.
        /// </summary>
        void Logged(string line)
        {
            if (line.Contains("Company Gym placed at ")) placed = line.Substring(line.IndexOf("Company Gym placed at ") + 22);
        }

        // Runs one command line; false on quit.
        public bool Run(string commandLine)
        {
            // A `#` starts a comment that runs to the end of the line, so no argument, not even a
            // `goto` text, can contain `#`.
            int hash = commandLine.IndexOf('#');
            string line = (hash >= 0 ? commandLine.Substring(0, hash) : commandLine).Trim();
            if (line.Length == 0) return true;
            Print("> " + line);
            // A null separator array splits on any whitespace, and `RemoveEmptyEntries` merges
            // runs of it. `line` is non-empty and trimmed here, so `words[0]` always exists.
            var words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // `rest` rejoins the arguments with single spaces, so `goto   Start   lever` searches
            // for "Start lever". Only the verb is lower-cased.
            string verb = words[0].ToLowerInvariant(), rest = string.Join(" ", words.Skip(1));
            var a = words.Skip(1).ToArray();
            try
            {
                // `Multiplayer` is tried first. When it returns true the verb counts as handled
                // and the switch below is skipped.
                if (!Multiplayer(verb, a))
                {
                    switch (verb)
                    {
                        // `land company` passes null, which `Land` turns into the Company level.
                        // `land moon NAME` passes the joined name. An empty name or any other
                        // first word throws `FormatException`, and a missing argument throws
                        // `IndexOutOfRangeException`; both end in the usage text.
                        case "land": Land(a[0] == "company" ? null : a[0] == "moon" ? string.Join(" ", a.Skip(1)) is { Length: > 0 } moon ? moon : throw new FormatException() : throw new FormatException()); break;
                        case "leave": Leave(); break;
                        // If the ship is landed it leaves first, so the new day always starts from
                        // orbit.
                        case "endday": if (level.IsValid()) Leave(); Round.ShipInOrbit(); Frames(5); Print("Day " + Round.daysPlayed + " begins in orbit."); break;
                        // Seconds become whole frames of `Step`, for example `wait 1.5` gives 1.5
                        // / 0.02 = 75 frames. Values under half a frame give 0 frames.
                        case "wait": Frames(Mathf.RoundToInt(Number(a[0]) / Step)); break;
                        case "goto": Goto(a, rest); break;
                        case "face": Face(Number(a[0]), a.Length > 1 ? Number(a[1]) : 0); break;
                        case "interact": Interact(rest); break;
                        case "press": Keyboard.current.Tap(KeyOf(a[0])); Frames(2); break;
                        // `hold` leaves the key down across later commands until a matching
                        // `release`.
                        case "hold": Keyboard.current.Press(KeyOf(a[0])); Frames(1); break;
                        case "release": Keyboard.current.Release(KeyOf(a[0])); Frames(1); break;
                        case "button": Button(a[0]); break;
                        case "walk": Walk(Number(a[0]), Number(a[1]), Number(a[2]), a.Length > 3 && a[3] == "sprint", a.Skip(3).Where(w => w.Contains('@'))); break;
                        case "jump": Jump(); break;
                        case "grab": Grab(a[0], a.Length > 1 ? Number(a[1]) : 1); break;
                        case "take": Take(rest); break;
                        case "use": Use(); break;
                        case "drop": Drop(); break;
                        case "die": Player.KillPlayer(Vector3.zero, true, CauseOfDeath.Unknown); Frames(5); Print(Player.isPlayerDead ? "You died." : "Still alive."); break;
                        case "credit":
                            // The amount goes through `decimal` before scaling, so `credit 12.34`
                            // credits 1234 cents. `Math.Round` on a decimal rounds halves to even.
                            CrewWallet.Credit(Player, (long)Math.Round((decimal)Number(a[0]) * 100));
                            Frames(2);
                            Print("Wallet: " + Money(CrewWallet.Balance(Player)) + " BM.");
                            break;
                        case "save": GameNetworkManager.Instance.SaveGame(); Frames(1); Print("Saved " + SaveFile + "."); break;
                        case "resetsave": GameNetworkManager.Instance.ResetSavedGameValues(); Frames(1); Print("Reset " + SaveFile + "."); break;
                        case "show": if (rest == "body") ShowBody(); else Show(); break;
                        case "quit": return false;
                        default: Print(Usage); break;
                    }
                }
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is KeyNotFoundException)
            {
                // Parse errors and missing arguments only print the usage and keep the session
                // running. Every other exception propagates to the caller.
                Print(Usage);
            }
            output.Flush();
            return true;
        }

        /// <summary>
        /// Invariant culture makes `1.5` parse the same under any system locale.
        /// `NumberStyles.Float` accepts a sign and an exponent but not thousands separators.
        /// </summary>
        static float Number(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        /// <summary>
        /// Decimal division keeps cents exact: 1234 gives "12.34" and -5 gives "-0.05".
        /// </summary>
        static string Money(long cents) => (cents / 100m).ToString("0.00", CultureInfo.InvariantCulture);
        static string F(float v) => v.ToString("0.00", CultureInfo.InvariantCulture);

        /// <summary>
        /// A lone digit is renamed, so `3` becomes `Digit3` and is never read as the enum value 3.
        /// `Enum.TryParse` also accepts other numeric strings, so `IsDefined` rejects undefined
        /// numbers. `Key.None` is refused, and the name match ignores case.
        /// </summary>
        static Key KeyOf(string name) =>
            Enum.TryParse(name.Length == 1 && char.IsDigit(name[0]) ? "Digit" + name : name, true, out Key k) && k != Key.None && Enum.IsDefined(k) ? k : throw new FormatException();

        void Land(string moon)
        {
            if (level.IsValid()) { Print("Already landed on " + Round.currentLevel.PlanetName + "; leave first."); return; }
            // The Company level uses `CompanyScene` and has no time of day. A moon's name doubles
            // as its scene name.
            LoadLevel(moon == null ? new SelectableLevel { name = "Company", sceneName = CompanyScene, PlanetName = "Company", planetHasTime = false }
                : new SelectableLevel { name = moon, sceneName = moon, PlanetName = moon });
            // 50 frames are one game second, time for the additive load to finish and the plug-in
            // to react before the report.
            Frames(50);
            Print("Landed on " + landing.PlanetName + ".");
            if (moon == null && placed == null) Print("No gym yet: its spot is not level and free (the plug-in retries every 0.25 s).");
        }

        // The ship leaves with everyone aboard and goes back to orbit; the level's scene is unloaded.
        void Leave()
        {
            if (!level.IsValid()) { Print("Not landed."); return; }
            // The ship departs first and is given 5 frames before the scene goes away beneath it.
            Round.ShipLeave();
            Frames(5);
            UnloadLevel();
            // The round flags are reset only after unloading, so the next `land` sees the ship in
            // its orbit phase.
            Round.shipHasLanded = Round.shipIsLeaving = false; Round.inShipPhase = true;
            Frames(2);
            Print("The ship left " + landing.PlanetName + ".");
        }

        // The ship sets down: the level's scene is loaded (and built as it loads).
        void LoadLevel(SelectableLevel where)
        {
            // `landing` is set before anything else and outlives the scene, so `Leave` and `show`
            // can still name the planet.
            landing = where;
            // Clearing `placed` makes a missing placement message on this level read as "not
            // placed" rather than as the last level's spot.
            placed = null;
            Round.Land(landing);
            // `Additive` keeps the ship, round and players, which live outside the level scene,
            // loaded.
            SceneManager.LoadScene(landing.sceneName, LoadSceneMode.Additive);
            level = SceneManager.GetSceneByName(landing.sceneName);
        }

        // The level's scene is unloaded; a dead player, or one left outside the ship, is back at its spawn aboard.
        void UnloadLevel()
        {
            // The spawn comes from the local client's slot, so host and clients each return to
            // their own place.
            Vector3 spawn = SpawnOf(SlotOf(Network.LocalClientId));
            if (Player.isPlayerDead) Player.Revive(spawn);
            else if (!Round.shipBounds.bounds.Contains(Player.transform.position + Vector3.up)) Player.TeleportPlayer(spawn);
            SceneManager.UnloadSceneAsync(level);
            // `level` is cleared at once, without waiting for the asynchronous unload, so every
            // following command treats the ship as in orbit.
            level = default; placed = null;
        }

        /// <summary>
        /// A case-insensitive substring search over the trigger's name and both tips; null strings
        /// are skipped.
        /// </summary>
        static bool Matches(InteractTrigger t, string text) =>
            new[] { t.name, t.hoverTip, t.disabledHoverTip }.Any(s => s != null && s.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0);

        /// <summary>
        /// Shows the tip the player would see: the hover tip when interactable, otherwise the
        /// disabled one, cleaned of markup.
        /// </summary>
        static string Tip(InteractTrigger t) => Clean(t.interactable ? t.hoverTip : t.disabledHoverTip);

        // goto X Y Z, or in front of the nearest trigger matching TEXT, at reach, facing it so the crosshair is on it.
        void Goto(string[] a, string text)
        {
            // Only exactly three numbers mean coordinates. `goto Door 2` or `goto 1 2` search for
            // text instead.
            if (a.Length == 3 && a.All(s => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _)))
            {
                Player.TeleportPlayer(new Vector3(Number(a[0]), Number(a[1]), Number(a[2])));
                Frames(2);
                Print("At " + Player.transform.position.ToString("F2") + ".");
                return;
            }
            if (text.Length == 0) throw new FormatException();
            // Only triggers with an enabled collider qualify. They are sorted nearest first by
            // squared distance, which sorts the same way as distance.
            var found = Object.FindObjectsOfType<InteractTrigger>().Where(t => Matches(t, text) && t.GetComponent<Collider>() is Collider c && c.enabled)
                .OrderBy(t => (t.transform.position - Player.transform.position).sqrMagnitude).ToList();
            if (found.Count == 0) { Print("No interact trigger matches \"" + text + "\"."); return; }
            // Each match is tried in order of distance until one has a reachable standing spot.
            foreach (var t in found)
                if (Approach(t))
                {
                    Frames(2);
                    // After two frames the game's own crosshair check decides whether the approach
                    // really aims at the trigger.
                    var ahead = Player.TriggerAhead();
                    Print(ahead == t ? "At " + t.name + ": " + Tip(t) : "Near " + t.name + ", but the crosshair is on " + (ahead ? ahead.name : "nothing") + ".");
                    return;
                }
            Print("No place to stand in reach of " + found[0].name + ".");
        }

        bool Approach(InteractTrigger trigger)
        {
            var collider = trigger.GetComponent<Collider>();
            // `start` is the player's bearing from the target, so the first probe on each ring
            // lies on the player's side.
            Vector3 target = collider.bounds.center, from = Player.transform.position - target;
            int interactable = 1 << LayerMask.NameToLayer("InteractableObject");
            // Standing surfaces exclude interactables, players and layer 2, Unity's built-in
            // Ignore Raycast layer.
            int solid = ~(interactable | 1 << LayerMask.NameToLayer("Player") | 1 << 2);
            float eye = Player.gameplayCamera.transform.localPosition.y, start = Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg;
            // Rings at 1.1, 1.6 and 2.1 m are tried in turn, and the first ring with any valid
            // spot wins.
            foreach (float distance in new[] { 1.1f, 1.6f, 2.1f })
            {
                Vector3 best = default; float bestY = float.MaxValue;
                // 16 probes 22.5° apart cover the full circle around the target.
                for (int k = 0; k < 16; k++)
                {
                    float angle = (start + k * 22.5f) * Mathf.Deg2Rad;
                    Vector3 probe = target + new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle)) * distance;
                    // The floor is found by a 4 m ray cast down from 1 m above the probe. Its
                    // normal must have y ≥ 0.85, a slope of about 32° or less.
                    if (!Physics.Raycast(probe + Vector3.up, Vector3.down, out var floor, 4, solid, QueryTriggerInteraction.Ignore) || floor.normal.y < .85f) continue;
                    Vector3 feet = floor.point, head = feet + Vector3.up * eye;
                    // The capsule's bottom sphere sits 0.05 m above the floor and its top at 2.35
                    // m, with a 0.4 m radius. Any solid inside it rejects the spot.
                    if (Physics.CheckCapsule(feet + Vector3.up * .45f, feet + Vector3.up * 1.95f, .4f, solid, QueryTriggerInteraction.Ignore)) continue;
                    // The head must be within grab distance less 0.1 m. The first interactable its
                    // ray hits must be this collider, and no solid may lie between head and hit.
                    if ((target - head).magnitude > Player.grabDistance - .1f
                        || !Physics.Raycast(head, (target - head).normalized, out var hit, Player.grabDistance, interactable, QueryTriggerInteraction.Collide) || hit.collider != collider
                        || Physics.Linecast(head, hit.point, solid, QueryTriggerInteraction.Ignore)) continue;
                    // The lowest floor wins. A spot less than 1 cm lower than the best so far does
                    // not replace it, so on near-ties the probe closest to `start` is kept.
                    if (feet.y < bestY - .01f) { best = feet; bestY = feet.y; }
                }
                if (bestY == float.MaxValue) continue;
                Vector3 look = target - (best + Vector3.up * eye);
                Player.TeleportPlayer(best, true, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg);
                // Pitch is positive when looking down. A target 0.5 m below the eye at 1 m
                // horizontal gives Atan2(0.5, 1) ≈ 26.6°.
                float pitch = Mathf.Atan2(-look.y, new Vector2(look.x, look.z).magnitude) * Mathf.Rad2Deg;
                CameraPitch.SetValue(Player, pitch);
                // Setting the camera's local rotation as well as the field makes the new pitch
                // visible at once.
                Player.gameplayCamera.transform.localRotation = Quaternion.Euler(pitch, 0, 0);
                return true;
            }
            return false;
        }

        // As pressing E: the game's reach decides; TEXT, if given, must match what is in reach.
        void Interact(string text)
        {
            var ahead = Player.TriggerAhead();
            // When TEXT is given but does not match what is in reach, nothing is pressed.
            if (text.Length > 0 && (!ahead || !Matches(ahead, text))) { Print("No \"" + text + "\" in reach" + (ahead ? " (in reach: " + ahead.name + ")." : ".")); return; }
            var usable = Player.TriggerInReach(out string reason);
            Print(usable ? "Interact: " + usable.name + ": " + Tip(usable) : "Cannot interact: " + reason + (ahead ? " (" + ahead.name + ": " + Tip(ahead) + ")." : "."));
            // E is tapped even when the report says the interaction cannot happen, so the game's
            // own response still shows.
            Keyboard.current.Tap(Key.E);
            Frames(2);
        }

        void Button(string name)
        {
            // Names match case-insensitively, and numbers that name no defined button are
            // rejected.
            if (!Enum.TryParse(name, true, out GamepadButton button) || !Enum.IsDefined(button)) throw new FormatException();
            // A gamepad is created on first use, and later calls reuse the current one.
            if (Gamepad.current == null) new Gamepad().MakeCurrent();
            Gamepad.current.Tap(button);
            Frames(2);
        }

        void Walk(float forward, float right, float seconds, bool sprint, IEnumerable<string> taps)
        {
            var move = InputSystem.actions.FindAction("Move");
            if (sprint) Keyboard.current.Press(Key.LeftShift);
            // The Move vector is (right, forward), fed straight to the action and held for the
            // whole walk.
            move.Feed(new Vector2(right, forward));
            // The step count and the tap schedule use the same rounded frame count, so taps land
            // within the walk.
            Stride(Mathf.RoundToInt(seconds / Step), Taps(taps, Mathf.RoundToInt(seconds / Step)));
            // Zero input afterwards stops the player, and the Shift release follows it.
            move.Feed(Vector2.zero);
            if (sprint) Keyboard.current.Release(Key.LeftShift);
            Frames(1);
            Print("At " + Player.transform.position.ToString("F2") + ", stamina " + F(Player.sprintMeter) + ".");
        }

        void Jump()
        {
            float start = Player.transform.position.y, peak = start;
            Keyboard.current.Tap(Key.Space);
            // At most 150 frames, 3 game seconds. Grounding is ignored for the first six frames,
            // while the player may still be on the ground at take-off.
            for (int i = 0; i < 150; i++)
            {
                Frames(1);
                peak = Mathf.Max(peak, Player.transform.position.y);
                if (i > 5 && Player.thisController.isGrounded) break;
            }
            // The measured height is also kept in `lastJump`.
            Print("Jumped " + F(lastJump = peak - start) + " m.");
        }

        void Grab(string name, float weight)
        {
            // The item is created at the hand's position with the given weight. The last argument
            // is false only for `shovel`, in any letter case.
            Player.GrabObject(Item(name, Player.localItemHolder.position, weight, !name.Equals("shovel", StringComparison.OrdinalIgnoreCase)));
            Frames(2);
            Print("Holding " + name + " (weight " + F(weight) + ").");
        }

        void Drop()
        {
            var item = Player.currentlyHeldObjectServer;
            if (!item) { Print("Nothing in hand."); return; }
            Keyboard.current.Tap(Key.G);
            // 60 frames, 1.2 game seconds, let the dropped item fall before its position is read.
            Frames(60);
            Print(item.isHeld ? "Still holding " + item.name + "." : item.name + " lies at " + item.transform.position.ToString("F2") + ".");
        }

        /// <summary>
        /// Null becomes empty and markup tags are removed. Each line break with the whitespace
        /// around it becomes " / ", so "&lt;b&gt;Open&lt;/b&gt;\n  door" reads "Open / door".
        /// </summary>
        static string Clean(string text) => Regex.Replace(Regex.Replace(text ?? "", "<[^>]*>", ""), @"\s*\n\s*", " / ").Trim();

        // What a player sees: HUD texts, the trigger in reach, labels within 4 m, sounds within 10 m, own state.
        void Show()
        {
            // Nested canvases return their texts again through the outer canvas, and `seen` prints
            // each text once.
            var seen = new HashSet<Object>();
            foreach (var canvas in Object.FindObjectsOfType<Canvas>())
            {
                foreach (var t in canvas.GetComponentsInChildren<Text>()) if (t.enabled && seen.Add(t) && Clean(t.text).Length > 0) Print("hud: " + Clean(t.text));
                foreach (var t in canvas.GetComponentsInChildren<TMP_Text>()) if (t.enabled && seen.Add(t) && Clean(t.text).Length > 0) Print("hud: " + Clean(t.text));
                if (KeyRow(canvas) is string keys) Print("hud keys: " + keys);
            }
            // Drawn labels end in " @ (" followed by a position, and everything from the last such
            // marker is cut off.
            foreach (string label in GUI.Drawn) Print("gui: " + Clean(label.Substring(0, label.LastIndexOf(" @ ("))));
            if (WalletText() is { Length: > 0 } wallet) Print("wallet: " + wallet);
            var ahead = Player.TriggerAhead();
            if (ahead) Print("trigger: " + ahead.name + ": " + Tip(ahead) + (Player.TriggerInReach(out string reason) ? "" : " (" + reason + ")"));
            Vector3 eye = Player.gameplayCamera.transform.position, at = Player.transform.position;
            // World labels within 4 m of the eye, nearest first. Texts under a training poster are
            // left to `ShowGym`.
            foreach (var t in Object.FindObjectsOfType<TextMeshPro>().Where(t => t.enabled && Clean(t.text).Length > 0 && (t.transform.position - eye).magnitude <= 4 && !(t.transform.parent && t.transform.parent.name.StartsWith("Training poster ")))
                .OrderBy(t => (t.transform.position - eye).magnitude))
                Print("label: " + (Clean(t.text) is var s && s.Length > 90 ? s.Substring(0, 89) + "…" : s));
            // Sounds within 10 m of the feet, in clip-name order. The playback time is shown only
            // when the source's own clip is the one playing.
            foreach (var (source, clip, volume) in AudioSource.Playing.Where(p => p.clip && (p.source.transform.position - at).magnitude <= 10).OrderBy(p => p.clip.name))
                Print("sound: " + clip.name + " at " + F(volume) + ", " + F((source.transform.position - at).magnitude) + " m" + (source.clip == clip ? ", " + F(source.time) + " of " + F(clip.length) + " s" : ""));
            ShowGym();
            ShowCrew();
            ShowFixtures(eye);
            ShowCourse(at);
            Print(level.IsValid() ? "ship: landed on " + landing.PlanetName : "ship: in orbit, day " + Round.daysPlayed);
            // The gym line appears only while the Company scene is loaded.
            if (level.IsValid() && level.name == CompanyScene) Print("gym: " + (placed ?? "not placed"));
            Print("player: " + at.ToString("F2") + ", facing " + Mathf.RoundToInt(Player.transform.eulerAngles.y) + ", stamina " + F(Player.sprintMeter) + ", health " + Player.health
                + (Player.isPlayerDead ? ", dead" : "") + (Player.quickMenuManager && Player.quickMenuManager.isMenuOpen ? ", menu open" : "") + (Player.currentlyHeldObjectServer ? ", holding " + Player.currentlyHeldObjectServer.name : ""));
            ShowMovement();
        }
    }
}
