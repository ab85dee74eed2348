/*
 * Plays effort sounds for gym stations on every Tick: equipment contacts and wheel loops at the
 * station's transform, and breaths at the player's helmet. Tick keeps one Playback slot per
 * station and resets it when the session id or attempt changes. It turns the stretch of time since
 * the previous tick into motion cycles through GymMotion. A sound fires when that cycle count
 * passes a per-station phase point. TickMachine drives wheel loops and contact hits, and
 * TickBreath picks a breath clip from the station kind, set progress and a rotating take.
 * AudioSources are added lazily, clips are loaded once and cached, and Dispose tears both down.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;

namespace CompanyGym
{
    // Physical contacts and breaths follow the simulated work cadence; every
    // source is spatialised at its station or at the player's helmet.
    internal sealed class GymEffortAudio : IDisposable
    {
        /// <summary>
        /// Station indices: the names Sprint through Elliptical are used in kind checks, and any
        /// index below Sprint counts as a lift.
        /// </summary>
        private const int Stations = GymRules.StationCount, Sprint = 6, Beam = 7, Box = 8,
            Row = 9, Bike = 10, Elliptical = 11;

        /// <summary>
        /// Per-station recipe. ContactPhase is where in a cycle a contact fires, and Contacts is
        /// how many contacts fall in each motion cycle. BreathPhase places the breath within a
        /// breath cycle, and BreathCycles is the minimum number of motion cycles per breath. Wheel
        /// names an optional loop, and AlternateContact is swapped in on every other contact.
        /// </summary>
        private sealed class StationSound
        {
            internal readonly string Contact, AlternateContact, Wheel;
            internal readonly float ContactPhase, ContactGain, BreathPhase;
            internal readonly int Contacts, BreathCycles;
            internal StationSound(
                string contact,
                float phase,
                float gain,
                float breathPhase,
                int contacts = 1,
                int breathCycles = 1,
                string wheel = null,
                string alternate = null)
            {
                Contact = contact;
                ContactPhase = phase;
                ContactGain = gain;
                BreathPhase = breathPhase;
                Contacts = contacts;
                BreathCycles = breathCycles;
                Wheel = wheel;
                AlternateContact = alternate;
            }
        }

        /// <summary>
        /// Run holds the session id and is 0 while idle. LastTime is the previous tick time,
        /// NextContact is the earliest time another contact may play, and VoiceLevel is the current
        /// breath loudness, reapplied as the volume setting changes.
        /// </summary>
        private struct Playback
        {
            internal AudioSource Voice, Contact, Wheel;
            internal uint Run;
            internal int Attempt;
            internal double LastTime, NextContact;
            internal float VoiceLevel;
        }

        /// <summary>
        /// Indexed by station number, so the order must match the station indices; for example,
        /// entry 6 is Sprint's belt step.
        /// </summary>
        private static readonly StationSound[] Sounds = {
            new StationSound("BenchCollars", .52f, .57f, .56f, breathCycles: 1, alternate: "BenchCollarsB"),
            new StationSound("DeadliftPlatform", .975f, .83f, .09f, breathCycles: 1, alternate: "DeadliftPlatformB"),
            new StationSound("PressStack", .97f, .68f, .10f, breathCycles: 1, alternate: "PressStackB"),
            new StationSound("DumbbellGrip", .49f, .38f, .14f),
            new StationSound("SquatSleeve", .55f, .55f, .60f, breathCycles: 1, alternate: "SquatSleeveB"),
            new StationSound("PullupFrame", .13f, .42f, .10f),
            new StationSound("BeltStep", .015f, .64f, .53f, 2, 2, "BeltMotor"),
            new StationSound("BeamSole", .012f, .41f, .50f, 2, 1),
            new StationSound("BoxLanding", .42f, .76f, .18f),
            new StationSound("RowDrive", .055f, .73f, .16f),
            new StationSound("Crank", .50f, .46f, .25f, 2, 2, "BikeWheel"),
            new StationSound("EllipticalSlide", .15f, .49f, .30f, 2, 2, "EllipticalWheel")
        };

        /// <summary>
        /// Each array holds three takes, picked by the values 0 to 2 in TakeOrder.
        /// </summary>
        private static readonly string[]
            LiftBreaths = { "Breath1", "Breath2", "Breath3" },
            CardioBreaths = { "CardioBreath1", "CardioBreath2", "CardioBreath3" },
            MaskDraw = { "MaskDraw1", "MaskDraw2", "MaskDraw3" },
            LoadExhale = { "LoadExhale1", "LoadExhale2", "LoadExhale3" },
            RunDraw = { "RunDraw1", "RunDraw2", "RunDraw3" },
            RunPuff = { "RunPuff1", "RunPuff2", "RunPuff3" },
            RunHard = { "RunHard1", "RunHard2", "RunHard3" };

        // Adjacent recording segments vary deliberately; the simulated cycle,
        // not a wall timer, still decides when each breath becomes audible.
        private static readonly int[] TakeOrder = { 0, 2, 1, 0, 1, 2 };

        /// <summary>
        /// Loaded clips keyed by name, so each file is loaded at most once.
        /// </summary>
        private readonly Dictionary<string, AudioClip> clips = new Dictionary<string, AudioClip>();
        private readonly Playback[] stations = new Playback[Stations];

        /// <summary>
        /// Expects now to rise between calls. A missing session, or a plugin that is not ready,
        /// releases that station's sources.
        /// </summary>
        internal void Tick(
            GymPlugin plugin,
            Transform[] origins,
            AudioMixerGroup mixer,
            double now)
        {
            bool ready = plugin.Ready;
            float voiceGain = plugin.EffortVolume, machineGain = plugin.EquipmentVolume;

            for (int i = 0; i < stations.Length; i++)
            {
                ref Playback state = ref stations[i];
                GymSession session = ready ? plugin.Sessions[i] : null;
                if (session == null)
                {
                    if (state.Run != 0) Release(ref state);
                    continue;
                }
                // A different session on the same station gets fresh sources rather than the
                // previous run's ones.
                if (state.Run != 0 && state.Run != session.Id) Release(ref state);

                // The look-back is capped at 0.18 s, so after a long gap between ticks only a
                // crossing from the last 0.18 s can still sound, instead of a stale one.
                double before = Math.Max(state.LastTime, now - .18);
                // On a new run or attempt, the window opens just before Started, so a crossing at
                // the very start of the set can fire.
                if (state.Run != session.Id || state.Attempt != session.Attempt)
                {
                    before = Math.Max(session.Started - .001, now - .18);
                    state.Run = session.Id;
                    state.Attempt = session.Attempt;
                }
                state.LastTime = now;
                double elapsed = now - session.Started;
                // During rest, or outside the set's time span, sounds stop but the sources are
                // kept for reuse.
                if (session.Resting || elapsed < 0 || elapsed >= session.SetSeconds)
                {
                    Stop(state.Voice); Stop(state.Contact); Stop(state.Wheel);
                    continue;
                }

                StationSound sound = Sounds[i];
                float cycles = MotionCycles(session, now),
                    lastCycles = MotionCycles(session, before);
                if (machineGain > 0)
                    TickMachine(ref state, sound, origins[i], mixer, session,
                        lastCycles, cycles, machineGain, now);
                else
                {
                    Stop(state.Contact);
                    Stop(state.Wheel);
                }

                GymAppearance look;
                // The voice source sits on the helmet, so it is destroyed when there is no look,
                // no helmet, or zero voice volume.
                if (voiceGain <= 0 ||
                    !plugin.Looks.TryGetValue(session.Player, out look) ||
                    !look.Helmet)
                {
                    Remove(ref state.Voice);
                    continue;
                }
                // A changed helmet needs a new source, because Source attaches to the given
                // transform.
                if (state.Voice && state.Voice.transform != look.Helmet)
                    Remove(ref state.Voice);
                TickBreath(ref state, sound, look.Helmet, mixer, session,
                    lastCycles, cycles, voiceGain, now);
            }
        }

        /// <summary>
        /// The wheel loop starts at the offset matching time into the set. Its level ramps with the
        /// nearer of set start and set end, times tempo, over 0.32. At tempo 1 and 0.16 s in,
        /// active is 0.5, which gives a volume of gain×0.15 and a pitch of 0.93.
        /// </summary>
        private void TickMachine(
            ref Playback state,
            StationSound sound,
            Transform origin,
            AudioMixerGroup mixer,
            GymSession session,
            float before,
            float cycles,
            float gain,
            double now)
        {
            if (sound.Wheel != null)
            {
                AudioSource wheel = Source(ref state.Wheel, origin, mixer);
                if (!wheel.isPlaying)
                {
                    wheel.clip = Clip(sound.Wheel);
                    wheel.loop = true;
                    wheel.time = (float)((now - session.Started) % wheel.clip.length);
                    wheel.Play();
                }
                float active = Mathf.Clamp01(
                    (float)Math.Min(now - session.Started,
                        session.Started + session.SetSeconds - now) *
                    session.Tempo / .32f);
                wheel.volume = gain * .30f * active;
                wheel.pitch = .86f + .14f * active + .065f * (session.Tempo - 1);
            }
            // Reapplies the volume setting to a contact that is still ringing.
            if (state.Contact) state.Contact.volume = gain * sound.ContactGain;
            // Enforces a gap of at least 0.145 s between contacts.
            if (now < state.NextContact) return;

            // Scaling by Contacts gives several hits per cycle. For example, with 2 contacts at
            // phase .015 and cycles going from 3.4 to 3.6, the scaled range is 6.8 to 7.2, which
            // passes 7.015, so count is 7.
            int count = Crossing(before * sound.Contacts,
                cycles * sound.Contacts, sound.ContactPhase);
            string contact = sound.Contact;
            // A box jump also lands on the mat at 0.88 of each cycle. That landing replaces the
            // regular contact in the same tick, and count becomes the whole cycle number.
            if (session.Station == Box &&
                Crossing(before, cycles, .88f) >= 0)
            { contact = "MatLanding"; count = Mathf.FloorToInt(cycles); }
            if (count < 0) return;

            // Odd values of count plus attempt use the alternate clip, so successive hits
            // alternate between the two recordings.
            if (sound.AlternateContact != null && ((count + session.Attempt) & 1) != 0)
                contact = sound.AlternateContact;

            AudioSource source = Source(ref state.Contact, origin, mixer);
            // Pitch steps between -2.2%, 0 and +2.2% by (count + attempt) mod 3, and rises 3.5%
            // per unit of tempo above 1.
            source.pitch = 1 + .022f * ((count + session.Attempt) % 3 - 1) +
                .035f * (session.Tempo - 1);
            source.volume = gain * sound.ContactGain;
            Play(source, Clip(contact));
            state.NextContact = now + .145;
        }

        /// <summary>
        /// cadence is how many motion cycles one breath spans, raised so that each breath lasts at
        /// least about 1.45 s. For example, 30 cycles over 20 s gives ceil(2.175) = 3. The release
        /// point sits 0.46 of a breath cycle before the target, and crossing it plays an in-drawn
        /// breath.
        /// </summary>
        private void TickBreath(
            ref Playback state,
            StationSound sound,
            Transform helmet,
            AudioMixerGroup mixer,
            GymSession session,
            float before,
            float cycles,
            float gain,
            double now)
        {
            if (state.Voice) state.Voice.volume = gain * state.VoiceLevel;

            bool lift = session.Station < Sprint,
                machine = session.Station == Sprint ||
                session.Station == Bike ||
                session.Station == Elliptical,
                metabolic = lift && (session.Recovered || session.Series == 2);
            float finalCycles = MotionCycles(session,
                    session.Started + session.SetSeconds);
            int cadence = Math.Max(sound.BreathCycles,
                    Mathf.CeilToInt(1.45f * finalCycles / (float)session.SetSeconds)),
                takeCycle = Mathf.RoundToInt(finalCycles) - 1;
            // For metabolic lifts, the target is shifted by takeCycle mod cadence so that a breath
            // falls on the last rep, where heavy below can fire.
            float target = (sound.BreathPhase + (metabolic ? takeCycle % cadence : 0)) / cadence,
                release = Mathf.Repeat(target - .46f, 1);
            int targetCrossing = Crossing(before / cadence, cycles / cadence, target),
                releaseCrossing = Crossing(before / cadence, cycles / cadence, release);
            if (targetCrossing < 0 && releaseCrossing < 0) return;

            bool releaseDraw = targetCrossing < 0;
            int phase = releaseDraw ? releaseCrossing : targetCrossing;
            // The seed mixes session, player and attempt. Release draws are offset by 2, so draws
            // and exhales step through TakeOrder out of line with each other.
            uint draw = session.Id + (uint)session.Player + (uint)session.Attempt;
            int take = TakeOrder[(draw + (uint)phase + (releaseDraw ? 2u : 0u)) %
                (uint)TakeOrder.Length];
            // A recovered session measures progress within this set only; otherwise progress spans
            // all SeriesCount series.
            float visibleSet = Mathf.Clamp01(
                    (float)((now - session.Started) / session.SetSeconds)),
                progress = session.Recovered ? visibleSet :
                    (session.Series + visibleSet) / GymRules.SeriesCount;
            bool heavy = !releaseDraw && metabolic &&
                Mathf.FloorToInt(cycles) == takeCycle;
            string breath; float delay = 0;
            // Player parity picks the heavy clip and how far into it playback starts.
            if (heavy)
            {
                bool evenPlayer = session.Player % 2 == 0;
                breath = evenPlayer ? "Heavy" : "HeavyAlt";
                delay = evenPlayer ? .285f : .365f;
            }
            else if (releaseDraw)
                breath = (machine ? RunDraw : MaskDraw)[take];
            else if (machine)
                breath = (progress > .58f ? RunHard : RunPuff)[take];
            else if ((lift || session.Station == Row) && progress > .45f)
                breath = LoadExhale[take];
            else
            {
                // This is 0.54 times the seconds per breath cycle. Above 1.03, which means breath
                // cycles longer than about 1.9 s, lifts use the slower lift breaths.
                float tempo = .54f * cadence * (float)session.SetSeconds / finalCycles;
                breath = lift && tempo > 1.03f ?
                    LiftBreaths[take] : CardioBreaths[take];
            }
            // The base level depends on the station kind and grows by up to 0.15 with progress.
            // Release draws play at 65%, and takes 0 to 2 scale the level by 0.97 to 1.03.
            state.VoiceLevel =
                (session.Station == Beam ? .32f :
                    lift ? .54f : .50f) +
                .15f * progress;
            state.VoiceLevel *= releaseDraw ? .65f : 1; state.VoiceLevel *= .97f + .03f * take;
            AudioSource voice = Source(ref state.Voice, helmet, mixer);
            // Each player (mod 4) and each take gets a slightly different pitch.
            voice.pitch = .965f + .018f * (session.Player % 4) + .009f * take;
            voice.volume = gain * state.VoiceLevel;
            Play(voice, Clip(breath), delay);
        }

        /// <summary>
        /// Chooses the GymMotion cycle counter that matches the station kind; every station not
        /// listed uses rep cycles.
        /// </summary>
        private static float MotionCycles(GymSession session, double time)
        {
            if (session.Station == Sprint)
                return GymMotion.RunCycles(session, time);
            if (session.Station == Beam)
                return GymMotion.BalanceCycles(session, time);
            if (session.Station == Bike ||
                session.Station == Elliptical)
                return GymMotion.PedalCycles(session, time);
            return GymMotion.RepCycles(session, time);
        }

        /// <summary>
        /// Returns the index of the latest cycle whose phase point lies in (before, current], or -1
        /// if none does. For example, with before 2.3, current 2.7 and phase .5, floor(2.2) = 2 is
        /// greater than floor(1.8) = 1, so it returns 2.
        /// </summary>
        private static int Crossing(float before, float current, float phase)
        {
            int cycle = Mathf.FloorToInt(current - phase);
            return cycle > Mathf.FloorToInt(before - phase) ? cycle : -1;
        }

        private AudioClip Clip(string name)
        {
            AudioClip clip;
            if (!clips.TryGetValue(name, out clip))
                clips.Add(name, clip = GymAudio.Load(name, "Company Gym / " + name));
            return clip;
        }

        /// <summary>
        /// Creates a fully 3D source on the origin's object, with linear fall-off from 1.2 to 9 m
        /// and no Doppler shift.
        /// </summary>
        private static AudioSource Source(
            ref AudioSource source,
            Transform origin,
            AudioMixerGroup mixer)
        {
            if (source) return source;
            source = origin.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false; source.spatialBlend = 1;
            source.dopplerLevel = 0; source.reverbZoneMix = .08f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1.2f; source.maxDistance = 9;
            source.outputAudioMixerGroup = mixer;
            return source;
        }

        /// <summary>
        /// Restarts the source from the given offset, replacing whatever it was playing.
        /// </summary>
        private static void Play(AudioSource source, AudioClip clip, float offset = 0)
        {
            source.clip = clip; source.time = offset; source.Play();
        }

        private static void Stop(AudioSource source)
        {
            if (source && source.isPlaying) source.Stop();
        }

        /// <summary>
        /// Destroys the component and nulls the field, so the next Source call builds a new one.
        /// </summary>
        private static void Remove(ref AudioSource source)
        {
            if (source) { source.Stop(); UnityEngine.Object.Destroy(source); }
            source = null;
        }

        /// <summary>
        /// Resetting the state sets Run to 0, which marks the slot idle and forces a fresh start on
        /// the next session.
        /// </summary>
        private static void Release(ref Playback state)
        {
            Remove(ref state.Voice); Remove(ref state.Contact);
            Remove(ref state.Wheel);
            state = new Playback();
        }

        /// <summary>
        /// Releases every station's sources, then destroys and forgets the cached clips; a later
        /// Tick would load clips again on demand.
        /// </summary>
        public void Dispose()
        {
            for (int i = 0; i < stations.Length; i++) Release(ref stations[i]);
            foreach (AudioClip clip in clips.Values) UnityEngine.Object.Destroy(clip);
            clips.Clear();
        }
    }
}
