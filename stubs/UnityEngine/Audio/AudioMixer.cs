// Stand-in for the Unity engine (UnityEngine.Audio): AudioMixer with named groups (plain storage).
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();

        // Stand-in only: a mixer starts with its "Master" group; AddGroup adds "Master/<name>".
        public AudioMixer() => AddGroup(null);
        public AudioMixerGroup AddGroup(string name)
        {
            var g = new AudioMixerGroup { name = name == null ? "Master" : name, path = name == null ? "Master" : "Master/" + name };
            groups.Add(g);
            return g;
        }

        // Groups whose path ("Master/Child") contains subPath, as Unity matches them.
        public AudioMixerGroup[] FindMatchingGroups(string subPath) =>
            groups.FindAll(g => g.path.Contains(subPath ?? "", StringComparison.OrdinalIgnoreCase)).ToArray();
    }

    public class AudioMixerGroup : Object
    {
        internal string path;
    }
}
