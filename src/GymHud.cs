/*
 * Puts the local player into a locked third-person view whenever they have a workout session,
 * occupy a seat or are flexing. It also saves the input flags, renderer states and HUD tips it
 * overrides, so that Release can put them back. HandleInput reads the leave, cancel and
 * shower-look keys. UpdateLock takes a new snapshot whenever the locked run, seat or flex state
 * changes and pins the player in place each frame. LateCamera moves the gameplay camera and
 * records its local pose, which RestoreCamera puts back at the start of the next HandleInput or
 * LateCamera. Draw paints an IMGUI panel laid out in 1280×720 units.
 */
using System;
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.Rendering;

namespace CompanyGym
{
    internal sealed class GymHud : IDisposable
    {
        /// <summary>
        /// Reference to the player's private cameraUp field; Release writes the same pitch here and
        /// to the camera transform so the two agree.
        /// </summary>
        private static readonly AccessTools.FieldRef<PlayerControllerB, float> CameraPitch = AccessTools.FieldRefAccess<PlayerControllerB, float>("cameraUp");
        private readonly GymPlugin plugin;
        private readonly GymDisplay display = new();
        private readonly InputAction arrows;
        private PlayerControllerB locked;
        /// <summary>
        /// Identity of what is locked: 0 for a seat, the flex id when flexing, otherwise the
        /// session id; a change in this, lockedFlex or lockedSeat forces a new snapshot.
        /// </summary>
        private uint lockedRun;
        private bool lockedFlex;
        /// <summary>
        /// Player values captured when the lock starts and written back by Release.
        /// </summary>
        private bool moveDisabled, lookDisabled, inSpecialAnimation, inSpecialMenu, visorEnabled, cursorEnabled;
        private string notice = "";
        private float noticeUntil;
        private GUIStyle title, body, small, large;
        /// <summary>
        /// Camera local pose and culling mask saved by LateCamera; cameraMoved is true only until
        /// the next RestoreCamera.
        /// </summary>
        private Vector3 cameraPosition;
        private Quaternion cameraRotation;
        private int cameraMask;
        private bool cameraMoved;
        /// <summary>
        /// Layers the seated and flex camera linecast treats as blocking.
        /// </summary>
        private readonly int cameraGeometry = LayerMask.GetMask("Room", "Default", "Colliders", "Terrain", "MiscLevelGeometry");
        /// <summary>
        /// -1 means no station or seat.
        /// </summary>
        private int lockedStation = -1;
        private int lockedSeat = -1;
        /// <summary>
        /// Unscaled time of the last snapshot; E and Escape are ignored for 0.45 s after it.
        /// </summary>
        private float seatEntered;
        /// <summary>
        /// Extra shower look offset: x is yaw wrapped to 0–360, y is pitch clamped to ±80.
        /// </summary>
        private Vector2 showerLook;
        /// <summary>
        /// Original enabled and shadow state of every renderer touched; localOverlays is the subset
        /// under the camera or visor that LateCamera hides.
        /// </summary>
        private readonly List<RenderState> renderStates = new();
        private readonly List<Renderer> localOverlays = new();
        /// <summary>
        /// Original activeSelf of each CosmeticInstance object, plus the layer bits of their
        /// renderers.
        /// </summary>
        private readonly Dictionary<GameObject, bool> cosmeticActive = new();
        private int cosmeticMask;
        private readonly Dictionary<TMP_Text, bool> controlTips = new();
        private GameObject autoTranslator;
        /// <summary>
        /// While the translator object is not found, the lookup is repeated at most once every 5 s.
        /// </summary>
        private float nextTranslatorLookup;

        internal GymHud(GymPlugin owner)
        {
            plugin = owner;
            // The action stays disabled until UpdateLock enables it for an unrecovered session.
            arrows = new InputAction("Workout arrows", InputActionType.PassThrough);
            foreach (string control in new[] { "upArrow", "downArrow", "leftArrow", "rightArrow" }) arrows.AddBinding("<Keyboard>/" + control);
            arrows.performed += OnArrow;
        }

        private void OnArrow(InputAction.CallbackContext ctx)
        {
            // Button values under 0.5 (key releases) and non-key controls are ignored.
            if (ctx.ReadValue<float>() < 0.5f || ctx.control is not KeyControl key) return;
            var player = GymPlugin.LocalPlayer;
            var session = player && plugin.Ready ? plugin.SessionFor(player.actualClientId) : null;
            // Presses only count inside the set window [Started, Started + SetSeconds), and not
            // while solved or resting.
            if (session == null || session.Solved || session.Resting || plugin.Now < session.Started || plugin.Now >= session.Started + session.SetSeconds) return;
            switch (key.keyCode)
            {
                case Key.UpArrow: plugin.PressArrow('↑'); break;
                case Key.DownArrow: plugin.PressArrow('↓'); break;
                case Key.LeftArrow: plugin.PressArrow('←'); break;
                case Key.RightArrow: plugin.PressArrow('→'); break;
            }
        }

        internal void Notice(string text)
        {
            notice = text;
            // Notices containing a line break stay up 8 s, others 5 s.
            noticeUntil = Time.unscaledTime + (text.Contains("\n") ? 8f : 5f);
        }

        internal void HandleInput()
        {
            // Puts the camera back from last frame's LateCamera before any input is read.
            RestoreCamera();
            var player = GymPlugin.LocalPlayer;
            if (!player) return;
            var session = plugin.SessionFor(player.actualClientId);
            // E or Escape leaves the seat, except the coffee seat, only if the plugin still
            // reports the same seat and the grace time has passed.
            if (locked == player && lockedSeat >= 0 && lockedSeat != (int)Facility.Coffee && plugin.SeatOf(player.actualClientId) == lockedSeat && Time.unscaledTime - seatEntered > 0.45f &&
                ((Keyboard.current?.eKey.wasPressedThisFrame ?? false) || (Keyboard.current?.escapeKey.wasPressedThisFrame ?? false))) plugin.LeaveSeat();
            if (locked == player && lockedSeat == (int)Facility.Shower && !player.quickMenuManager.isMenuOpen)
            {
                var settings = IngamePlayerSettings.Instance;
                // Example: a look delta of 100 at sensitivity 10 gives 100 × 0.008 × 10 = 8
                // degrees.
                Vector2 delta = player.playerActions.Movement.Look.ReadValue<Vector2>() * (0.008f * settings.settings.lookSensitivity);
                showerLook.x = Mathf.Repeat(showerLook.x + (settings.flipCamera ? -delta.x : delta.x), 360f);
                showerLook.y = Mathf.Clamp(showerLook.y + (settings.settings.invertYAxis ? delta.y : -delta.y), -80f, 80f);
            }
            // Escape also cancels a running exercise; on a seat the same press can trigger
            // LeaveSeat above as well.
            if (session == null || !plugin.Ready || !(Keyboard.current?.escapeKey.wasPressedThisFrame ?? false)) return;
            plugin.CancelExercise();
        }

        internal void UpdateLock()
        {
            var player = GymPlugin.LocalPlayer;
            var session = player ? plugin.SessionFor(player.actualClientId) : null;
            int seat = player && plugin.Ready ? plugin.SeatOf(player.actualClientId) : -1;
            bool seated = seat >= 0;
            // Flexing only counts when the player is neither seated nor in a session.
            bool flexing = player && !seated && session == null && plugin.Powers.Flexing(player.actualClientId);
            // Nothing left to lock: restore everything.
            if (!player || player.isPlayerDead || (!flexing && !seated && (session == null || !plugin.Ready)))
            {
                if (locked != null) Release();
                return;
            }
            uint runId = seated ? 0 : flexing ? plugin.Powers.FlexId(player.actualClientId) : session.Id;
            // Release first restores the old snapshot, so the new one records the player's real
            // state rather than the locked one.
            if (locked != player || lockedRun != runId || lockedFlex != flexing || lockedSeat != seat)
            {
                Release();
                locked = player;
                lockedFlex = flexing;
                lockedSeat = seat;
                seatEntered = Time.unscaledTime;
                // Seats and flexing keep -1 here, so Release only runs the station exit teleport
                // for sessions.
                lockedStation = seated || flexing ? -1 : session.Station;
                lockedRun = runId;
                moveDisabled = player.disableMoveInput;
                lookDisabled = player.disableLookInput;
                inSpecialAnimation = player.inSpecialInteractAnimation;
                inSpecialMenu = player.inSpecialMenu;
                visorEnabled = player.visorCamera && player.visorCamera.enabled;
                if (seat == (int)Facility.Shower) showerLook = Vector2.zero;
                cursorEnabled = player.cursorIcon && player.cursorIcon.enabled;
                if (player.cursorTip) controlTips[player.cursorTip] = player.cursorTip.enabled;
                // Arrow input is only enabled for a session that has not Recovered.
                if (!flexing && !seated && !session.Recovered) arrows.Enable();
                // A flexing player stays where they are; otherwise they are moved to the seat
                // anchor or station feet and the location flags are cleared.
                if (!flexing)
                {
                    player.TeleportPlayer(seated ? plugin.World.Anchor(seat).position : plugin.World.Feet(session.Station), false, 0, false);
                    player.isInElevator = player.isInHangarShipRoom = player.isInsideFactory = false;
                }
                foreach (var renderer in new[] { player.thisPlayerModel, player.thisPlayerModelLOD1, player.thisPlayerModelLOD2, player.thisPlayerModelArms })
                    if (renderer) renderStates.Add(new RenderState { Renderer = renderer, Enabled = renderer.enabled, Shadow = renderer.shadowCastingMode });
                // The Exists checks keep the first recorded state for a renderer, so a renderer is
                // never restored to a value this class set.
                foreach (var renderer in player.gameplayCamera.GetComponentsInChildren<Renderer>(true))
                    if (!renderStates.Exists(state => state.Renderer == renderer))
                    {
                        renderStates.Add(new RenderState { Renderer = renderer, Enabled = renderer.enabled, Shadow = renderer.shadowCastingMode });
                        localOverlays.Add(renderer);
                    }
                if (player.localVisor)
                    foreach (var renderer in player.localVisor.GetComponentsInChildren<Renderer>(true))
                        if (!renderStates.Exists(state => state.Renderer == renderer))
                        {
                            renderStates.Add(new RenderState { Renderer = renderer, Enabled = renderer.enabled, Shadow = renderer.shadowCastingMode });
                            localOverlays.Add(renderer);
                        }
                foreach (var behaviour in player.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    if (!behaviour || behaviour.GetType().Name != "CosmeticInstance") continue;
                    cosmeticActive[behaviour.gameObject] = behaviour.gameObject.activeSelf;
                    foreach (var renderer in behaviour.GetComponentsInChildren<Renderer>(true))
                    {
                        if (!renderStates.Exists(state => state.Renderer == renderer))
                            renderStates.Add(new RenderState { Renderer = renderer, Enabled = renderer.enabled, Shadow = renderer.shadowCastingMode });
                        // Collects cosmetic layers so LateCamera can add them to the culling mask.
                        cosmeticMask |= 1 << renderer.gameObject.layer;
                    }
                }
                if (HUDManager.Instance)
                    foreach (TextMeshProUGUI text in HUDManager.Instance.controlTipLines)
                        if (text) controlTips[text] = text.enabled;
            }
            // Reapplied every frame while locked, not only when the snapshot is taken.
            if (!flexing)
            {
                player.disableLookInput = player.disableMoveInput = player.inSpecialMenu = player.inSpecialInteractAnimation = true;
                if (seat >= 0)
                {
                    var anchor = plugin.World.Anchor(seat);
                    player.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
                }
                else player.transform.SetPositionAndRotation(plugin.World.Feet(session.Station), plugin.World.Facing(session.Station));
            }
            // The body model is forced visible with shadows and the arms hidden, flexing included.
            player.thisPlayerModel.shadowCastingMode = ShadowCastingMode.On;
            player.thisPlayerModel.enabled = true;
            if (player.thisPlayerModelArms) player.thisPlayerModelArms.enabled = false;
        }

        internal void LateCamera()
        {
            RestoreCamera();
            if (!locked || !locked.gameplayCamera || (!lockedFlex && !plugin.Ready)) return;
            var session = plugin.SessionFor(locked.actualClientId);
            if (session == null && !lockedFlex && lockedSeat < 0) return;
            // HUD tips, cursor, LOD models, arms, visor and camera overlays are hidden every
            // frame. Cosmetics are forced active and shadowed so the third-person view shows the
            // full body.
            foreach (var text in controlTips.Keys)
                if (text) text.enabled = false;
            if (locked.cursorIcon) locked.cursorIcon.enabled = false;
            locked.thisPlayerModel.enabled = true;
            locked.thisPlayerModel.shadowCastingMode = ShadowCastingMode.On;
            if (locked.thisPlayerModelLOD1) locked.thisPlayerModelLOD1.enabled = false;
            if (locked.thisPlayerModelLOD2) locked.thisPlayerModelLOD2.enabled = false;
            if (locked.thisPlayerModelArms) locked.thisPlayerModelArms.enabled = false;
            if (locked.visorCamera) locked.visorCamera.enabled = false;
            foreach (var renderer in localOverlays)
                if (renderer) renderer.enabled = false;
            foreach (var pair in cosmeticActive)
                if (pair.Key)
                {
                    pair.Key.SetActive(true);
                    foreach (var renderer in pair.Key.GetComponentsInChildren<Renderer>())
                    {
                        renderer.enabled = true;
                        renderer.shadowCastingMode = ShadowCastingMode.On;
                    }
                }
            var camera = locked.gameplayCamera;
            // Saves the local pose and mask before overwriting them, for RestoreCamera.
            cameraPosition = camera.transform.localPosition;
            cameraRotation = camera.transform.localRotation;
            cameraMask = camera.cullingMask;
            cameraMoved = true;
            bool seated = lockedSeat >= 0;
            var anchorTransform = seated ? plugin.World.Anchor(lockedSeat) : null;
            // Look height per case, for example station 0 uses 0.8, station 10 uses 1.64, stations
            // 5 and 8 use 1.65, and other stations 1.3.
            float height = seated ? 0.96f : lockedFlex ? 1.4f : session.Station == 0 ? 0.8f : session.Station == 10 ? 1.64f : session.Station == 5 || session.Station == 8 ? 1.65f : 1.3f;
            Vector3 targetPoint = seated ? anchorTransform.position + Vector3.up * height : lockedFlex ? locked.transform.position + Vector3.up * height : plugin.World.Point(session.Station, new Vector3(0, height, 0));
            Vector3 eye = seated ? anchorTransform.TransformPoint(new Vector3(0.91f, 1.63f, 2.4f)) : lockedFlex ? locked.transform.TransformPoint(new Vector3(2.2f, 1.8f, 3)) : plugin.World.CameraPoint(session.Station, height);
            bool onChair = lockedSeat == (int)Facility.ChairLeft || lockedSeat == (int)Facility.ChairRight;
            // The shower, washbasin, coffee and chair seats replace the default target and eye
            // with their own anchor-space points.
            if (lockedSeat == (int)Facility.Shower)
            {
                targetPoint = anchorTransform.TransformPoint(new Vector3(0, 1.536f, 0));
                eye = anchorTransform.TransformPoint(new Vector3(0.88f, 2.1248f, 2.55f));
            }
            if (lockedSeat == (int)Facility.Washbasin)
            {
                targetPoint = anchorTransform.TransformPoint(new Vector3(0, 1.42f, .42f));
                eye = anchorTransform.TransformPoint(new Vector3(-1.66f, 1.95f, .86f));
            }
            if (lockedSeat == (int)Facility.Coffee)
            {
                // Maps 1.22–1.7 s after CoffeeStarted onto a smoothed 0–1. At 1.46 s this gives
                // 0.5, so the target's local y is 1.59 − 0.18 = 1.41.
                float lift = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.22f, 1.7f, (float)(plugin.Now - plugin.CoffeeStarted)));
                targetPoint = anchorTransform.TransformPoint(new Vector3(-0.07f, 1.59f - .36f * lift, .23f));
                eye = anchorTransform.TransformPoint(new Vector3(1.65f, 1.89f, .55f));
            }
            if (onChair)
            {
                var leftAnchor = plugin.World.Anchor((int)Facility.ChairLeft);
                var rightAnchor = plugin.World.Anchor((int)Facility.ChairRight);
                // Both chairs share one view midway between the two anchors.
                targetPoint = (leftAnchor.position + rightAnchor.position) * .5f + Vector3.up * 1.16f;
                eye = targetPoint + leftAnchor.right * 2.93f + Vector3.up * .4f;
            }
            // For flex and seats only: if geometry lies between target and eye, the eye is pulled
            // in to 0.16 m before the hit point.
            if ((lockedFlex || seated) && Physics.Linecast(targetPoint, eye, out var hit, cameraGeometry, QueryTriggerInteraction.Ignore))
                eye = hit.point + (targetPoint - hit.point).normalized * 0.16f;
            var rotation = Quaternion.LookRotation(targetPoint - eye, Vector3.up);
            if (lockedSeat == (int)Facility.Shower)
                rotation = Quaternion.Euler(Mathf.Clamp(Mathf.DeltaAngle(0, rotation.eulerAngles.x) + showerLook.y, -85f, 85f), rotation.eulerAngles.y + showerLook.x, 0);
            camera.transform.SetPositionAndRotation(eye, rotation);
            // Adds the body layer and cosmetic layers so the camera can see them.
            camera.cullingMask |= (1 << locked.thisPlayerModel.gameObject.layer) | cosmeticMask;
        }

        private void RestoreCamera()
        {
            // cameraMoved is cleared even when the camera is gone, so a stale pose is never
            // applied later.
            if (cameraMoved && locked && locked.gameplayCamera)
            {
                locked.gameplayCamera.transform.SetLocalPositionAndRotation(cameraPosition, cameraRotation);
                locked.gameplayCamera.cullingMask = cameraMask;
            }
            cameraMoved = false;
        }

        /// <summary>
        /// Restores input flags first, then runs any exit teleport, then renderer, cosmetic and tip
        /// states, and finally clears all lock bookkeeping.
        /// </summary>
        internal void Release()
        {
            arrows.Disable();
            display.Hide();
            RestoreCamera();
            if (locked)
            {
                locked.disableMoveInput = moveDisabled;
                locked.disableLookInput = lookDisabled;
                locked.inSpecialInteractAnimation = inSpecialAnimation;
                locked.inSpecialMenu = inSpecialMenu;
                if (locked.visorCamera) locked.visorCamera.enabled = visorEnabled && !locked.isPlayerDead;
                if (locked.cursorIcon) locked.cursorIcon.enabled = cursorEnabled;
            }
            if (locked && locked.isPlayerControlled && !locked.isPlayerDead && plugin.Ready && GymRules.ValidStation(lockedStation))
            {
                var exit = plugin.World.ExitAt(lockedStation);
                Vector3 target = plugin.World.Feet(lockedStation) + Vector3.up * 1.15f;
                // Faces the player from the exit point toward 1.15 m above the station feet. The
                // direction is flattened and converted into the parent's space when the player is
                // parented.
                Vector3 direction = Vector3.ProjectOnPlane(target - exit, Vector3.up);
                if (locked.transform.parent) direction = locked.transform.parent.InverseTransformDirection(direction);
                locked.TeleportPlayer(exit, true, Quaternion.LookRotation(direction).eulerAngles.y, false, true);
                var camera = locked.gameplayCamera.transform;
                // Pitch from the camera toward that point, written both to the stored field and to
                // the camera transform.
                float pitch = Mathf.DeltaAngle(0, Quaternion.LookRotation(target - camera.position).eulerAngles.x);
                CameraPitch(locked) = pitch;
                camera.localRotation = Quaternion.Euler(pitch, 0, 0);
            }
            if (locked && !locked.isPlayerDead && locked.isPlayerControlled && plugin.Ready && lockedSeat >= 0 && lockedSeat != (int)Facility.Coffee && lockedSeat != (int)Facility.Washbasin)
            {
                var anchor = plugin.World.Anchor(lockedSeat);
                // Exit offset in anchor space: seats 6 and up step 1.14 m forward, seats below 4
                // step 0.9 m forward, and seats 4–5 step 0.88 m right; it is raised 0.06 m.
                Vector3 exit = lockedSeat >= 6 ? Vector3.forward * 1.14f : lockedSeat < 4 ? Vector3.forward * 0.9f : Vector3.right * 0.88f;
                locked.TeleportPlayer(anchor.TransformPoint(exit) + Vector3.up * 0.06f, false, 0, false, true);
            }
            // Cleared after use, because the seat exit above reads it.
            lockedSeat = -1;
            foreach (var state in renderStates)
                if (state.Renderer)
                {
                    state.Renderer.enabled = state.Enabled;
                    state.Renderer.shadowCastingMode = state.Shadow;
                }
            foreach (var pair in cosmeticActive)
                if (pair.Key) pair.Key.SetActive(pair.Value);
            foreach (var pair in controlTips)
                if (pair.Key) pair.Key.enabled = pair.Value;
            controlTips.Clear();
            lockedFlex = false;
            cosmeticActive.Clear();
            cosmeticMask = 0;
            localOverlays.Clear();
            renderStates.Clear();
            locked = null;
            lockedStation = -1;
            lockedRun = 0;
        }

        private void Styles()
        {
            // Styles are built once, on the first Draw, because they copy GUI.skin.
            if (title != null) return;
            title = new GUIStyle(GUI.skin.label) { fontSize = 23, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            title.normal.textColor = new Color(1, 0.71f, 0.25f);
            body = new GUIStyle(GUI.skin.label) { fontSize = 18, alignment = TextAnchor.MiddleCenter, wordWrap = true };
            body.normal.textColor = Color.white;
            small = new GUIStyle(body) { fontSize = 14 };
            small.normal.textColor = new Color(.72f, .8f, .81f);
            large = new GUIStyle(body) { fontSize = 34, fontStyle = FontStyle.Bold, richText = true };
        }

        private static void Rect(float x, float y, float w, float h, Color color)
        {
            // Tints the white texture and restores the previous GUI.color.
            var old = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
            GUI.color = old;
        }

        internal void Draw()
        {
            // The IMGUI panel is only drawn while display is not Ready.
            if (!GymPlugin.LocalPlayer || display.Ready) return;
            Styles();
            if (!autoTranslator && Time.unscaledTime >= nextTranslatorLookup)
            {
                nextTranslatorLookup = Time.unscaledTime + 5f;
                autoTranslator = GameObject.Find("___XUnityAutoTranslator");
            }
            var previous = GUI.matrix;
            // Layout uses 1280×720 units; at 1920×1080 everything scales by 1.5.
            GUI.matrix = Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(Screen.width / 1280f, Screen.height / 720f, 1));
            try
            {
                // The auto-translator is paused while drawing and resumed in the finally block,
                // even if drawing throws.
                if (autoTranslator) autoTranslator.SendMessage("DisableAutoTranslator", SendMessageOptions.DontRequireReceiver);
                var player = GymPlugin.LocalPlayer;
                var session = plugin.Ready ? plugin.SessionFor(player.actualClientId) : null;
                if (session != null)
                {
                    // Right-aligned panel: 1280 − 360 − 16 = 904.
                    float x = 1280 - 360 - 16, y = 375;
                    Rect(x, y, 360, 300, new Color(.025f, .045f, .055f, .96f));
                    Rect(x, y, 360, 4, new Color(.94f, .6f, .16f));
                    GUI.Label(new Rect(x + 12, y + 10, 336, 38), plugin.Polish ? GymRules.NamesPl[session.Station] : GymRules.NamesEn[session.Station], title);
                    GUI.Label(new Rect(x + 12, y + 49, 336, 30), GymDisplay.SetHeading(plugin, session), body);
                    double timeLeft = Math.Max(0, session.Started + session.SetSeconds - plugin.Now);
                    display.DrawFallback(plugin, session, x, y, large);
                    GUI.Label(new Rect(x + 12, y + 140, 336, 50), GymDisplay.Feedback(plugin, session), body);
                    Rect(x + 20, y + 205, 320, 9, new Color(.18f, .23f, .24f));
                    // Bar width is 320 × remaining fraction; 15 s left of 30 gives 160. It is zero
                    // while resting and red after a mistake.
                    Rect(x + 20, y + 205, 320 * (session.Resting ? 0 : Mathf.Clamp01((float)(timeLeft / session.SetSeconds))), 9, session.Mistake ? new Color(.8f, .25f, .19f) : new Color(.94f, .6f, .16f));
                    // Rounded up, so 4.2 s left shows "5 s".
                    GUI.Label(new Rect(x + 12, y + 220, 336, 24), session.Resting ? "" : Math.Ceiling(timeLeft) + " s", small);
                    GUI.Label(new Rect(x + 12, y + 253, 336, 38), plugin.T("ESC — wyjdź", "ESC — leave"), small);
                }
                else if (plugin.Ready && Vector3.Distance(player.transform.position, plugin.GymPosition) < 17)
                {
                    Rect(22, 595, 290, 73, new Color(.025f, .045f, .055f, .9f));
                    GUI.Label(new Rect(28, 601, 278, 30), "COMPANY GYM    " + plugin.LevelOf(player.actualClientId) + " / 3", body);
                    GUI.Label(new Rect(28, 634, 278, 25), plugin.PerkStatus(player.actualClientId), small);
                }
                if (Time.unscaledTime < noticeUntil)
                {
                    Rect(275, 28, 730, 104, new Color(.025f, .045f, .055f, .94f));
                    GUI.Label(new Rect(287, 32, 706, 96), notice, body);
                }
            }
            finally
            {
                GUI.matrix = previous;
                if (autoTranslator) autoTranslator.SendMessage("EnableAutoTranslator", SendMessageOptions.DontRequireReceiver);
            }
        }

        internal void RefreshKeys(GymSession session) => display.RefreshKeys(plugin, session);

        internal void UpdateDisplay() => display.Update(plugin, notice, noticeUntil);

        public void Dispose()
        {
            // Release runs first so player state is restored before the action and display are
            // disposed.
            Release();
            arrows.Dispose();
            display.Dispose();
        }

        /// <summary>
        /// One renderer's original enabled and shadow settings.
        /// </summary>
        private struct RenderState
        {
            internal Renderer Renderer;
            internal bool Enabled;
            internal ShadowCastingMode Shadow;
        }
    }
}
