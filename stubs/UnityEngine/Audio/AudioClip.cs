// Stand-in for the Unity engine (UnityEngine): AudioClip holding its samples, and AudioSettings' DSP clock.
using System;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        float[] data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;

        /// <summary>
        /// The stream flag is ignored: every clip keeps all its samples in memory, interleaved as
        /// lengthSamples × channels floats.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency of a clip must be larger than 0");
            return new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[(long)lengthSamples * channels] };
        }

        // offsetSamples counts sample frames (one value per channel each), as in Unity.
        public bool SetData(float[] data, int offsetSamples) => Copy(data, this.data, offsetSamples, true);

        bool Copy(float[] from, float[] to, int offsetSamples, bool set)
        {
            if (from == null || to == null || offsetSamples < 0 || offsetSamples > samples) return false;
            long at = (long)offsetSamples * channels;
            long n = Math.Min(set ? from.Length : to.Length, this.data.Length - at);
            if (set) Array.Copy(from, 0, to, at, n); else Array.Copy(from, at, to, 0, n);
            return true;
        }
    }

    public static class AudioSettings
    {
        // Advances with game time at every EngineLoop.FrameEnded, which also advances playing sources.
        public static double dspTime { get; private set; }

        static AudioSettings()
        {
            // Unlike Unity, whose dspTime follows the audio hardware clock, dspTime here grows by
            // the scaled Time.deltaTime. A timeScale of 0 therefore stalls it, along with every
            // playing source.
            EngineLoop.FrameEnded += () => { dspTime += Time.deltaTime; AudioSource.Advance(Time.deltaTime); };
            EngineLoop.Resetting += () => { dspTime = 0; AudioSource.Clear(); };
        }

        internal static void Hook() { }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff }
    public enum AudioType { UNKNOWN = 0, OGGVORBIS = 14 }
}
