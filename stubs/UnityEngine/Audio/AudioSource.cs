// Stand-in for the Unity engine (UnityEngine): AudioSource keeping play state (nothing is heard, custom curves are not kept), AnimationCurve, Keyframe.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Audio;

namespace UnityEngine
{
    public sealed class AudioSource : Behaviour
    {
        AudioClip _clip;
        double pos, startAt;
        bool playing;
        readonly List<(AudioClip clip, float volumeScale, double time, double elapsed)> shots = new List<(AudioClip, float, double, double)>();
        static readonly List<AudioSource> active = new List<AudioSource>();

        public float volume = 1, pitch = 1, spatialBlend, dopplerLevel = 1, spread, reverbZoneMix = 1, minDistance = 1, maxDistance = 500;
        public bool loop, playOnAwake = true;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public AudioMixerGroup outputAudioMixerGroup;

        public AudioClip clip
        {
            get => _clip;
            set { if (value != _clip) { _clip = value; playing = false; pos = 0; } }
        }
        public float time { get => (float)pos; set => pos = Math.Max(0, value); }
        public int timeSamples
        {
            get => _clip ? (int)(pos * _clip.frequency) : 0;
            set => pos = _clip ? Math.Max(0, value) / (double)_clip.frequency : 0;
        }
        public bool isPlaying => playing || shots.Count > 0;

        // Stand-in only: the last PlayOneShot of this source, and everything playing now (sources and one-shots in progress).
        public (AudioClip clip, float volume) LastOneShot { get; private set; }
        public static IEnumerable<(AudioSource source, AudioClip clip, float volume)> Playing
        {
            get
            {
                foreach (var s in active.ToArray())
                {
                    if (!s) continue;
                    if (s.playing) yield return (s, s._clip, s.volume);
                    foreach (var o in s.shots) yield return (s, o.clip, s.volume * o.volumeScale);
                }
            }
        }

        public void Play() => Start(double.NegativeInfinity);
        public void PlayScheduled(double time) => Start(time);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f)
        {
            if (!clip) return;
            LastOneShot = (clip, volumeScale);
            shots.Add((clip, volumeScale, AudioSettings.dspTime, 0));
            Track();
        }

        public void Stop() { playing = false; pos = 0; shots.Clear(); }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) { }

        void Start(double at)
        {
            if (!_clip) return;
            if (pos >= _clip.length) pos = 0;
            playing = true; startAt = at;
            Track();
        }

        void Track() { AudioSettings.Hook(); if (!active.Exists(a => ReferenceEquals(a, this))) active.Add(this); }

        internal static void Advance(float dt)
        {
            double now = AudioSettings.dspTime;
            for (int k = active.Count - 1; k >= 0; k--)
            {
                var s = active[k];
                if (!s || !s.isActiveAndEnabled) { if (s) s.Stop(); active.RemoveAt(k); continue; }
                if (s.playing && now > s.startAt)
                {
                    double len = s._clip ? s._clip.length : 0;
                    // Playback moves with scaled game time once per frame, unlike Unity's audio
                    // clock. On the first frame after a PlayScheduled start, only the part of the
                    // frame past startAt counts, e.g. 0.004 s rather than a whole 0.016 s frame.
                    s.pos += Math.Min(dt, now - s.startAt) * s.pitch;
                    if (len <= 0) s.Stop();
                    else if (s.loop) s.pos = (s.pos % len + len) % len;
                    else if (s.pos >= len || s.pos < 0) { s.playing = false; s.pos = 0; }
                }
                for (int i = s.shots.Count - 1; i >= 0; i--)
                {
                    var o = s.shots[i];
                    o.elapsed += dt * Math.Abs(s.pitch);
                    if (!o.clip || o.elapsed >= o.clip.length) s.shots.RemoveAt(i); else s.shots[i] = o;
                }
                if (!s.isPlaying) active.RemoveAt(k);
            }
        }

        internal static void Clear() => active.Clear();
    }

    public struct Keyframe
    {
        /// <summary>
        /// Unlike Unity, the time and value are not stored; every Keyframe is empty.
        /// </summary>
        public Keyframe(float time, float value) { }
    }

    public class AnimationCurve
    {
        /// <summary>
        /// Unlike Unity, the keys are dropped, so the curve holds and evaluates nothing.
        /// </summary>
        public AnimationCurve(params Keyframe[] keys) { }
    }
}
