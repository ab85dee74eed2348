using System.IO;
using UnityEngine;

namespace CompanyGym
{
    // Reads a clip's raw PCM16 mono 24 kHz samples out of this assembly's manifest resources
    // and builds an AudioClip from them.
    internal static class GymAudio
    {
        // Scales a signed 16-bit sample to the -1..1 float range.
        private const float Pcm16ToFloat = 1f / 32768f;

        internal static AudioClip Load(string name, string label)
        {
            using (Stream s = typeof(GymAudio).Assembly.GetManifestResourceStream("CompanyGym.Audio." + name))
            using (BinaryReader r = new BinaryReader(s))
            {
                // Two bytes per sample, and an odd trailing byte is ignored; 48000 bytes give
                // 24000 samples, one second.
                float[] samples = new float[s.Length / 2];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = r.ReadInt16() * Pcm16ToFloat;
                // This rate must match the resource data, or playback pitch and speed shift.
                AudioClip clip = AudioClip.Create(label, samples.Length, 1, 24000, false);
                clip.SetData(samples, 0);
                return clip;
            }
        }
    }
}
