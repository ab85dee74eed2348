/*
 * Runs networked player powers: mobility abilities (slide, march, mantle), charged item throws
 * with server-simulated flights, flex poses, strengthened shovel hits and climbable crew ropes.
 * Clients turn input into PowerMessage requests through Send; the server validates them in Handle
 * and its helpers, then Broadcast applies the result locally and writes it to every other
 * connected client, whose ReceiveEvent feeds the same Apply path. Tick runs every frame on all
 * peers, and PhysicsTick advances thrown items on the server only. Nothing works until Bind
 * supplies a listening NetworkManager, and Dispose unregisters the handlers and resets items and
 * per-player state. Snapshot replays running flights, abilities, ropes and flexes to a client that
 * joins later.
 */
using GameNetcodeStuff;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace CompanyGym
{
    /// <summary>
    /// Keeps every piece of per-player state in dictionaries keyed by client id. The server's
    /// copies are authoritative, and clients mirror them only through Apply.
    /// </summary>
    internal sealed class GymPowers : IDisposable
    {
        /// <summary>
        /// Kinds 10 to 13 form the mobility range checked by IsMobility. Elsewhere the numeric
        /// kinds are 1 charge start, 2 charge cancel, 3 flex start, 4 flex end, 5 launch, 6 flight
        /// sync, 7 landing, 8 melee request and 9 melee hit event.
        /// </summary>
        internal const int Slide = 10, March = 11, Mantle = 12, StopAbility = 13;
        const int TieRope = 14, ClimbRope = 15, RemoveRope = 16;
        /// <summary>
        /// Handle sends kinds 17 to 20 to AcceptReportEvent before it runs any player checks. These
        /// kinds only update expedition statistics.
        /// </summary>
        const int SlideSaved = 17, LedgeReached = 18, MarchHelp = 19, RopeArrived = 20;
        /// <summary>
        /// Only the server registers a handler for the request channel. Clients accept the event
        /// channel only when the sender is the server.
        /// </summary>
        const string Request = "galtavo.companygym/6/power";
        const string Event = "galtavo.companygym/6/power-state";
        /// <summary>
        /// Mantle length in seconds. MantleStep and Pose both divide elapsed time by it to get a
        /// 0..1 phase.
        /// </summary>
        internal const float MantleTime = 3f;
        /// <summary>
        /// Height of the feet above a surface hit. FeetToRoot adds it, FreePassage starts its
        /// capsules from it, and ApplyRope subtracts it again to recover the surface point.
        /// </summary>
        const float FootClearance = .07f;
        /// <summary>
        /// UseRadius is the horizontal distance from a rope's bottom within which AtFoot accepts a
        /// climber. PackRadius is the full 3D distance to either end within which the owner can
        /// pack the rope.
        /// </summary>
        const float UseRadius = 2.35f, PackRadius = 1.6f;

        readonly GymPlugin plugin;
        NetworkManager net;
        CustomMessagingManager messages;
        /// <summary>
        /// One counter mints every id this peer issues, whether for requests, charges, flexes,
        /// climbs or server-side launches and ropes. It is pre-incremented, so a live id is
        /// nonzero, and 0 means "none" in pending and ropeUseRequest.
        /// </summary>
        uint sequence;
        InputAction dropAction, jumpAction;
        GrabbableObject charging;
        /// <summary>
        /// chargeStarted uses unscaled time, as do the server's flight-sync and swing-prune timers.
        /// </summary>
        float chargeStarted, nextSync, nextPrune;
        uint chargeId;
        /// <summary>
        /// runningTime counts seconds of grounded forward sprinting and arms the slide key.
        /// distanceDebt is the distance gained while sliding, which MoveVelocity pays back
        /// afterwards.
        /// </summary>
        float runningTime, distanceDebt;
        /// <summary>
        /// usedLedge allows only one mantle per jump hold. It is cleared once jump is released
        /// while grounded. localStopping hides the local ability as soon as a stop is sent, before
        /// the server confirms it.
        /// </summary>
        bool usedLedge, localStopping;
        /// <summary>
        /// pending holds the sequence of the last ability request, and requestAt holds when it was
        /// sent. RequestAbility throttles new requests against them for one second.
        /// </summary>
        uint pending;
        double requestAt;
        /// <summary>
        /// World position of the local player when its mantle was applied. MantleStep interpolates
        /// away from it.
        /// </summary>
        Vector3 mantleOrigin;
        /// <summary>
        /// Entries stay after they expire. Readers compare End with plugin.Now instead of removing
        /// the entry, and ForgetMobility or ClearMobility drop them.
        /// </summary>
        readonly Dictionary<ulong, Ability> abilities = new();
        /// <summary>
        /// Times at which each client may slide or march again. A missing entry means ready.
        /// </summary>
        readonly Dictionary<ulong, double> slideReady = new(), marchReady = new();
        readonly List<Collider> ignoredBodies = new();
        /// <summary>
        /// Fixed buffer of 64 for non-allocating overlap queries. A full buffer is treated as "not
        /// clear" because hits past 64 would be lost.
        /// </summary>
        readonly Collider[] nearbyBodies = new Collider[64];
        /// <summary>
        /// Server-only state for throws that are charging or waiting to launch, one per sender.
        /// </summary>
        readonly Dictionary<ulong, Charge> charges = new();
        readonly Dictionary<ulong, Flight> flights = new();
        /// <summary>
        /// The latest flex start message per actor. Its HitId carries the chosen station, and it is
        /// removed only when a matching kind 4 is applied.
        /// </summary>
        readonly Dictionary<ulong, PowerMessage> flexes = new();
        readonly Dictionary<ulong, Swing> swings = new();
        /// <summary>
        /// Highest landed flight sequence per item id. Apply ignores any later flight message whose
        /// sequence is not above it.
        /// </summary>
        readonly Dictionary<ulong, uint> finished = new();
        /// <summary>
        /// Scratch lists let loops collect ids or flights first and change the dictionaries
        /// afterwards.
        /// </summary>
        readonly List<ulong> actorIds = new();
        readonly List<Flight> flightBuffer = new();
        readonly int geometryMask = LayerMask.GetMask("Room", "Default", "Colliders", "Terrain", "MiscLevelGeometry", "MapHazards");
        /// <summary>
        /// Last pose station per sender, so repeated flexes cycle through completed stations.
        /// </summary>
        readonly Dictionary<ulong, int> previousPose = new();
        /// <summary>
        /// marchSource is the other player's march that boosted the current recovery frame.
        /// creditSource and creditPoints collect that help until FlushMarchCredit sends it.
        /// </summary>
        Ability marchSource, creditSource;
        float creditPoints, normalRecoveryRatio;
        /// <summary>
        /// Id of the local climb request waiting for the server's ClimbRope reply. 0 means no
        /// request is outstanding.
        /// </summary>
        uint ropeUseRequest;
        double nextCredit;
        ulong creditBatch;
        /// <summary>
        /// Server-only record of climbs approved on another player's rope, keyed by the climber. It
        /// waits for that climber's RopeArrived report.
        /// </summary>
        readonly Dictionary<ulong, RideReceipt> approvedRides = new();
        /// <summary>
        /// Ropes keyed by the sequence of their TieRope site message, which also serves as the rope
        /// id in climb and remove messages.
        /// </summary>
        readonly Dictionary<uint, CrewRope> ropes = new();
        Material cordMaterial, anchorMaterial;
        /// <summary>
        /// The player TickMobility last handled. When it changes, the local running, debt, ledge
        /// and request state is reset.
        /// </summary>
        PlayerControllerB currentOwner;
        /// <summary>
        /// slideBody is the controller whose collisions with enemies are currently disabled.
        /// lastClearPosition is the last position where that controller overlapped no enemy.
        /// </summary>
        CharacterController slideBody;
        Vector3 lastClearPosition;

        /// <summary>
        /// The range includes StopAbility, so stop requests and stop events take the mobility path.
        /// </summary>
        static bool IsMobility(int kind) => kind is >= Slide and <= StopAbility;
        /// <summary>
        /// March maps to Distance and Slide to Runner. Mantle, and any other kind, maps to Agile.
        /// </summary>
        static GymPerk PerkFor(int kind) => kind == March ? GymPerk.Distance : kind == Slide ? GymPerk.Runner : GymPerk.Agile;
        /// <summary>
        /// rank is the Damage field of a started ability, which HandleMobility fills with the
        /// player's perk rank.
        /// </summary>
        static float Duration(int kind, int rank) => kind == March ? GymBonus.MarchSeconds(rank) : kind == Slide ? GymBonus.SlideSeconds(rank) : MantleTime;
        bool ReadyAt(Dictionary<ulong, double> times, ulong id) => !times.TryGetValue(id, out var value) || plugin.Now >= value;

        /// <summary>
        /// Returns the player's running ability or null. It is null when there is no player or
        /// entry, when the entry has expired, when the local owner has already sent a stop, or when
        /// the player has lost the perk rank.
        /// </summary>
        Ability Current(PlayerControllerB p)
        {
            if (!p || !abilities.TryGetValue(p.actualClientId, out var ability) || ability.End <= plugin.Now || p == currentOwner && localStopping || GymTrainingPatches.Rank(p, PerkFor(ability.Start.Kind)) == 0) return null;
            return ability;
        }

        /// <summary>
        /// Stays 0 until ChargeThreshold seconds have passed, then rises linearly to 1 over the
        /// next 0.9 s. For example, 0.45 s past the threshold gives 0.5.
        /// </summary>
        internal float ChargeAmount => charging ? Mathf.Clamp01((Time.unscaledTime - chargeStarted - GymRewards.ChargeThreshold) / .9f) : 0f;
        internal bool Charging => charging;
        internal bool Sliding(PlayerControllerB p) => Current(p) is { Start.Kind: Slide };
        /// <summary>
        /// Returns -1 when the actor has no flex entry. An expired flex still returns its station
        /// until kind 4 removes it.
        /// </summary>
        internal int PoseOf(ulong id) => flexes.TryGetValue(id, out var flex) ? flex.HitId : -1;
        /// <summary>
        /// True only inside the window from the flex start time up to FlexSeconds later.
        /// </summary>
        internal bool Flexing(ulong actor) { return flexes.TryGetValue(actor, out var flex) && plugin.Now >= flex.Time && plugin.Now < flex.Time + GymRewards.FlexSeconds; }
        internal bool MarchReady(PlayerControllerB p) => Active && GymTrainingPatches.Rank(p, GymPerk.Distance) > 0 && ReadyAt(marchReady, p.actualClientId);
        internal double FlexStart(ulong actor) => flexes.TryGetValue(actor, out var flex) ? flex.Time : -100d;
        internal uint FlexId(ulong actor) => flexes.TryGetValue(actor, out var flex) ? flex.Sequence : 0u;

        /// <summary>
        /// Free plus the vehicle, jetpack and sinking checks. It also requires that the player has
        /// no training session and no seat.
        /// </summary>
        bool Eligible(PlayerControllerB p) => Free(p) && p.jetpackControls is not true && p.disablingJetpackControls is not true && !p.isSinking && p.inVehicleAnimation is not true && plugin.SessionFor(p.actualClientId) == null && plugin.SeatOf(p.actualClientId) < 0;
        /// <summary>
        /// Drops a new request while an earlier one is less than one second old. After that, the
        /// new request replaces the stale one. The fields hold different things per kind: for
        /// Mantle, Velocity carries the start position and Position the ledge root.
        /// </summary>
        void RequestAbility(int kind, Vector3 direction, Vector3 position)
        {
            if (pending != 0u && plugin.Now - requestAt < 1d) return;
            pending = ++sequence; requestAt = plugin.Now;
            Send(new PowerMessage { Kind = kind, Sequence = pending, Velocity = new PowerVector(direction), Position = new PowerVector(position) });
        }

        /// <summary>
        /// Sends at most one stop per ability. localStopping makes Current return null for the
        /// local owner right away, and it is cleared when the next ability for this player is
        /// applied or the owner changes.
        /// </summary>
        void CancelAbility(PlayerControllerB p, Ability active)
        {
            if (localStopping || active == null) return;
            localStopping = true;
            Send(new PowerMessage { Kind = StopAbility, Sequence = active.Start.Sequence });
        }

        /// <summary>
        /// Server-side validation of a client's mobility request. It decides whether to broadcast a
        /// start or stop event.
        /// </summary>
        void HandleMobility(PlayerControllerB p, PowerMessage m)
        {
            ulong id = p.actualClientId;
            // A stop is honoured only when it names the sequence of the stored ability. It is
            // broadcast with server time so every peer trims End to the same moment.
            if (m.Kind == StopAbility)
            {
                if (abilities.TryGetValue(id, out var active) && active.Start.Sequence == m.Sequence) Broadcast(new PowerMessage { Actor = id, Kind = StopAbility, Sequence = m.Sequence, Time = plugin.Now });
                return;
            }
            int rank = GymTrainingPatches.Rank(p, PerkFor(m.Kind));
            // Requires a nonzero perk rank, eligibility, no ability already running, and valid
            // vectors for both position and direction.
            if (rank == 0 || !Eligible(p) || Current(p) != null || !m.Position.Valid || !m.Velocity.Valid) return;
            // A slide direction whose squared length is under 0.5 is rejected. Clients send the
            // player's forward vector, which is unit length.
            if (m.Kind == Slide && (!ReadyAt(slideReady, id) || m.Velocity.Value.sqrMagnitude < .5f)) return;
            if (m.Kind == March && !ReadyAt(marchReady, id)) return;
            if (m.Kind == Mantle)
            {
                // For Mantle, the client's claimed start position arrives in Velocity. It is
                // compared with the transform position and with serverPlayerPosition, converted to
                // world space when the player is parented.
                Vector3 claimed = m.Velocity.Value;
                Vector3 previous = p.transform.parent ? p.transform.parent.TransformPoint(p.serverPlayerPosition) : p.serverPlayerPosition;
                Vector3 currentDelta = claimed - p.transform.position, previousDelta = claimed - previous;
                // Rejected when two-handed, or when the claim is off by more than 1 m horizontally
                // or 1.55 m vertically from both positions. Being close to either one is enough.
                // For example, a claim 0.8 m from the transform but 2 m from the server position
                // passes.
                if (p.twoHanded
                    || (Flat(currentDelta).sqrMagnitude > 1 || Mathf.Abs(currentDelta.y) > 1.55f)
                    && (Flat(previousDelta).sqrMagnitude > 1 || Mathf.Abs(previousDelta.y) > 1.55f)) return;
                // The server redoes the ledge search from the claimed start toward the client's
                // root. The result must lie within 0.3 m (squared 0.09), and the server's root
                // replaces the client's value.
                if (!TryLedgeFrom(p, rank, claimed, Flat(m.Position.Value - claimed).normalized, out Vector3 root) || (root - m.Position.Value).sqrMagnitude > .09f) return;
                m.Position = new PowerVector(root);
            }
            // Damage carries the perk rank that sets the duration, and Time is server time. Slide
            // directions are flattened and normalized before they are stored.
            Broadcast(new PowerMessage { Kind = m.Kind, Actor = id, Damage = rank, Time = plugin.Now, Sequence = m.Sequence, Position = m.Position, Velocity = m.Kind == Slide ? new PowerVector(Flat(m.Velocity.Value).normalized) : m.Velocity });
            var report = plugin.ReportMember(p);
            if (report != null && m.Kind == Slide) report.Slides++;
            if (report != null && m.Kind == March) report.Marches++;
        }

        /// <summary>
        /// Runs on every peer, the server included through Broadcast. For a stop, End only ever
        /// moves earlier, to the stop time.
        /// </summary>
        void ApplyMobility(PowerMessage m)
        {
            if (m.Kind == StopAbility) { if (abilities.TryGetValue(m.Actor, out var active) && active.Start.Sequence == m.Sequence) active.End = Math.Min(active.End, m.Time); return; }
            // Snapshots can replay a start that is already stored. A matching sequence makes the
            // replay a no-op, so cooldowns and stamina are not charged twice.
            if (abilities.TryGetValue(m.Actor, out var existing) && existing.Start.Sequence == m.Sequence) return;
            double end = m.Time + Duration(m.Kind, m.Damage);
            // Cooldowns count from the server start time, not from when the ability ends.
            if (m.Kind == Slide) slideReady[m.Actor] = m.Time + GymBonus.SlideCooldown;
            if (m.Kind == March) marchReady[m.Actor] = m.Time + GymBonus.MarchCooldown;
            abilities[m.Actor] = new Ability { Start = m, End = end };
            var local = GymPlugin.LocalPlayer;
            if (!local || local.actualClientId != m.Actor) return;
            // launched is true only when this client asked for this exact sequence. Clearing
            // pending lets the next request through at once.
            bool launched = pending == m.Sequence; pending = 0; localStopping = false;
            // A start that arrives after its end, such as a late snapshot, records state but has
            // no local effect.
            if (plugin.Now >= end) return;
            // Only slides and mantles this client launched itself cost stamina, and the meter is
            // floored at 0.
            if (launched && (m.Kind == Slide || m.Kind == Mantle)) local.sprintMeter = Mathf.Max(0f, local.sprintMeter - GymBonus.AbilityCost);
            if (m.Kind == Mantle) { usedLedge = true; mantleOrigin = local.transform.position; }
        }

        /// <summary>
        /// Server pass each Tick. It stops running abilities whose player lost the perk rank or is
        /// no longer eligible. The broadcast stop sets End to now, so the same entry is skipped on
        /// the next tick.
        /// </summary>
        void StopInvalidAbilities()
        {
            actorIds.Clear();
            foreach (var pair in abilities)
            {
                if (pair.Value.End <= plugin.Now) continue;
                var p = plugin.FindPlayer(pair.Key);
                if (GymTrainingPatches.Rank(p, PerkFor(pair.Value.Start.Kind)) == 0 || !Eligible(p)) actorIds.Add(pair.Key);
            }
            foreach (ulong id in actorIds) Broadcast(new PowerMessage { Kind = StopAbility, Actor = id, Sequence = abilities[id].Start.Sequence, Time = plugin.Now });
        }

        /// <summary>
        /// Sends a joining client only starts that are still running. Their stored Time and rank
        /// let it rebuild the same End.
        /// </summary>
        void SnapshotMobility(ulong id)
        {
            foreach (var pair in abilities) if (pair.Value.End > plugin.Now) Write(Event, id, pair.Value.Start);
        }

        /// <summary>
        /// Drops one client's mobility state and pending ride receipt.
        /// </summary>
        internal void ForgetMobility(ulong id) { abilities.Remove(id); slideReady.Remove(id); marchReady.Remove(id); approvedRides.Remove(id); }
        /// <summary>
        /// Resets all mobility and rope state, restores enemy collisions without moving the player,
        /// and clears local request flags.
        /// </summary>
        void ClearMobility()
        {
            ClearRopes();
            ReleaseEnemyBodies(false);
            abilities.Clear(); slideReady.Clear(); marchReady.Clear(); approvedRides.Clear();
            marchSource = creditSource = null; creditPoints = 0f; nextCredit = 0; currentOwner = null;
            runningTime = distanceDebt = 0f; usedLedge = localStopping = false; pending = 0; jumpAction = null;
        }

        /// <summary>
        /// A local jump ends a running march or slide. Mantles are not cancelled here.
        /// </summary>
        internal void JumpStarted(PlayerControllerB p)
        {
            if (p != GymPlugin.LocalPlayer) return;
            var ability = Current(p);
            if (ability is { Start.Kind: March } or { Start.Kind: Slide }) CancelAbility(p, ability);
        }

        /// <summary>
        /// Requests March at the moment the sprint meter falls from above zero to zero while the
        /// player is sprinting and march is ready.
        /// </summary>
        internal void StaminaUpdated(PlayerControllerB p, float before)
        {
            if (!Active || p != GymPlugin.LocalPlayer) return;
            if (before > 0f && p.sprintMeter <= 0f && p.isSprinting && Eligible(p) && MarchReady(p)) RequestAbility(March, Vector3.zero, p.transform.position);
        }

        /// <summary>
        /// True when the walker is running its own march or is being helped by a nearby runner.
        /// </summary>
        internal bool MarchFor(PlayerControllerB walker) => MarchLeader(walker) != null;

        /// <summary>
        /// Picks the march that boosts the walker's recovery. The walker's own march wins at once;
        /// otherwise the closest runner within 4 m (squared 16) is chosen, with ties going to the
        /// lower client id. That runner must be ahead of the walker and have a clear line at 1 m
        /// height. Sprinting or dead walkers get none.
        /// </summary>
        Ability MarchLeader(PlayerControllerB walker)
        {
            if (!walker || walker.isSprinting || walker.isPlayerDead || abilities.Count == 0) return null;
            Ability best = null; float bestSqr = 16f;
            foreach (var pair in abilities)
            {
                if (pair.Value.Start.Kind != March || pair.Value.End <= plugin.Now) continue;
                var runner = plugin.FindPlayer(pair.Key);
                if (Current(runner) == null) continue;
                if (runner == walker) return pair.Value;
                Vector3 delta = walker.transform.position - runner.transform.position;
                float sqr = delta.sqrMagnitude;
                // A runner at exactly 4 m is still accepted when no candidate has been found yet.
                if (sqr > bestSqr || sqr == bestSqr && best != null && pair.Key > best.Start.Actor) continue;
                // Stamina regenerates both inside and outside the bubble; only a peer proven to be
                // behind the runner at regeneration time identifies the recovery it caused.
                if (Vector3.Dot(runner.transform.forward, delta) >= 0f) continue;
                if (Physics.Linecast(runner.transform.position + Vector3.up, walker.transform.position + Vector3.up, geometryMask, QueryTriggerInteraction.Ignore)) continue;
                best = pair.Value; bestSqr = sqr;
            }
            return best;
        }

        /// <summary>
        /// Cancels on sideways input over 0.2, backward input below -0.2, or the left, right or
        /// down arrow keys.
        /// </summary>
        static bool CancelDirection(PlayerControllerB p) { var keyboard = Keyboard.current; return Mathf.Abs(p.moveInputVector.x) > .2f || p.moveInputVector.y < -.2f || (keyboard != null && (keyboard.leftArrowKey.isPressed || keyboard.rightArrowKey.isPressed || keyboard.downArrowKey.isPressed)); }

        /// <summary>
        /// Local per-frame mobility logic. It cancels abilities whose conditions break and turns
        /// slide and jump input into requests.
        /// </summary>
        void TickMobility(PlayerControllerB p)
        {
            // Enemy collisions are restored as soon as the slide ends. The player is pushed out of
            // an enemy overlap only when alive.
            if (slideBody && !Sliding(p)) ReleaseEnemyBodies(p && !p.isPlayerDead);
            if (!p || !p.thisController || !p.thisController.enabled) return;
            if (currentOwner != p) { currentOwner = p; runningTime = distanceDebt = 0f; usedLedge = false; pending = 0; localStopping = false; }
            var ability = Current(p); bool grounded = p.thisController.isGrounded;
            if (!Eligible(p)) { CancelAbility(p, ability); runningTime = 0f; distanceDebt = 0f; return; }
            // Dying or losing the Runner perk forgives any remaining slide debt.
            if (p.isPlayerDead || GymTrainingPatches.Rank(p, GymPerk.Runner) == 0) distanceDebt = 0f;
            // Only grounded forward sprinting with forward input above 0.25 builds time, and
            // anything else resets it. The slide key needs 0.5 s of it.
            runningTime = p.isSprinting && grounded && p.moveInputVector.y > .25f ? runningTime + Time.deltaTime : 0;
            if (ability != null)
            {
                // March ends when the player falls from a jump, or sprints again once stamina has
                // returned.
                if (ability.Start.Kind == March && (p.isFallingFromJump || p.isSprinting && p.sprintMeter > 0f)) CancelAbility(p, ability);
                // Slide ends when airborne, no longer sprinting, steering away, or hitting
                // something on the sides.
                if (ability.Start.Kind == Slide && (!grounded || !p.isSprinting || CancelDirection(p) || (p.thisController.collisionFlags & CollisionFlags.Sides) != 0)) CancelAbility(p, ability);
                // Mantle ends if an item goes two-handed, the root loses stable walkable support,
                // or the landing capsule becomes blocked.
                if (ability.Start.Kind == Mantle && (p.twoHanded || !HasLedgeSupport(p, ability.Start.Position.Value) || !LandingClear(p, ability.Start.Position.Value))) CancelAbility(p, ability);
            }
            // A slide needs sprint meter above 0.16, the Runner perk, an expired cooldown and no
            // cancel input.
            if (ability == null && runningTime >= .5f && p.sprintMeter > .16f && GymTrainingPatches.Rank(p, GymPerk.Runner) > 0 && ReadyAt(slideReady, p.actualClientId) && !CancelDirection(p))
            {
                var keyboard = Keyboard.current; var gamepad = Gamepad.current;
                // Reacts only on the frame the key or button is pressed. A configured key of
                // Key.None turns the keyboard path off.
                if ((keyboard != null && plugin.SlideKey.Value != Key.None && keyboard[plugin.SlideKey.Value].wasPressedThisFrame) || (gamepad != null && gamepad[plugin.SlideButton.Value].wasPressedThisFrame)) RequestAbility(Slide, p.transform.forward, p.transform.position);
            }
            int rank = GymTrainingPatches.Rank(p, GymPerk.Agile);
            // No mantle without the Agile perk or while any ability is running.
            if (rank == 0 || ability != null) return;
            jumpAction ??= InputSystem.actions.FindAction("Jump");
            // Releasing jump while grounded re-arms the mantle. Holding jump keeps searching each
            // frame.
            if (jumpAction == null || !jumpAction.IsPressed()) { if (grounded) usedLedge = false; return; }
            if (usedLedge || p.twoHanded || p.isCrouching || p.sprintMeter < GymBonus.AbilityCost) return;
            // For Mantle, the current position is sent in the direction slot and the found root in
            // the position slot.
            if (TryLedge(p, rank, out var root)) RequestAbility(Mantle, p.transform.position, root);
        }

        /// <summary>
        /// Adjusts the local player's movement velocity. It returns native unchanged when powers
        /// are inactive or the player is not local.
        /// </summary>
        internal Vector3 MoveVelocity(PlayerControllerB p, Vector3 native)
        {
            if (!Active || p != GymPlugin.LocalPlayer) return native;
            var ability = Current(p);
            if (ability is { Start.Kind: Slide })
            {
                if (!p.isSprinting || p.sprintMeter <= 0f || CancelDirection(p)) CancelAbility(p, ability);
                else
                {
                    // Sliding moves 1.2 times the native speed along the direction locked at
                    // start, and turning has no effect on it. Each frame adds native speed times
                    // SlideGain times deltaTime to the debt.
                    float speed = native.magnitude * 1.2f;
                    MakeRoomForSlide(p, ability.Start.Velocity.Value, speed);
                    distanceDebt += native.magnitude * GymBonus.SlideGain * Time.deltaTime;
                    return ability.Start.Velocity.Value * speed;
                }
            }
            if (slideBody) ReleaseEnemyBodies(!p.isPlayerDead);
            // After a slide, the debt is paid back by slowing normal movement. cancel is the
            // distance removed this frame, capped at native speed times RecoveryLoss times
            // deltaTime, and dividing by deltaTime turns it back into a speed taken off along
            // native.
            if (distanceDebt > 0f && native.sqrMagnitude > 1e-4f && Time.deltaTime > 0f)
            {
                float cancel = Mathf.Min(distanceDebt, native.magnitude * GymBonus.RecoveryLoss * Time.deltaTime);
                distanceDebt -= cancel; return native - native.normalized * (cancel / Time.deltaTime);
            }
            return native;
        }

        /// <summary>
        /// Counts a collider as an enemy when it has EnemyAI or EnemyAICollisionDetect anywhere in
        /// its parents.
        /// </summary>
        static bool EnemyBody(Collider collider) => collider.GetComponentInParent<EnemyAI>() || collider.GetComponentInParent<EnemyAICollisionDetect>();
        /// <summary>
        /// Lets the sliding controller pass through enemies. The first overlap uses the body
        /// capsule enlarged by 3 cm: with no enemy in it, and with the buffer not full, the
        /// position is saved as the fallback for ReleaseEnemyBodies.
        /// </summary>
        void MakeRoomForSlide(PlayerControllerB p, Vector3 direction, float speed)
        {
            var body = p.thisController;
            if (slideBody != body) { ReleaseEnemyBodies(false); slideBody = body; lastClearPosition = p.transform.position; }
            Vector3 center = body.bounds.center, half = Vector3.up * Mathf.Max(0f, body.bounds.extents.y - body.radius);
            int count = Physics.OverlapCapsuleNonAlloc(center - half, center + half, body.radius + .03f, nearbyBodies, -1, QueryTriggerInteraction.Ignore);
            bool clear = count < nearbyBodies.Length;
            for (int i = 0; i < count && clear; i++) if (EnemyBody(nearbyBodies[i])) clear = false;
            if (clear) lastClearPosition = p.transform.position;
            // The second capsule reaches one frame of travel plus 12 cm ahead, with a radius of
            // half the height plus the body radius. Each enemy collider it finds is set to ignore
            // the body and remembered, unless layers or the pair already ignore each other.
            float probe = speed * Time.deltaTime + .12f;
            count = Physics.OverlapCapsuleNonAlloc(center, center + direction * probe, body.bounds.extents.y + body.radius, nearbyBodies, -1, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                var collider = nearbyBodies[i];
                if (!EnemyBody(collider) || Physics.GetIgnoreLayerCollision(body.gameObject.layer, collider.gameObject.layer) || ignoredBodies.Contains(collider) || Physics.GetIgnoreCollision(body, collider)) continue;
                Physics.IgnoreCollision(body, collider, true); ignoredBodies.Add(collider);
            }
        }

        /// <summary>
        /// Restores collisions for every remembered collider that still exists, then forgets the
        /// slide body. With resolveOverlap, a body still inside one of them is first moved back to
        /// the last clear position through CharacterController.Move.
        /// </summary>
        void ReleaseEnemyBodies(bool resolveOverlap)
        {
            if (slideBody && ignoredBodies.Count > 0)
            {
                if (resolveOverlap && slideBody.enabled && slideBody.gameObject.activeInHierarchy)
                {
                    var bounds = slideBody.bounds;
                    var top = Vector3.up * Mathf.Max(0f, bounds.extents.y - slideBody.radius);
                    int count = Physics.OverlapCapsuleNonAlloc(bounds.center - top, bounds.center + top, slideBody.radius, nearbyBodies, -1, QueryTriggerInteraction.Ignore);
                    for (int i = 0; i < count; i++) if (ignoredBodies.Contains(nearbyBodies[i])) { slideBody.Move(lastClearPosition - slideBody.transform.position); break; }
                }
                foreach (var body in ignoredBodies) if (body) Physics.IgnoreCollision(slideBody, body, false);
            }
            ignoredBodies.Clear(); slideBody = null;
        }

        /// <summary>
        /// Accepts only static level geometry. Colliders with a rigidbody, or belonging to an item,
        /// door lock, enemy or animated object, are refused as ledge, wall or rope surfaces.
        /// </summary>
        bool Stable(Collider c) => c && !c.attachedRigidbody && !c.GetComponentInParent<GrabbableObject>() && !c.GetComponentInParent<DoorLock>() && !c.GetComponentInParent<EnemyAI>() && !c.GetComponentInParent<Animator>();

        /// <summary>
        /// Casts 0.25 m down from 12 cm above the feet height of the mantle root. A walkable stable
        /// surface there means the ledge still exists.
        /// </summary>
        bool HasLedgeSupport(PlayerControllerB p, Vector3 root)
        {
            float feet = p.thisController.center.y - p.thisController.height * .5f;
            return Physics.Raycast(root + Vector3.up * (feet + .12f), Vector3.down, out var hit, .25f, geometryMask, QueryTriggerInteraction.Ignore) && Stable(hit.collider) && Vector3.Angle(hit.normal, Vector3.up) < p.thisController.slopeLimit;
        }

        /// <summary>
        /// Checks the controller capsule at a position, shrunk to 93% radius and lifted 4 cm off
        /// the floor so the floor itself does not count.
        /// </summary>
        bool LandingClear(PlayerControllerB p, Vector3 at)
        {
            var controller = p.thisController;
            float radius = controller.radius * .93f; Vector3 center = at + controller.center, parts = Vector3.up * (controller.height * .5f - controller.radius);
            return !Physics.CheckCapsule(center - parts + Vector3.up * .04f, center + parts, radius, geometryMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Local entry point that searches from the player's own position along its flattened
        /// forward vector.
        /// </summary>
        internal bool TryLedge(PlayerControllerB p, int rank, out Vector3 root) { return TryLedgeFrom(p, rank, p.transform.position, Flat(p.transform.forward).normalized, out root); }
        /// <summary>
        /// The top probe starts radius + 0.55 m ahead at reach + 2.5 cm above the feet and casts
        /// reach - 0.12 m down. The top therefore has to lie between 14.5 cm and reach + 2.5 cm
        /// above the feet, on stable ground flatter than the slope limit.
        /// </summary>
        bool TryLedgeFrom(PlayerControllerB p, int rank, Vector3 origin, Vector3 direction, out Vector3 root)
        {
            root = default; var controller = p.thisController;
            Vector3 feet = origin + controller.center - Vector3.up * (controller.height * .5f);
            float shoulder = plugin.Looks.TryGetValue(p.actualClientId, out var look) ? look.ShoulderHeight(controller) : controller.height * .8f;
            float reach = shoulder + GymBonus.LedgeReach(rank); float radius = controller.radius;
            // A vertical or zero direction flattens to a length below 0.9 and is rejected.
            if (direction.sqrMagnitude < .9f) return false;
            if (!Physics.Raycast(feet + direction * (radius + .55f) + Vector3.up * (reach + .025f), Vector3.down, out var top, reach - .12f, geometryMask, QueryTriggerInteraction.Ignore)
                || !Stable(top.collider) || Vector3.Angle(top.normal, Vector3.up) >= controller.slopeLimit) return false;
            // A horizontal ray 6 cm below the top edge must hit a stable wall within radius + 0.56
            // m that faces the player. Its normal has to point at least 0.55 back along the
            // direction.
            if (!Physics.Raycast(new Vector3(feet.x, top.point.y - .06f, feet.z), direction, out var wall, radius + .56f, geometryMask, QueryTriggerInteraction.Ignore)
                || !Stable(wall.collider) || Vector3.Dot(wall.normal, -direction) < .55f) return false;
            // The arm must reach from shoulder height to the wall's top. For example, a wall 0.5 m
            // away with its top 0.3 m above the shoulder needs an arm of at least sqrt(0.25 +
            // 0.09), about 0.58 m.
            float vertical = Mathf.Max(0f, top.point.y - feet.y - shoulder);
            float arm = plugin.Looks.TryGetValue(p.actualClientId, out var appearance) ? appearance.ArmReach(controller) : controller.height * .4f;
            if (Flat(wall.point - feet).sqrMagnitude + vertical * vertical > arm * arm) return false;
            // The floor probe starts just past the wall and 0.25 m above the edge point, then
            // casts 0.39 m down. The landing must also lie no higher than the top probe's start.
            if (!Physics.Raycast(wall.point + direction * (radius + .10f) + Vector3.up * .25f, Vector3.down, out var floor, .39f, geometryMask, QueryTriggerInteraction.Ignore)
                || !Stable(floor.collider) || floor.point.y > feet.y + reach + .025f || Vector3.Angle(floor.normal, Vector3.up) >= controller.slopeLimit) return false;

            // Converts the floor point into a transform position that leaves the capsule bottom
            // 3.5 cm above the floor.
            root = floor.point + Vector3.up * (.035f + controller.height * .5f - controller.center.y);
            Vector3 approach = origin; approach.y = root.y; Vector3 parts = Vector3.up * (controller.height * .5f - radius), waist = origin + controller.center;
            float clearanceRadius = radius * .91f;
            // Besides a clear landing, the path must be open both straight up from the start to
            // root height and then across to the root. Both sweeps use 91% of the radius.
            return LandingClear(p, root)
                && !Physics.CapsuleCast(waist - parts, waist + parts, clearanceRadius, Vector3.up, approach.y - origin.y, geometryMask, QueryTriggerInteraction.Ignore)
                && !Physics.CapsuleCast(approach + controller.center - parts, approach + controller.center + parts, clearanceRadius, (root - approach).normalized, (root - approach).magnitude, geometryMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Replaces the local mantler's movement with scripted motion. Its own step is computed one
        /// frame ahead. From phase 0.12 to 0.65 the player rises; from 0.65 to 0.93 the player
        /// moves across. For example, 1.5 s in gives phase 0.5 and about 80% of the rise after
        /// smoothing. Fall values are zeroed each frame.
        /// </summary>
        internal bool MantleStep(PlayerControllerB p, Vector3 native, out Vector3 step)
        {
            step = native; var ability = Current(p);
            if (ability is not { Start.Kind: Mantle } || p != currentOwner) return false;
            float t = Mathf.Clamp01((float)((plugin.Now - ability.Start.Time + Time.deltaTime) / MantleTime));
            var target = ability.Start.Position.Value; var approach = mantleOrigin; approach.y = target.y;
            var current = Vector3.Lerp(mantleOrigin, approach, Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.12f, .65f, t)))
                        + (target - approach) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.65f, .93f, t));
            step = current - p.transform.position; p.fallValue = p.fallValueUncapped = 0f; return true;
        }

        /// <summary>
        /// Gives animation the running pose. Mantle faces from the stored start position toward the
        /// root, and its phase is elapsed time over MantleTime. Only slide and mantle return true.
        /// </summary>
        internal bool Pose(PlayerControllerB p, out int kind, out Vector3 target, out Vector3 forward, out float phase)
        {
            var ability = Current(p); kind = ability?.Start.Kind ?? 0; target = ability?.Start.Position.Value ?? default(Vector3);
            forward = kind == Mantle ? Flat(target - ability.Start.Velocity.Value).normalized : Vector3.zero;
            phase = kind == Mantle ? Mathf.Clamp01((float)((plugin.Now - ability.Start.Time) / MantleTime)) : 0f;
            return kind == Slide || kind == Mantle;
        }

        internal GymPowers(GymPlugin owner) => plugin = owner;

        /// <summary>
        /// Powers are live only after Bind, while the NetworkManager is listening.
        /// </summary>
        bool Active => net && net.IsListening && messages != null;
        /// <summary>
        /// The quick menu is checked only for the local player.
        /// </summary>
        static bool Free(PlayerControllerB p) => p && p.isPlayerControlled && !p.isPlayerDead && !p.inTerminalMenu && !p.inSpecialMenu && !p.isTypingChat && !p.isClimbingLadder && !p.inSpecialInteractAnimation && !p.inAnimationWithEnemy && (p != GymPlugin.LocalPlayer || !p.quickMenuManager || !p.quickMenuManager.isMenuOpen);

        /// <summary>
        /// Calls Dispose first, so rebinding unregisters the previous handlers and clears all state
        /// before registering again.
        /// </summary>
        internal void Bind(NetworkManager network)
        {
            Dispose(); net = network; messages = net.CustomMessagingManager;
            messages.RegisterNamedMessageHandler(Event, ReceiveEvent);
            if (net.IsServer) messages.RegisterNamedMessageHandler(Request, ReceiveRequest);
        }

        /// <summary>
        /// Frame update for every peer. On the server it first stops invalid abilities, then does
        /// local mobility, march credit, ropes, charge release and flex input. It then runs server
        /// timers and places flying items.
        /// </summary>
        internal void Tick()
        {
            if (!Active) return;
            var local = GymPlugin.LocalPlayer;
            if (net.IsServer) StopInvalidAbilities();
            TickMobility(local);
            FlushMarchCredit(false);
            TickRopes(local);
            if (charging)
            {
                // A charge is cancelled if the perk or freedom is lost, the held item changes,
                // training starts, the item activates, or the hold lasts over 15 s. Otherwise
                // releasing the drop input fires it.
                if (!Strong(local) || !Free(local) || local.currentlyHeldObjectServer != charging || plugin.LocalTraining || local.activatingItem || Time.unscaledTime - chargeStarted > 15f) CancelCharge();
                else if (dropAction == null || !dropAction.IsPressed()) ReleaseCharge(local);
            }
            // The flex key toggles: it ends a running flex or asks the server to start one, which
            // needs free hands and at least one completed workout.
            if (local && Keyboard.current != null && Keyboard.current[plugin.FlexKey].wasPressedThisFrame)
            {
                if (Flexing(local.actualClientId)) CancelFlex();
                else if (Free(local) && !local.currentlyHeldObjectServer && !plugin.LocalTraining)
                {
                    if (plugin.LevelOf(local.actualClientId) < 1) plugin.Notice(plugin.T("Ukończ trening, aby odblokować pozę.", "Finish a workout to unlock a pose."));
                    else Send(new PowerMessage { Kind = 3, Sequence = ++sequence });
                }
            }
            // Escape ends the flex, as does any state in which CanFlex fails, including moving off
            // the spot.
            if (local && Flexing(local.actualClientId) && (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame || !CanFlex(local))) CancelFlex();

            if (net.IsServer)
            {
                actorIds.Clear(); actorIds.AddRange(charges.Keys);
                foreach (ulong id in actorIds)
                {
                    var p = plugin.FindPlayer(id); var c = charges[id];
                    // The server discards charges older than 16 s or whose owner lost the perk or
                    // died.
                    if (!Strong(p) || p.isPlayerDead || plugin.Now - c.Start > 16d) { charges.Remove(id); continue; }
                    if (c.Pending != null)
                    {
                        var item = Item(c.Item);
                        // A validated launch waits until the client's drop has actually released
                        // the item. It is dropped if that takes more than 1.5 s.
                        if (item && !item.isHeld && item.playerHeldBy == null) { Launch(p, item, c); charges.Remove(id); }
                        else if (plugin.Now - c.Pending.Time > 1.5) charges.Remove(id);
                    }
                }
                actorIds.Clear();
                // Flexes that expired or can no longer be held are collected and ended by a
                // reliable kind 4 broadcast.
                foreach (var pair in flexes) if (!CanFlex(plugin.FindPlayer(pair.Key)) || plugin.Now > pair.Value.Time + GymRewards.FlexSeconds) actorIds.Add(pair.Key);
                foreach (ulong id in actorIds) Broadcast(new PowerMessage { Kind = 4, Actor = id, Sequence = flexes[id].Sequence }, true);
                if (Time.unscaledTime >= nextSync)
                {
                    nextSync = Time.unscaledTime + .1f;
                    // Every 0.1 s, each flight's state goes out unreliably as kind 6. Broadcast
                    // does not re-apply kind 6 on the server.
                    foreach (var f in flights.Values) if (f.Item && f.Item.IsSpawned) Broadcast(State(f, 6), false);
                }
                if (Time.unscaledTime >= nextPrune)
                {
                    // Every 30 s, damage remainders for objects that are no longer spawned are
                    // pruned.
                    nextPrune = Time.unscaledTime + 30f;
                    foreach (var swing in swings.Values)
                        foreach (ulong id in swing.Remainders.Keys.ToArray())
                            if (!net.SpawnManager.SpawnedObjects.ContainsKey(id)) swing.Remainders.Remove(id);
                }
            }

            // The flights are copied first because RemoveFlight deletes from the dictionary during
            // the loop.
            flightBuffer.Clear(); flightBuffer.AddRange(flights.Values);
            foreach (var flight in flightBuffer)
            {
                if (!flight.Item || !flight.Item.IsSpawned) { RemoveFlight(flight); continue; }
                if (!net.IsServer)
                {
                    // Clients extrapolate ballistically from the last received state, for at most
                    // 0.25 s. The server shows its simulated position.
                    float age = Mathf.Clamp((float)(plugin.Now - flight.Received), 0f, .25f);
                    Attach(flight, flight.Position + flight.Velocity * age + Physics.gravity * (age * age * .5f));
                }
                else Attach(flight, flight.Position);
            }
        }

        /// <summary>
        /// Besides being free, the player needs a completed workout, empty hands, no session, and
        /// must not be sprinting, falling, emoting or crouching. While a flex entry exists, the
        /// player must also stay within about 0.16 m (squared 0.025) of where it started.
        /// </summary>
        bool CanFlex(PlayerControllerB p) => Free(p) && plugin.LevelOf(p.actualClientId) > 0 && !p.currentlyHeldObjectServer && plugin.SessionFor(p.actualClientId) == null && p.isSprinting is not true && p.isFallingFromJump is not true && p.performingEmote is not true && p.isCrouching is not true && (!flexes.TryGetValue(p.actualClientId, out var state) || (p.transform.position - state.Position.Value).sqrMagnitude < .025f);
        static bool Strong(PlayerControllerB p) => GymTrainingPatches.Rank(p, GymPerk.Strongman) > 0;
        static bool CanThrow(PlayerControllerB p, GrabbableObject item) => item.itemProperties && item.grabbable && p.jetpackControls is not true && p.disablingJetpackControls is not true;
        /// <summary>
        /// Matches a Shovel component whose prefab name or item name is "Shovel", ignoring case.
        /// </summary>
        static bool IsWorkShovel(GrabbableObject item) => item is Shovel && item.itemProperties && (item.itemProperties.spawnPrefab && string.Equals(item.itemProperties.spawnPrefab.name, "Shovel", StringComparison.OrdinalIgnoreCase) || string.Equals(item.itemProperties.itemName, "Shovel", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Local drop-input hook. It returns true when the press starts or continues a strong throw
        /// charge. Private fields are read by reflection: a throw in progress blocks it, and so
        /// does a slot switch less than 0.2 s ago.
        /// </summary>
        internal bool BeginDrop(PlayerControllerB p, InputAction.CallbackContext context)
        {
            if (!Active || !Strong(p) || p != GymPlugin.LocalPlayer || !p.IsOwner || !context.performed || !Free(p) || plugin.LocalTraining || p.activatingItem || (bool)AccessTools.Field(typeof(PlayerControllerB), "throwingObject").GetValue(p) || p.isGrabbingObjectAnimation || !p.isHoldingObject) return false;
            var item = p.currentlyHeldObjectServer;
            if (!item || !CanThrow(p, item) || !item.IsSpawned || ShipBuildModeManager.Instance && ShipBuildModeManager.Instance.InBuildMode) return false;
            if ((float)AccessTools.Field(typeof(PlayerControllerB), "timeSinceSwitchingSlots").GetValue(p) < .2f) return false;
            var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
            // Items inside the deposit desk trigger keep the normal drop.
            if (desk && desk.triggerCollider.bounds.Contains(item.transform.position)) return false;
            if (charging) return true;
            // Marks the start of the charge and tells the server which item it is.
            charging = item; dropAction = context.action; chargeStarted = Time.unscaledTime;
            Send(new PowerMessage { Kind = 1, Item = item.NetworkObjectId, Sequence = chargeId = ++sequence });
            return true;
        }

        /// <summary>
        /// Called when drop is released. Below the threshold it cancels the server charge and does
        /// an ordinary drop, onto the desk counter if the item is inside the desk trigger.
        /// Otherwise it drops the item 0.45 m in front of the camera and sends the throw with its
        /// held time and aim.
        /// </summary>
        void ReleaseCharge(PlayerControllerB p)
        {
            var item = charging; float held = Time.unscaledTime - chargeStarted; uint id = chargeId; charging = null; dropAction = null;
            if (!Strong(p) || held < GymRewards.ChargeThreshold)
            {
                Send(new PowerMessage { Kind = 2, Sequence = id });
                var desk = UnityEngine.Object.FindObjectOfType<DepositItemsDesk>();
                if (desk && desk.triggerCollider.bounds.Contains(item.transform.position)) desk.PlaceItemOnCounter(p);
                else p.DiscardHeldObject(false, null, default, true);
                return;
            }
            var forward = p.gameplayCamera.transform.forward;
            var origin = p.gameplayCamera.transform.position + forward * .45f;
            p.DiscardHeldObject(true, null, origin, true);
            Send(new PowerMessage { Kind = 5, Item = item.NetworkObjectId, Sequence = id, Time = held, Velocity = new PowerVector(forward) });
        }

        /// <summary>
        /// The cancel names the current charge id. The server ignores it when that id no longer
        /// matches.
        /// </summary>
        internal void CancelCharge() { if (charging && Active) Send(new PowerMessage { Kind = 2, Sequence = chargeId }); charging = null; dropAction = null; }
        /// <summary>
        /// The stop names the current flex sequence. The server ends the flex only when it still
        /// matches.
        /// </summary>
        internal void CancelFlex() { var local = GymPlugin.LocalPlayer; if (local && Active) Send(new PowerMessage { Kind = 4, Sequence = FlexId(local.actualClientId) }); }

        /// <summary>
        /// On the server, the request is handled directly as if it came from the host's own client
        /// id.
        /// </summary>
        void Send(PowerMessage m)
        {
            if (!Active) return;
            if (net.IsServer) Handle(net.LocalClientId, m); else Write(Request, 0, m);
        }

        /// <summary>
        /// Messages travel as JSON in a 2048-byte buffer. Reliable sends are sequenced, and
        /// unreliable ones are sequenced but may be lost.
        /// </summary>
        void Write(string name, ulong recipient, PowerMessage m, bool reliable = true)
        {
            using var writer = new FastBufferWriter(2048, Allocator.Temp);
            writer.WriteValueSafe(GymJson.Write(m)); messages.SendNamedMessage(name, recipient, writer, reliable ? NetworkDelivery.ReliableSequenced : NetworkDelivery.UnreliableSequenced);
        }

        /// <summary>
        /// Rejects buffers shorter than 4 or longer than 2048 bytes. Any read or parse exception
        /// yields null.
        /// </summary>
        PowerMessage Read(FastBufferReader reader)
        {
            if (reader.Length < 4 || reader.Length > 2048) return null;
            try { reader.ReadValueSafe(out string text); return GymJson.Read<PowerMessage>(text); } catch { return null; }
        }

        /// <summary>
        /// The server handles requests only from ids that are currently connected.
        /// </summary>
        void ReceiveRequest(ulong sender, FastBufferReader reader) { if (!net.IsServer || !net.ConnectedClients.ContainsKey(sender)) return; var message = Read(reader); if (message != null) Handle(sender, message); }
        void ReceiveEvent(ulong sender, FastBufferReader reader) { if (!net.IsServer && sender == NetworkManager.ServerClientId) { var message = Read(reader); if (message != null) Apply(message); } }
        /// <summary>
        /// The server applies each event itself and then sends it to every other client. Kind 6 is
        /// skipped locally because the server's flight already holds that state.
        /// </summary>
        void Broadcast(PowerMessage m, bool reliable = true)
        {
            if (m.Kind != 6) Apply(m);
            foreach (ulong id in net.ConnectedClientsIds) if (id != net.LocalClientId) Write(Event, id, m, reliable);
        }

        /// <summary>
        /// Brings a newly joined client up to date. Flights are sent as kind 5 so the client
        /// creates them.
        /// </summary>
        internal void Snapshot(ulong id)
        {
            if (!Active || !net.IsServer || id == net.LocalClientId) return;
            foreach (var f in flights.Values) Write(Event, id, State(f, 5));
            SnapshotMobility(id); SnapshotRopes(id);
            foreach (var pair in flexes) Write(Event, id, pair.Value);
        }

        /// <summary>
        /// Server dispatcher for requests from clients and the host. Report kinds are checked
        /// first; the other kinds require a live, controlled sender.
        /// </summary>
        void Handle(ulong sender, PowerMessage m)
        {
            if (m.Kind is >= SlideSaved and <= RopeArrived) { AcceptReportEvent(sender, m); return; }
            var p = plugin.FindPlayer(sender);
            if (!p || !p.isPlayerControlled || p.isPlayerDead) return;
            if (m.Kind == TieRope || m.Kind == ClimbRope) { HandleRope(p, m); return; }
            if (IsMobility(m.Kind)) { HandleMobility(p, m); return; }
            if (m.Kind == 1)
            {
                var held = p.currentlyHeldObjectServer;
                // A charge must name the item the sender is holding, and the sender must be
                // strong, free, outside a session and able to throw it.
                if (!Strong(p) || !Free(p) || !held || held.NetworkObjectId != m.Item || !CanThrow(p, held) || plugin.SessionFor(sender) != null) return;
                // A new charge cannot replace one that started less than 0.15 s earlier.
                if (charges.TryGetValue(sender, out var existing) && plugin.Now - existing.Start < .15) return;
                charges[sender] = new Charge { Item = m.Item, Id = m.Sequence, Start = plugin.Now };
            }
            else if (m.Kind == 2)
            {
                if (charges.TryGetValue(sender, out var c) && c.Id == m.Sequence) charges.Remove(sender);
            }
            else if (m.Kind == 5)
            {
                // The throw must match the stored charge's id and item, not be pending already,
                // and have a finite held time. Its aim vector's squared length must be at least
                // 0.5.
                if (!Strong(p) || !charges.TryGetValue(sender, out var c) || c.Id != m.Sequence || c.Item != m.Item || c.Pending != null || !m.Velocity.Valid || m.Velocity.Value.sqrMagnitude < .5f || double.IsNaN(m.Time) || double.IsInfinity(m.Time)) return;
                // The client's held time is capped by the server's own measurement plus a 0.15 s
                // allowance.
                double held = Math.Min(m.Time, plugin.Now - c.Start + .15);
                if (held < GymRewards.ChargeThreshold) return;
                // Stores the held time as whole milliseconds, capped at FullCharge. For example,
                // 0.8 s becomes 800 when FullCharge is larger. Time is reset to server time, which
                // later anchors the 1.5 s pending timeout.
                m.Damage = (int)(Math.Min(GymRewards.FullCharge, held) * 1000d);
                m.Time = plugin.Now;
                c.Pending = m;
            }
            else if (m.Kind == 3)
            {
                if (!CanFlex(p) || Flexing(sender)) return;
                int previous = previousPose.TryGetValue(sender, out int last) ? last : -1;
                // Cycles to the next completed station after the previous pose, starting from 0 on
                // the first flex. For example, with completed bits 0 and 3 and previous 1, station
                // 2 is skipped and 3 is chosen. No completed bit means no flex.
                for (int offset = 1; offset <= GymRules.StationCount; offset++)
                {
                    int id = (previous + offset) % GymRules.StationCount;
                    if ((plugin.CompletedOf(sender) & 1 << id) == 0) continue;
                    previousPose[sender] = id;
                    Broadcast(new PowerMessage { Kind = 3, HitId = id, Actor = sender, Sequence = ++sequence, Time = plugin.Now, Position = new PowerVector(p.transform.position) });
                    return;
                }
            }
            else if (m.Kind == 4)
            {
                if (flexes.TryGetValue(sender, out var f) && f.Sequence == m.Sequence) Broadcast(new PowerMessage { Kind = 4, Actor = sender, Sequence = f.Sequence });
            }
            else if (m.Kind == 8) Melee(sender, p, m);
        }

        /// <summary>
        /// Resolves a spawned network object id to its item, or null.
        /// </summary>
        GrabbableObject Item(ulong id) { return net.SpawnManager.SpawnedObjects.TryGetValue(id, out NetworkObject value) ? value.GetComponent<GrabbableObject>() : null; }

        /// <summary>
        /// Applies an authoritative event on this peer: ropes, mobility and flexes update their
        /// dictionaries, and kind 9 replays a server-approved enemy hit.
        /// </summary>
        void Apply(PowerMessage m)
        {
            if (m.Kind is TieRope or ClimbRope or RemoveRope) { ApplyRope(m); return; }
            if (IsMobility(m.Kind)) { ApplyMobility(m); return; }
            if (m.Kind == 3) { flexes[m.Actor] = m; return; }
            if (m.Kind == 4) { if (flexes.TryGetValue(m.Actor, out var f) && f.Sequence == m.Sequence) flexes.Remove(m.Actor); return; }
            if (m.Kind == 9)
            {
                if (net.SpawnManager.SpawnedObjects.TryGetValue(m.Target, out NetworkObject targetObject))
                {
                    var enemy = targetObject.GetComponent<EnemyAI>(); var owner = plugin.FindPlayer(m.Actor);
                    if (enemy && owner) enemy.HitEnemy(m.Damage, owner, m.Flag, m.HitId);
                }
                return;
            }
            // Kinds 5, 6 and 7 share the flight path, and any of them can create the flight on a
            // peer that missed the launch.
            if (m.Kind != 5 && m.Kind != 6 && m.Kind != 7) return;
            if (finished.TryGetValue(m.Item, out uint usedId) && m.Sequence <= usedId) return;
            if (!flights.TryGetValue(m.Item, out Flight flight))
            {
                var item = Item(m.Item); if (!item) return;
                // The item's grabbable flag and the body's kinematic flag are saved so
                // RemoveFlight can restore them.
                flight = new Flight { Item = item, ItemId = m.Item, Id = m.Sequence, Actor = m.Actor, Origin = m.Position.Value, Rotation = item.transform.rotation, Started = m.Time, Grabbable = item.grabbable, Body = item.propBody };
                flight.Kinematic = flight.Body && flight.Body.isKinematic;
                flight.Anchor = new GameObject("CompanyGym scrap flight").transform;
                // Remote kinematic scrap otherwise keeps integrating a rigidbody around the anchor.
                if (flight.Body) flight.Body.isKinematic = true;
                flights[m.Item] = flight;
            }
            // Updates from another throw of the same item, or older than the last one received,
            // are ignored.
            if (m.Sequence != flight.Id || m.Time < flight.Received) return;
            flight.Position = m.Position.Value; flight.Velocity = m.Velocity.Value; flight.Received = m.Time;
            // A landing finishes the flight and records its sequence, so late sync messages cannot
            // restart it.
            if (m.Kind == 7) { Land(flight, flight.Position); finished[m.Item] = m.Sequence; }
            else Attach(flight, flight.Position);
        }

        /// <summary>
        /// Server-only start of a validated throw. The aim is tilted up before normalizing. The
        /// start point is 1.55 m above the feet plus up to 0.65 m forward, shortened to stop 5 cm
        /// before any geometry the sphere cast hits.
        /// </summary>
        void Launch(PlayerControllerB p, GrabbableObject item, Charge c)
        {
            Vector3 throwDirection = c.Pending.Velocity.Value.normalized;
            throwDirection = (throwDirection + Vector3.up * .18f).normalized;
            Vector3 chest = p.transform.position + Vector3.up * 1.55f;
            Vector3 safeOffset = throwDirection * .65f;
            if (Physics.SphereCast(chest, .18f, throwDirection, out var clear, .65f, geometryMask, QueryTriggerInteraction.Ignore))
                safeOffset = throwDirection * Mathf.Max(0f, clear.distance - .05f);
            Vector3 position = chest + safeOffset;
            // Speed scales with sqrt of gravity over 9.81, using at least 1, so standard gravity
            // gives a factor of 1.
            float scale = Mathf.Sqrt(Mathf.Max(1f, Physics.gravity.magnitude) / 9.81f);
            bool strong = plugin.PerkOf(p.actualClientId) == GymPerk.Strongman; var renderer = item.GetComponentInChildren<Renderer>();
            // The flight radius is 40% of the renderer bounds' half-diagonal, clamped to 0.1 to
            // 0.45. Items without a renderer use 0.15.
            float radius = renderer ? Mathf.Clamp(renderer.bounds.extents.magnitude * .4f, .1f, .45f) : .15f;
            float drop = position.y - p.transform.position.y - radius;
            Vector3 velocity = throwDirection * GymRewards.Speed(plugin.LevelOf(p.actualClientId), c.Pending.Damage / 1000f, item.itemProperties.weight, strong, throwDirection.y, drop) * scale;
            // The launch gets a fresh server sequence, which becomes the flight id on every peer.
            var message = new PowerMessage { Kind = 5, Actor = p.actualClientId, Item = item.NetworkObjectId, Sequence = ++sequence, Time = plugin.Now, Position = new PowerVector(position), Velocity = new PowerVector(velocity) };
            Broadcast(message);
            if (flights.TryGetValue(item.NetworkObjectId, out var flight))
            {
                flight.Radius = radius;
                // Only scrap throws are credited to the thrower's report.
                if (item.itemProperties.isScrap)
                {
                    flight.Thrower = plugin.ReportMember(p);
                    if (flight.Thrower != null) flight.Thrower.Throws++;
                }
            }
        }

        /// <summary>
        /// Server-only flight integration at the fixed step. The move uses the average of the old
        /// and new velocity, and a sphere cast 2.5 cm longer than the move detects hits.
        /// </summary>
        internal void PhysicsTick()
        {
            if (!Active || !net.IsServer) return;
            flightBuffer.Clear(); flightBuffer.AddRange(flights.Values);
            foreach (var flight in flightBuffer)
            {
                if (!flight.Item || !flight.Item.IsSpawned) { RemoveFlight(flight); continue; }
                float dt = Time.fixedDeltaTime;
                Vector3 v = flight.Velocity + Physics.gravity * dt, move = (flight.Velocity + v) * (.5f * dt);
                if (Physics.SphereCast(flight.Position, flight.Radius, move.normalized, out var hit, move.magnitude + .025f, geometryMask, QueryTriggerInteraction.Ignore))
                {
                    // On a hit the item is pushed out along the normal by its radius plus 2.5 cm.
                    flight.Position = hit.point + hit.normal * (flight.Radius + .025f);
                    // It lands on surfaces whose normal's up component exceeds 0.45 while it is
                    // not rising. It is set just above the hit, the horizontal distance from the
                    // origin is credited, and kind 7 is broadcast. Steeper hits reflect at 20%
                    // speed.
                    if (hit.normal.y > .45f && v.y <= 0f)
                    {
                        flight.Position = hit.point + Vector3.up * (.04f + flight.Item.itemProperties.verticalOffset);
                        flight.Thrower?.Land(Flat(hit.point - flight.Origin).magnitude, ExpeditionDay.Label(flight.Item.itemProperties.itemName)); Broadcast(State(flight, 7));
                        continue;
                    }
                    v = Vector3.Reflect(v, hit.normal) * .2f;
                }
                else flight.Position += move;
                flight.Velocity = v;
                // After 10 s, or 100 m below its origin, the item is placed on the ground found
                // within 120 m below a point 2 m above the origin. Failing that, it goes back to
                // the origin.
                if (plugin.Now - flight.Started > 10 || flight.Position.y < flight.Origin.y - 100)
                {
                    if (Physics.Raycast(flight.Origin + Vector3.up * 2, Vector3.down, out var ground, 120, geometryMask, QueryTriggerInteraction.Ignore)) flight.Position = ground.point + Vector3.up * (.04f + flight.Item.itemProperties.verticalOffset);
                    else flight.Position = flight.Origin;
                    Broadcast(State(flight, 7));
                }
                else Attach(flight, flight.Position);
            }
        }

        PowerMessage State(Flight f, int kind) => new PowerMessage { Kind = kind, Actor = f.Actor, Item = f.ItemId, Sequence = f.Id, Time = plugin.Now, Position = new PowerVector(f.Position), Velocity = new PowerVector(f.Velocity) };
        /// <summary>
        /// Holds the item at a position by moving a helper anchor and parenting the item to it. The
        /// item offsets are undone so the item sits exactly there with its launch rotation. It
        /// cannot be grabbed in flight.
        /// </summary>
        void Attach(Flight f, Vector3 position)
        {
            if (!f.Item || !f.Anchor) return;
            var item = f.Item; Quaternion rotation = f.Rotation * Quaternion.Inverse(Quaternion.Euler(item.itemProperties.rotationOffset));
            f.Anchor.SetPositionAndRotation(position - rotation * item.itemProperties.positionOffset, rotation);
            item.parentObject = f.Anchor; item.grabbable = false;
            item.transform.SetPositionAndRotation(position, f.Rotation);
            SetLocation(f, position);
        }

        /// <summary>
        /// Reparents between the elevator and the props container when the item crosses the ship
        /// bounds. Room and elevator flags go through the thrower's SetItemInElevator when that
        /// player is found, and are otherwise set directly.
        /// </summary>
        void SetLocation(Flight f, Vector3 position)
        {
            var item = f.Item; var round = StartOfRound.Instance;
            if (!item || !round) return;
            bool inRoom = round.shipInnerRoomBounds.bounds.Contains(position), inElevator = round.shipBounds.bounds.Contains(position);
            if (item.isInElevator != inElevator) item.transform.SetParent(inElevator ? round.elevatorTransform : round.propsContainer, true);
            if (item.isInShipRoom == inRoom && item.isInElevator == inElevator) return;
            var player = plugin.FindPlayer(f.Actor);
            if (player) player.SetItemInElevator(inRoom, inElevator, item); else { item.isInElevator = inElevator; item.isInShipRoom = inRoom; }
        }

        /// <summary>
        /// Releases the item at its landing spot. Both start and target fall positions are set to
        /// its current local position, and RemoveFlight then restores its saved flags.
        /// </summary>
        void Land(Flight f, Vector3 position)
        {
            var item = f.Item; if (!item) { RemoveFlight(f); return; }
            item.parentObject = null; bool inside = StartOfRound.Instance.shipBounds.bounds.Contains(position);
            item.transform.SetParent(inside ? StartOfRound.Instance.elevatorTransform : StartOfRound.Instance.propsContainer, true);
            item.transform.position = position; SetLocation(f, position);
            item.startFallingPosition = item.transform.localPosition; item.targetFloorPosition = item.transform.localPosition; item.fallTime = .99f; item.reachedFloorTarget = false; item.hasHitGround = false;
            RemoveFlight(f);
        }

        /// <summary>
        /// Detaches the item only from this flight's anchor, restores its flags, and destroys the
        /// anchor.
        /// </summary>
        void RemoveFlight(Flight f)
        {
            if (f.Item)
            {
                if (f.Item.parentObject == f.Anchor) f.Item.parentObject = null;
                f.Item.grabbable = f.Grabbable;
                if (f.Body) f.Body.isKinematic = f.Kinematic;
            }
            flights.Remove(f.ItemId);
            if (f.Anchor) UnityEngine.Object.Destroy(f.Anchor.gameObject);
        }

        /// <summary>
        /// Local hook that forwards a strong player's shovel hit to the server. It uses the active
        /// swing scope for the actor, weapon and swing sequence. It returns false without sending
        /// unless the damage is 1 to 100 and the target is spawned.
        /// </summary>
        internal bool SendMelee(EnemyAI enemy, PlayerControllerB victim, int damage, Vector3 direction, bool sound, int hitId)
        {
            var scope = GymPowerPatches.Current;
            if (!Active || scope == null || !Strong(scope.Actor) || !IsWorkShovel(scope.Weapon) || scope.Actor != GymPlugin.LocalPlayer
                || !scope.Weapon || !scope.Weapon.IsSpawned || damage < 1 || damage > 100) return false;
            var target = enemy ? enemy.NetworkObject : victim ? victim.NetworkObject : null;
            if (!target || !target.IsSpawned) return false;
            Send(new PowerMessage { Kind = 8, Item = scope.Weapon.NetworkObjectId, Sequence = scope.Sequence,
                Target = target.NetworkObjectId, PlayerTarget = victim, Damage = damage, Velocity = new PowerVector(direction), Flag = sound, HitId = hitId });
            return true;
        }

        /// <summary>
        /// Server-side melee. The attacker must hold that strong shovel, with the target within 8 m
        /// (squared 64). A player target must be alive and not the attacker; an enemy must be
        /// alive.
        /// </summary>
        void Melee(ulong sender, PlayerControllerB p, PowerMessage m)
        {
            var weapon = p.currentlyHeldObjectServer;
            if (!weapon || weapon.NetworkObjectId != m.Item || !Strong(p) || !IsWorkShovel(weapon) || !m.Velocity.Valid || m.Damage < 1 || m.Damage > 100
                || !net.SpawnManager.SpawnedObjects.TryGetValue(m.Target, out var targetObject)) return;
            var enemy = targetObject.GetComponent<EnemyAI>();
            var player = targetObject.GetComponent<PlayerControllerB>();
            if (m.PlayerTarget ? !player || player == p || player.isPlayerDead : !enemy || enemy.isEnemyDead) return;
            if ((targetObject.transform.position - p.transform.position).sqrMagnitude > 64f) return;
            if (!swings.TryGetValue(sender, out Swing swing)) swings[sender] = swing = new Swing();
            // Hits that share a swing sequence form one batch. A new sequence is accepted only if
            // it is newer and at least 0.3 s after the previous batch started.
            if (swing.Id != m.Sequence)
            {
                // A delayed swing from the previous batch must not split or refund the next one.
                if (swing.Id != 0 && (m.Sequence < swing.Id || plugin.Now - swing.Time < .3)) return;
                swing.Id = m.Sequence; swing.Time = plugin.Now; swing.Targets.Clear();
            }
            // Each target can be hit once per batch.
            if (!swing.Targets.Add(m.Target)) return;
            var shovel = (Shovel)weapon; int stock = shovel.shovelHitForce;
            // The claimed damage must equal what a stock shovel would deal. For players this
            // depends on the hit force: 20 at force 2 or less, 30 at 4 or less, otherwise 100. For
            // enemies it is the force itself.
            int expected = m.PlayerTarget ? stock <= 2 ? 20 : stock <= 4 ? 30 : 100 : stock;
            if (m.Damage != expected) return;
            // GymRewards.Damage carries a per-target remainder across swings. Zero remainders are
            // removed to keep the map small.
            int remainder; swing.Remainders.TryGetValue(m.Target, out remainder);
            int level = plugin.PerkOf(sender) == GymPerk.Strongman ? plugin.LevelOf(sender) : 0;
            int result = GymRewards.Damage(expected, level, ref remainder);
            if (remainder != 0) swing.Remainders[m.Target] = remainder; else swing.Remainders.Remove(m.Target);
            if (player)
            {
                // The flag is raised only for the duration of the RPC call and is reset in finally
                // even if the call throws.
                GymPowerPatches.Applying = true;
                try { player.DamagePlayerFromOtherClientServerRpc(result, m.Velocity.Value, (int)p.playerClientId); }
                finally { GymPowerPatches.Applying = false; }
            }
            else
            {
                var report = plugin.ReportMember(p); if (report != null) report.Hits++;
                // The host applies the hit locally only for its own swings. A client attacker
                // instead gets a kind 9 event, and Apply replays the hit on that client.
                if (sender == net.LocalClientId) enemy.HitEnemy(result, p, m.Flag, m.HitId);
                enemy.HitEnemyClientRpc(result, (int)p.playerClientId, m.Flag, m.HitId);
                if (sender != net.LocalClientId) Write(Event, sender, new PowerMessage { Kind = 9, Target = m.Target, Actor = sender, Damage = result, Flag = m.Flag, HitId = m.HitId });
            }
        }

        /// <summary>
        /// Unbinds and resets everything. Each flying item is released with its fall target set to
        /// its floor position below.
        /// </summary>
        public void Dispose()
        {
            charging = null; dropAction = null;
            if (messages != null) { messages.UnregisterNamedMessageHandler(Request); messages.UnregisterNamedMessageHandler(Event); }
            foreach (var f in flights.Values.ToArray())
            {
                if (f.Item)
                {
                    f.Item.startFallingPosition = f.Item.transform.localPosition;
                    var floor = f.Item.GetItemFloorPosition(); f.Item.targetFloorPosition = f.Item.transform.parent ? f.Item.transform.parent.InverseTransformPoint(floor) : floor; f.Item.fallTime = 0f;
                }
                RemoveFlight(f);
            }
            ClearMobility();
            messages = null; net = null; charges.Clear(); flexes.Clear(); previousPose.Clear(); swings.Clear(); finished.Clear(); flightBuffer.Clear(); actorIds.Clear();
        }

        /// <summary>
        /// Returns true while the player is sliding. The first damaging hit on a local player who
        /// could die is reported once as a save.
        /// </summary>
        internal bool BlockSlideHit(PlayerControllerB p, bool damaging)
        {
            var ability = Current(p);
            if (ability is not { Start.Kind: Slide }) return false;
            if (damaging && p == GymPlugin.LocalPlayer && !p.isPlayerDead && p.AllowPlayerDeath()) ReportOnce(ability, SlideSaved);
            return true;
        }

        /// <summary>
        /// Reports a climb once the mantler is within 10 cm (squared 0.01) of the root.
        /// </summary>
        internal void ReachedLedge(PlayerControllerB p)
        {
            var ability = Current(p);
            if (ability is { Start.Kind: Mantle } && (p.transform.position - ability.Start.Position.Value).sqrMagnitude < .01f)
                ReportOnce(ability, LedgeReached);
        }

        /// <summary>
        /// ReportSent limits each ability to one report from this client.
        /// </summary>
        void ReportOnce(Ability ability, int kind) { if (ability.ReportSent) return; ability.ReportSent = true; Send(new PowerMessage { Kind = kind, Sequence = ability.Start.Sequence }); }

        /// <summary>
        /// Uses a recovery divisor of 4 whenever a march leader exists. For a local walker helped
        /// by another runner, it records that runner and stores (sprintTime + 4) / (sprintTime +
        /// original) for MeasureMarchGain. For example, sprintTime 5 and original 10 give 0.6.
        /// </summary>
        internal float RecoveryDivisor(float original, PlayerControllerB walker)
        {
            var leader = MarchLeader(walker);
            if (walker == GymPlugin.LocalPlayer)
            {
                marchSource = leader != null && leader.Start.Actor != walker.actualClientId ? leader : null;
                if (marchSource != null) normalRecoveryRatio = (walker.sprintTime + 4f) / (walker.sprintTime + original);
            }
            return leader != null ? 4f : original;
        }

        /// <summary>
        /// Credits the recovery beyond what the stored ratio gives, clamped to a 0..1 meter and
        /// counted in points of 100. For example, gain 0.01 at meter 0.5 with ratio 0.6 credits 0.4
        /// points. The source is cleared every call, so each frame must be measured again.
        /// </summary>
        internal float MeasureMarchGain(float gain, PlayerControllerB p)
        {
            if (marchSource == null || p != GymPlugin.LocalPlayer) return gain;
            float helped = Mathf.Clamp01(p.sprintMeter + gain) - Mathf.Clamp01(p.sprintMeter + gain * normalRecoveryRatio);
            if (helped > 0f)
            {
                if (creditSource != marchSource) FlushMarchCredit(true);
                creditSource = marchSource;
                creditPoints += 100f * helped;
            }
            marchSource = null;
            return gain;
        }

        /// <summary>
        /// Sends buffered credit when forced, when 0.5 s has passed since the last send, or when
        /// the source march has ended. The batch number rises with each send so the server can
        /// discard repeats.
        /// </summary>
        void FlushMarchCredit(bool force)
        {
            if (creditPoints <= 0f || !force && plugin.Now < nextCredit && creditSource.End > plugin.Now) return;
            var start = creditSource.Start;
            var message = new PowerMessage { Kind = MarchHelp, Target = start.Actor, Sequence = start.Sequence, Item = ++creditBatch, Time = creditPoints };
            creditSource = null; creditPoints = 0f; nextCredit = plugin.Now + .5;
            Send(message);
        }

        /// <summary>
        /// Server bookkeeping for reports. A ride counts only if it matches the approved site and
        /// request and arrives within 3 s, and the rider is not the owner.
        /// </summary>
        void AcceptReportEvent(ulong sender, PowerMessage m)
        {
            var sourcePlayer = plugin.FindPlayer(sender);
            if (!sourcePlayer) return;
            if (m.Kind == RopeArrived)
            {
                if (!approvedRides.TryGetValue(sender, out var ride) || ride.Site != m.Sequence || ride.Request != m.Item) return;
                approvedRides.Remove(sender);
                if (plugin.Now - ride.Time > 3d) return;
                var owner = plugin.ReportMember(ride.Owner); string member = plugin.IdentityFor(sourcePlayer);
                if (owner != null && member != null && member != ride.Owner) { owner.Rides++; owner.Riders.Add(member); }
                return;
            }
            // Help reports describe the runner named in Target, and other reports describe the
            // sender. The ability must match by sequence and be no more than 2 s past its end.
            ulong subject = m.Kind == MarchHelp ? m.Target : sender;
            if (!abilities.TryGetValue(subject, out var ability) || ability.Start.Sequence != m.Sequence || plugin.Now > ability.End + 2) return;
            var report = plugin.ReportMember(plugin.FindPlayer(subject));
            if (report == null) return;
            if (m.Kind == MarchHelp)
            {
                // Help must concern a march, come from someone other than the runner, and be worth
                // more than 0 and at most 100 points. Each helper's batch number must increase.
                if (ability.Start.Kind != March || sender == subject || !(m.Time > 0) || !(m.Time <= 100d)) return;
                string member = plugin.IdentityFor(sourcePlayer);
                if (member == null) return;
                var receipts = ability.MarchReceipts ?? (ability.MarchReceipts = new Dictionary<ulong, ulong>());
                if (receipts.TryGetValue(sender, out ulong previousBatch) && m.Item <= previousBatch) return;
                receipts[sender] = m.Item;
                report.Stamina += (float)m.Time; report.Followers.Add(member);
                return;
            }
            // Dodges and climbs count once per ability, and only when the report kind matches the
            // ability's kind.
            if (ability.Reported) return;
            if (m.Kind == SlideSaved && ability.Start.Kind == Slide) report.Dodges++;
            else if (m.Kind == LedgeReached && ability.Start.Kind == Mantle) report.Climbs++;
            else return;
            ability.Reported = true;
        }

        /// <summary>
        /// Rope checks also treat the interactable layer as solid, so rope triggers and other
        /// interactables block a site.
        /// </summary>
        int RopeMask => geometryMask | 1 << LayerMask.NameToLayer("InteractableObject");

        /// <summary>
        /// While not landed, the server broadcasts RemoveRope with sequence 0 to clear every rope,
        /// and other peers clear whatever is left locally. While landed, the rope key sends a
        /// TieRope request that either rigs a rope or packs the player's own.
        /// </summary>
        void TickRopes(PlayerControllerB p)
        {
            if (!GymPlugin.Landed)
            {
                if (ropes.Count > 0 && net.IsServer) Broadcast(new PowerMessage { Kind = RemoveRope }, true);
                else if (ropes.Count > 0 || cordMaterial || anchorMaterial) ClearRopes();
                return;
            }
            if (!p || !p.IsOwner || GymTrainingPatches.Rank(p, GymPerk.Agile) == 0) return;
            var keyboard = Keyboard.current; var gamepad = Gamepad.current;
            bool intent = keyboard != null && plugin.RopeKey.Value != Key.None && keyboard[plugin.RopeKey.Value].wasPressedThisFrame
                       || gamepad != null && gamepad[plugin.RopeButton.Value].wasPressedThisFrame;
            if (!intent || !Eligible(p) || Current(p) != null) return;
            if (!p.thisController.isGrounded) { plugin.Notice(plugin.T("Stań na podłożu, żeby rozwinąć lub zwinąć linę.", "Stand on solid ground to rig or pack your rope.")); return; }
            Send(new PowerMessage { Kind = TieRope, Position = new PowerVector(p.transform.position), Velocity = new PowerVector(p.transform.forward) });
        }

        /// <summary>
        /// Finds a stable surface below the point with a normal up component above 0.74, that is,
        /// flatter than about 42 degrees.
        /// </summary>
        bool Surface(Vector3 start, float distance, out RaycastHit hit)
        { return Physics.Raycast(start, Vector3.down, out hit, distance, RopeMask, QueryTriggerInteraction.Ignore) && Stable(hit.collider) && hit.normal.y > .74f; }
        static Vector3 Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up);
        /// <summary>
        /// Turns a surface point into the transform position that leaves the body FootClearance
        /// above it.
        /// </summary>
        static Vector3 FeetToRoot(Vector3 surface, CharacterController body)
        { return surface + Vector3.up * (FootClearance + body.height * .5f - body.center.y); }
        /// <summary>
        /// Sweeps an upright capsule from one point to another. It is at least 2.5 m tall with 96%
        /// of the radius, and it is checked at the start, along the sweep and at the end.
        /// </summary>
        bool FreePassage(CharacterController body, Vector3 from, Vector3 to)
        {
            float radius = body.radius * .96f, height = Mathf.Max(2.5f, body.height);
            Vector3 low = from + Vector3.up * (FootClearance + radius), high = from + Vector3.up * (FootClearance + height - radius), delta = to - from;
            return !Physics.CheckCapsule(low, high, radius, RopeMask, QueryTriggerInteraction.Ignore)
                && (delta.sqrMagnitude < 1e-4f || !Physics.CapsuleCast(low, high, radius, delta.normalized, delta.magnitude, RopeMask, QueryTriggerInteraction.Ignore))
                && !Physics.CheckCapsule(low + delta, high + delta, radius, RopeMask, QueryTriggerInteraction.Ignore);
        }
        /// <summary>
        /// The climb path goes straight up from the bottom to top height, then across to the top.
        /// </summary>
        bool RopePath(CharacterController body, Vector3 bottom, Vector3 top)
        { Vector3 bend = new Vector3(bottom.x, top.y, bottom.z); return FreePassage(body, bottom, bend) && FreePassage(body, bend, top); }

        /// <summary>
        /// Walks forward from the player's standing surface in 0.2 m steps, for up to 1.4 m, to the
        /// first spot with no floor within 0.4 m below. Just past that edge there must be stable
        /// ground at least 0.8 m lower, and a wall facing outward.
        /// </summary>
        bool FindRopeSite(PlayerControllerB p, Vector3 at, Vector3 facing, out Vector3 top, out Vector3 bottom)
        {
            top = bottom = default; var body = p.thisController; Vector3 direction = Flat(facing).normalized;
            if (direction.sqrMagnitude < .9f || !Surface(at + Vector3.up * .25f, .5f, out var start)) return false;
            Vector3 low = start.point;
            for (int step = 1; step <= 7; step++)
            {
                Vector3 probe = low + direction * (.2f * step);
                if (Surface(probe + Vector3.up * .25f, .65f, out _)) continue;
                Vector3 past = probe + direction * (body.radius + .12f);
                if (!Surface(past + Vector3.up * .18f, float.PositiveInfinity, out var bottomSurface) || low.y - bottomSurface.point.y < 0.8f) return false;
                if (!Physics.Raycast(past - Vector3.up * .3f, -direction, out var wall, body.radius + .56f, RopeMask, QueryTriggerInteraction.Ignore) || !Stable(wall.collider) || Vector3.Dot(wall.normal, direction) < .5f) return false;
                // The top anchor is set back from the wall by the body radius plus 12 cm, and
                // searched from 0.3 m above the starting ground.
                Vector3 onWall = wall.point - direction * (body.radius + .12f); onWall.y = low.y + .3f;
                if (!Surface(onWall, .67f, out var topSurface)) return false;
                top = topSurface.point; bottom = bottomSurface.point;
                return RopePath(body, bottom, top);
            }
            return false;
        }

        /// <summary>
        /// The climber must be on the same side of the facility entrance as the rope and within
        /// UseRadius horizontally. They must be within 1.2 m of the bottom's height and at least
        /// 0.45 m below the top.
        /// </summary>
        static bool AtFoot(PlayerControllerB p, CrewRope rope)
        {
            if (p.isInsideFactory != rope.Site.Flag || Flat(p.transform.position - rope.Bottom).sqrMagnitude > UseRadius * UseRadius || Mathf.Abs(p.transform.position.y - rope.Bottom.y) >= 1.2f) return false;
            return p.transform.position.y < rope.Top.y - .45f;
        }
        bool BottomAccessible(PlayerControllerB p, CrewRope rope)
        { return AtFoot(p, rope) && Surface(rope.Bottom + Vector3.up * .16f, .32f, out _) && Surface(p.transform.position + Vector3.up * .3f, .8f, out var ground) && FreePassage(p.thisController, ground.point, rope.Bottom); }

        /// <summary>
        /// Accepts a landing near the probe only if the climb path reaches it and no other live
        /// player stands within about 0.89 m horizontally and 1.8 m vertically.
        /// </summary>
        bool ExitAvailable(PlayerControllerB p, CrewRope rope, Vector3 probe, out Vector3 exit)
        {
            exit = default;
            if (!Surface(probe + Vector3.up * .3f, .55f, out var landing) || !RopePath(p.thisController, rope.Bottom, landing.point)) return false;
            exit = FeetToRoot(landing.point, p.thisController);
            foreach (var player in StartOfRound.Instance.allPlayerScripts)
                if (player && player != p && player.isPlayerControlled && !player.isPlayerDead && player.isInsideFactory == p.isInsideFactory
                    && Mathf.Abs(player.transform.position.y - exit.y) < 1.8f && Flat(player.transform.position - exit).sqrMagnitude < .8f) return false;
            return true;
        }
        /// <summary>
        /// Tries the top itself, then 1 m further away from the drop, then 1 m to each side.
        /// </summary>
        bool FindExit(PlayerControllerB p, CrewRope rope, out Vector3 exit)
        {
            Vector3 direction = Flat(rope.Top - rope.Bottom).normalized, side = Vector3.Cross(Vector3.up, direction);
            return ExitAvailable(p, rope, rope.Top, out exit) || ExitAvailable(p, rope, rope.Top + direction, out exit)
                || ExitAvailable(p, rope, rope.Top + side, out exit) || ExitAvailable(p, rope, rope.Top - side, out exit);
        }

        /// <summary>
        /// Packing needs the end within PackRadius and a clear chest-height line to it.
        /// </summary>
        bool WithinPackReach(Vector3 feet, Vector3 end)
        {
            if ((feet - end).sqrMagnitude > PackRadius * PackRadius) return false;
            Vector3 chest = Vector3.up * .7f;
            return !Physics.Linecast(feet + chest, end + chest, RopeMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// The owner's own transform is trusted. For other players, whichever of the server-side or
        /// local position is closer to the reported one is used.
        /// </summary>
        static Vector3 RopeUserPosition(PlayerControllerB p, Vector3 reported)
        {
            Vector3 local = p.transform.position; if (p.IsOwner) return local;
            Vector3 server = p.transform.parent ? p.transform.parent.TransformPoint(p.serverPlayerPosition) : p.serverPlayerPosition;
            return (server - reported).sqrMagnitude < (local - reported).sqrMagnitude ? server : local;
        }

        /// <summary>
        /// Server-side rope request. Each crew identity can have one rope. A second request near
        /// either end of it packs it, and elsewhere is refused with a notice.
        /// </summary>
        void HandleRope(PlayerControllerB p, PowerMessage m)
        {
            if (!GymPlugin.Landed || !Eligible(p) || Current(p) != null) return;
            ulong actor = p.actualClientId;
            if (m.Kind == TieRope)
            {
                if (GymTrainingPatches.Rank(p, GymPerk.Agile) == 0 || !m.Position.Valid || !m.Velocity.Valid) return;
                var body = RopeUserPosition(p, m.Position.Value);
                if ((m.Position.Value - body).sqrMagnitude > 1) return;
                string crew = plugin.IdentityFor(p); if (crew == null) return;
                CrewRope owned = null;
                foreach (var existing in ropes.Values) if (existing.OwnerKey == crew) { owned = existing; break; }
                if (owned != null)
                {
                    // The rigger removes their own rope from either end.
                    if (p.isInsideFactory == owned.Site.Flag && (WithinPackReach(body, owned.Top) || WithinPackReach(body, owned.Bottom)))
                    {
                        Broadcast(new PowerMessage { Kind = RemoveRope, Sequence = owned.Site.Sequence });
                        plugin.SendNotice(actor, plugin.T("Lina zwinięta.", "Rope packed."));
                        return;
                    }
                    plugin.SendNotice(actor, plugin.T("Najpierw wróć po swoją linę. Możesz ją zwinąć przy dowolnym końcu.", "Collect your rope first. You can pack it at either end."));
                    return;
                }
                if (!FindRopeSite(p, m.Position.Value, m.Velocity.Value, out var top, out var bottom))
                { plugin.SendNotice(actor, plugin.T("Spójrz znad krawędzi na wolne przejście w dół.", "Face out over an edge with a clear drop to solid ground.")); return; }
                // Position holds the top, Velocity the bottom and Flag the indoor state. Broadcast
                // applies it first, which creates the ropes entry that OwnerKey is then written
                // into.
                var site = new PowerMessage { Kind = TieRope, Actor = actor, Sequence = ++sequence, Position = new PowerVector(top), Velocity = new PowerVector(bottom), Flag = p.isInsideFactory };
                Broadcast(site);
                ropes[site.Sequence].OwnerKey = crew;
                var report = plugin.ReportMember(p); if (report != null) report.Ropes++;
                return;
            }
            // A climb needs an existing rope model and a player standing at its accessible foot.
            if (!ropes.TryGetValue(m.Sequence, out var current) || !current.Model) return;
            if (!BottomAccessible(p, current)) return;
            if (!FindExit(p, current, out var exit))
            { plugin.SendNotice(actor, plugin.T("Przejście po linie lub miejsce na górze jest zajęte.", "Clear the rope route and make room at the top.")); return; }
            var message = new PowerMessage { Kind = ClimbRope, Actor = actor, Sequence = m.Sequence, Item = m.Item, Position = new PowerVector(exit) };
            string member = plugin.IdentityFor(p);
            // A ride on someone else's rope is remembered so the climber's RopeArrived report can
            // credit the owner.
            if (plugin.ReportMember(current.OwnerKey) != null && current.OwnerKey != member) approvedRides[actor] = new RideReceipt { Owner = current.OwnerKey, Site = m.Sequence, Request = m.Item, Time = plugin.Now };
            // The approved climb goes only to the requester, or is applied directly when the host
            // requested it.
            if (actor == net.LocalClientId) ApplyRope(message); else Write(Event, actor, message);
        }

        /// <summary>
        /// RemoveRope with sequence 0 clears every rope. TieRope ignores sites that already exist,
        /// such as snapshot replays.
        /// </summary>
        void ApplyRope(PowerMessage m)
        {
            if (m.Kind == RemoveRope) { if (m.Sequence == 0) ClearRopes(); else DropRope(m.Sequence); return; }
            if (m.Kind == TieRope)
            {
                if (ropes.ContainsKey(m.Sequence)) return;
                ropes[m.Sequence] = new CrewRope { Site = m, Model = BuildRope(m) }; return;
            }
            var local = GymPlugin.LocalPlayer;
            // A climb applies only to the local player it names, and only for the request it
            // answers. The path and foot access are checked again locally before teleporting.
            if (!local || local.actualClientId != m.Actor || ropeUseRequest != m.Item || !GymPlugin.Landed || !Eligible(local) || !ropes.TryGetValue(m.Sequence, out var rope) || !BottomAccessible(local, rope)) return;
            ropeUseRequest = 0;
            // Turns the exit position back into the surface point so the path check matches the
            // server's.
            Vector3 bodyCenter = m.Position.Value - Vector3.up * (FootClearance + local.thisController.height * .5f - local.thisController.center.y);
            if (!RopePath(local.thisController, rope.Bottom, bodyCenter)) return;
            local.fallValue = local.fallValueUncapped = 0f;
            local.TeleportPlayer(m.Position.Value);
            // Report only the player who actually completed the climb.
            if ((local.transform.position - m.Position.Value).sqrMagnitude < .09f) Send(new PowerMessage { Kind = RopeArrived, Sequence = m.Sequence, Item = m.Item });
        }

        /// <summary>
        /// Called by the rope's interact trigger. Each use mints a new request id that the reply
        /// must echo.
        /// </summary>
        void UseRope(PlayerControllerB p, PowerMessage site)
        {
            if (!Active || p != GymPlugin.LocalPlayer || !Eligible(p) || !GymPlugin.Landed) return;
            ropeUseRequest = ++sequence;
            Send(new PowerMessage { Kind = ClimbRope, Sequence = site.Sequence, Item = ropeUseRequest });
        }
        void SnapshotRopes(ulong id)
        {
            if (!GymPlugin.Landed) return;
            foreach (var rope in ropes.Values) Write(Event, id, rope.Site);
        }
        /// <summary>
        /// The model is deactivated at once because Destroy only takes effect at the end of the
        /// frame.
        /// </summary>
        void DropRope(uint siteId)
        {
            if (!ropes.TryGetValue(siteId, out var rope)) return;
            if (rope.Model) { rope.Model.SetActive(false); UnityEngine.Object.Destroy(rope.Model); }
            ropes.Remove(siteId);
        }
        void ClearRopes()
        {
            foreach (var rope in ropes.Values) if (rope.Model) { rope.Model.SetActive(false); UnityEngine.Object.Destroy(rope.Model); }
            ropes.Clear(); ropeUseRequest = 0;
            if (cordMaterial) UnityEngine.Object.Destroy(cordMaterial);
            if (anchorMaterial) UnityEngine.Object.Destroy(anchorMaterial);
            cordMaterial = anchorMaterial = null;
        }
        /// <summary>
        /// Uses HDRP/Lit when present, otherwise Standard. The colour is set through _BaseColor
        /// when the shader has it.
        /// </summary>
        static Material RopeMaterial(Color color)
        {
            var shader = Shader.Find("HDRP/Lit") ?? Shader.Find("Standard"); if (!shader) return null;
            var result = new Material(shader);
            if (result.HasProperty("_BaseColor")) result.SetColor("_BaseColor", color); else result.color = color;
            return result;
        }
        /// <summary>
        /// A Unity cylinder primitive is 2 units tall, so a y scale of half the length spans from
        /// one point to the other. Its collider is removed, and layer 2 keeps it out of raycasts.
        /// </summary>
        static void Strand(Transform parent, Vector3 from, Vector3 to, float radius, Material mat)
        {
            Vector3 delta = to - from; var piece = GameObject.CreatePrimitive(PrimitiveType.Cylinder); piece.name = "Cord"; piece.layer = 2;
            var collider = piece.GetComponent<Collider>(); collider.enabled = false; UnityEngine.Object.Destroy(collider);
            piece.transform.SetParent(parent, false); piece.transform.position = (from + to) * .5f;
            piece.transform.rotation = Quaternion.FromToRotation(Vector3.up, delta.normalized);
            piece.transform.localScale = new Vector3(radius * 2, delta.magnitude * .5f, radius * 2);
            if (mat) piece.GetComponent<Renderer>().sharedMaterial = mat;
        }
        /// <summary>
        /// Builds the rope visual: a two-strand anchor at the top, a cord down to the bottom, and
        /// up to four coil bands 0.19 m apart that stay below the cord's bend.
        /// </summary>
        GameObject BuildRope(PowerMessage site)
        {
            if (!cordMaterial) cordMaterial = RopeMaterial(new Color(.92f, .48f, .09f));
            if (!anchorMaterial) anchorMaterial = RopeMaterial(new Color(.23f, .25f, .28f));
            var root = new GameObject("Company Gym crew rope"); Vector3 top = site.Position.Value, bottom = site.Velocity.Value;
            root.transform.position = bottom; Vector3 away = Flat(bottom - top).normalized, across = Vector3.Cross(Vector3.up, away);
            Vector3 midAnchor = top + Vector3.up * .14f, cord = new Vector3(bottom.x, midAnchor.y, bottom.z) - away * .2f, pack = bottom + Vector3.up * .24f - away * .2f;
            Strand(root.transform, top + .1f * across, midAnchor, .055f, anchorMaterial);
            Strand(root.transform, midAnchor, top - .1f * across, .055f, anchorMaterial);
            Strand(root.transform, midAnchor, cord, .033f, cordMaterial);
            Strand(root.transform, cord, pack, .033f, cordMaterial);
            for (int i = 0; i < 4 && pack.y + i * .19f + .09f < cord.y; i++)
                Strand(root.transform, pack + Vector3.up * (i * .19f), pack + Vector3.up * (i * .19f + .085f), .058f, anchorMaterial);
            // The interaction box stands at the bottom. It is at most 1.95 m tall, centred at most
            // 1.1 m up, and offset 0.2 m away from the wall.
            var use = new GameObject("Climb crew rope"); use.transform.SetParent(root.transform, false);
            use.transform.position = bottom + Vector3.up * Mathf.Min(1.1f, (top.y - bottom.y) * .5f) - away * .2f;
            use.layer = LayerMask.NameToLayer("InteractableObject"); use.tag = "InteractTrigger";
            var box = use.AddComponent<BoxCollider>(); box.isTrigger = true;
            box.size = new Vector3(.48f, Mathf.Min(1.95f, top.y - bottom.y), .48f);
            var trigger = use.AddComponent<InteractTrigger>();
            trigger.oneHandedItemAllowed = trigger.twoHandedItemAllowed = true;
            trigger.specialCharacterAnimation = false;
            trigger.holdInteraction = false;
            trigger.cooldownTime = .15f;
            trigger.currentCooldownValue = -1f;
            trigger.hoverTip = plugin.T("Wejd\u017a po linie", "Climb rope") + " [E]";
            // AddComponent bypasses Unity's serialized InteractTrigger defaults.
            var vanilla = UnityEngine.Object.FindObjectOfType<StartMatchLever>();
            if (vanilla && vanilla.triggerScript) trigger.hoverIcon = vanilla.triggerScript.hoverIcon;
            trigger.onInteract = new InteractEvent();
            // The listener captures the site message, so the climb request names this rope's
            // sequence.
            trigger.onInteract.AddListener(p => UseRope(p, site));
            return root;
        }

        /// <summary>
        /// A running or finished ability. Start is the server's start message, End is when it ends,
        /// ReportSent guards client reports, Reported guards server counts, and MarchReceipts keeps
        /// the last batch number per helper.
        /// </summary>
        sealed class Ability
        {
            internal PowerMessage Start;
            internal double End;
            internal bool ReportSent, Reported;
            internal Dictionary<ulong, ulong> MarchReceipts;
        }
        /// <summary>
        /// Pending is set once the server has validated the throw. It stays set until the item
        /// leaves the thrower's hand or the 1.5 s timeout passes.
        /// </summary>
        sealed class Charge { internal ulong Item; internal uint Id; internal double Start; internal PowerMessage Pending; }
        /// <summary>
        /// A server melee batch: its swing sequence, start time, targets already hit, and damage
        /// remainders per target.
        /// </summary>
        sealed class Swing { internal uint Id; internal double Time; internal readonly HashSet<ulong> Targets = new(); internal readonly Dictionary<ulong, int> Remainders = new(); }
        /// <summary>
        /// A thrown item's flight. It holds the launch sequence, the current position and velocity,
        /// and the time of the last update. It also keeps the item's original grabbable and
        /// kinematic flags and the report that is credited on landing.
        /// </summary>
        sealed class Flight
        {
            internal GrabbableObject Item;
            internal Transform Anchor;
            internal ulong Actor, ItemId;
            internal uint Id;
            internal Vector3 Position, Velocity, Origin;
            internal Quaternion Rotation;
            internal double Started, Received;
            internal float Radius;
            internal bool Grabbable, Kinematic;
            internal Rigidbody Body;
            internal ExpeditionResult Thrower;
        }
        /// <summary>
        /// Server receipt for a climb on another crew's rope, matched by site and request id within
        /// 3 s.
        /// </summary>
        sealed class RideReceipt
        {
            internal string Owner;
            internal uint Site;
            internal ulong Request;
            internal double Time;
        }
        /// <summary>
        /// A rigged rope. The site message's position and velocity fields hold its top and bottom,
        /// and OwnerKey is set only on the server.
        /// </summary>
        sealed class CrewRope
        {
            internal PowerMessage Site;
            internal GameObject Model;
            internal string OwnerKey;
            internal Vector3 Top => Site.Position.Value;
            internal Vector3 Bottom => Site.Velocity.Value;
        }
    }
}
