/*
 * Plays the selected radio track on two looping 3D speakers, loading each ogg clip lazily from a
 * Radio folder next to the mod's assembly. Tick has to run every frame. It polls any pending load,
 * starts both speakers at the sample matching the time elapsed since the plugin's TrackStart, and
 * splits the volume between them by distance to the local listener. When music is off or the track
 * isn't ready, it fades out and stops. Dispose aborts loading and destroys the loaded clips.
 */
using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace CompanyGym
{
    sealed class GymMusic : IDisposable
    {
        internal static readonly string[] Titles = { "Take the Lead", "Enter the Party", "EDM Detection Mode", "Rhinoceros" };
        const float RadioGain = 1.92f;
        UnityWebRequest loading;
        readonly GymPlugin plugin;
        internal readonly AudioSource Source;
        internal readonly AudioSource Other;
        /// <summary>
        /// The requested field holds the track index of the web request in flight, and playing
        /// holds the index last started, with -1 for none.
        /// </summary>
        int requested = -1;
        /// <summary>
        /// A track marked failed is never requested again for the lifetime of this instance.
        /// </summary>
        readonly bool[] failed = new bool[Titles.Length];
        readonly AudioClip[] clips = new AudioClip[Titles.Length];
        int playing = -1;

        internal GymMusic(GymPlugin owner, Transform left, Transform right)
        {
            plugin = owner; Source = Speaker(left); Other = Speaker(right);
        }

        /// <summary>
        /// Each speaker starts silent and fully 3D. Its custom rolloff keeps full volume out to 30%
        /// of the 23 m maxDistance, falls to .4 at 65% and reaches silence at 23 m.
        /// </summary>
        static AudioSource Speaker(Transform root)
        {
            var source = root.gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false; source.loop = true; source.volume = 0;
            source.spatialBlend = 1; source.dopplerLevel = 0; source.spread = 65;
            source.priority = 192; source.reverbZoneMix = .12f;
            source.rolloffMode = AudioRolloffMode.Custom; source.minDistance = 5; source.maxDistance = 23;
            source.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                new AnimationCurve(new Keyframe(0, 1), new Keyframe(.3f, 1),
                    new Keyframe(.65f, .4f), new Keyframe(1, 0)));
            // The mixer is read by reflection. If SoundManager, the field, the mixer or a Master
            // group is missing, the source keeps its default output.
            var field = typeof(SoundManager).GetField("diageticMixer",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            var mixer = SoundManager.Instance && field != null ?
                field.GetValue(SoundManager.Instance) as UnityEngine.Audio.AudioMixer : null;
            var groups = mixer ? mixer.FindMatchingGroups("Master") : null;
            if (groups != null && groups.Length > 0) source.outputAudioMixerGroup = groups[0];
            return source;
        }

        /// <summary>
        /// Load never blocks and only returns true once the clip exists, so Tick calls it every
        /// frame until then. Only one request exists at a time, and asking for a different track
        /// aborts the pending one.
        /// </summary>
        bool Load(int track)
        {
            if (requested != track && loading != null)
            {
                loading.Abort(); loading.Dispose(); loading = null;
            }
            if (clips[track]) return true;
            if (failed[track]) return false;
            if (loading == null)
            {
                string file = Path.Combine(Path.GetDirectoryName(typeof(GymMusic).Assembly.Location), "Radio",
                    "Radio" + (track + 1) + ".ogg");
                requested = track;
                loading = UnityWebRequestMultimedia.GetAudioClip(new Uri(file).AbsoluteUri, AudioType.OGGVORBIS);
                ((DownloadHandlerAudioClip)loading.downloadHandler).compressed = true;
                loading.SendWebRequest();
            }
            // The request is still running, so the next Tick polls it again.
            if (!loading.isDone) return false;
            try
            {
                // A failed request or an empty clip marks the track failed and logs the error. The
                // finally block releases the request in both cases.
                if (loading.result != UnityWebRequest.Result.Success) throw new IOException(loading.error);
                var clip = DownloadHandlerAudioClip.GetContent(loading);
                if (!clip || clip.samples <= 0) throw new IOException("Empty track " + Titles[track]);
                clip.name = Titles[track];
                clips[track] = clip;
            }
            catch (Exception ex) { failed[track] = true; plugin.LogMusicFailure(ex); }
            finally { loading.Dispose(); loading = null; }
            return clips[track];
        }

        internal void Tick(double now, float dt)
        {
            if (!Source || !Other) return;
            int track = plugin.Track;
            // Example: MusicVolume .5 gives clamp(.96) × .85 = .816 at the default radio percent.
            // A higher percent scales this up linearly, with no clamp.
            float gain = plugin.MusicEnabled ? Mathf.Clamp01(plugin.MusicVolume * RadioGain) *
                .85f * (plugin.RadioVolumePercent / (float)GymSnapshot.DefaultRadioPercent) : 0;
            // Volumes move 1.92 units per second, so a fade from 1 to 0 takes about .52 s.
            float step = Mathf.Max(0, dt) * RadioGain;
            if (gain == 0 || !Load(track))
            {
                // Nothing was playing, so there is nothing to fade.
                if (playing < 0) return;
                Source.volume = Mathf.MoveTowards(Source.volume, 0, step);
                Other.volume = Mathf.MoveTowards(Other.volume, 0, step);
                if (Source.volume + Other.volume <= 0) { Source.Stop(); Other.Stop(); playing = -1; }
                return;
            }
            // A restart happens on a track change or after the source stopped, such as after a
            // fade-out.
            if (playing != track || !Source.isPlaying)
            {
                var clip = clips[track];
                // The offset is the elapsed time modulo the clip length, converted to samples.
                // Example: 100 s elapsed on a 90 s clip at 44100 Hz gives 10 s, which is sample
                // 441000.
                int sample = (int)(Math.Max(0, now - plugin.TrackStart) % clip.length * clip.frequency) % clip.samples;
                Source.Stop(); Other.Stop();
                Source.clip = Other.clip = clip; Source.timeSamples = Other.timeSamples = sample;
                // Both speakers are scheduled on the same DSP time 40 ms ahead, so they start
                // sample-aligned.
                double start = AudioSettings.dspTime + .04;
                Source.PlayScheduled(start); Other.PlayScheduled(start);
                playing = track;
            }

            var listener = GymPlugin.LocalPlayer;
            // With no local camera, the ear sits at Source, so Source takes nearly all of the
            // volume.
            var ear = listener && listener.gameplayCamera ? listener.gameplayCamera.transform.position : Source.transform.position;
            // Volume is shared by inverse squared distance, and the +1 avoids dividing by zero at
            // a speaker. For example, at 1 m from Source and 3 m from Other, toSource = 2 and toOther =
            // 10, so Source gets 10/12 ≈ .83.
            float toSource = 1f + Vector3.SqrMagnitude(ear - Source.transform.position);
            float toOther = 1f + Vector3.SqrMagnitude(ear - Other.transform.position);
            float sourcePower = toOther / (toSource + toOther);
            Source.volume = Mathf.MoveTowards(Source.volume, gain * sourcePower, step);
            Other.volume = Mathf.MoveTowards(Other.volume, gain * (1 - sourcePower), step);
        }

        public void Dispose()
        {
            if (loading != null) { loading.Abort(); loading.Dispose(); loading = null; }
            if (Source) { Source.Stop(); Source.clip = null; }
            if (Other) { Other.Stop(); Other.clip = null; }
            foreach (AudioClip clip in clips) if (clip) UnityEngine.Object.Destroy(clip);
        }
    }
}
