// Stand-in for UnityEngine's AudioSource, AudioClip, AudioMixer and AudioMixerGroup (Unity is not available here):
// nothing is heard. A source and a mixer keep what the code sets, and a source's play position follows the unscaled
// game clock, so time, timeSamples and isPlaying end with the clip as they would in Unity.
using System.Collections.Generic;
using UnityEngine.Audio;

namespace UnityEngine
{
    public class AudioClip : Object
    {
        int samples;
        internal int frequency;

        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            return new AudioClip { name = name, samples = lengthSamples, frequency = frequency };
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float volume = 1f;
        public float pitch = 1f;
        public bool loop;
        public AudioMixerGroup outputAudioMixerGroup;

        bool playing;
        float startPosition;
        float startClock;
        float oneShotEnd = float.NegativeInfinity;

        // Audio plays on in real time whatever the time scale.
        static float Clock => (float)Time.unscaledNow;

        float Position
        {
            get
            {
                if (!playing)
                {
                    return startPosition;
                }
                float p = startPosition + Mathf.Max(0f, Clock - startClock) * Mathf.Abs(pitch);
                float length = clip != null ? clip.length : 0f;
                return length <= 0f ? 0f : loop ? p % length : Mathf.Min(p, length);
            }
        }

        public bool isPlaying => Clock < oneShotEnd
            || (playing && clip != null && (loop || Clock < startClock || Position < clip.length));

        public float time
        {
            get => Position;
            set
            {
                startPosition = value;
                startClock = Clock;
            }
        }

        public int timeSamples => clip != null ? (int)(Position * clip.frequency) : 0;

        public void Play() => PlayDelayed(0f);

        public void PlayDelayed(float delay)
        {
            playing = true;
            startPosition = 0f;
            startClock = Clock + delay;
        }

        public void PlayOneShot(AudioClip clip)
        {
            if (clip != null && pitch != 0f)
            {
                oneShotEnd = Mathf.Max(oneShotEnd, Clock + clip.length / Mathf.Abs(pitch));
            }
        }

        public void Stop()
        {
            playing = false;
            startPosition = 0f;
            oneShotEnd = float.NegativeInfinity;
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }

    // The mixer has every group that the code asks for: a group is made the first time its name is matched.
    public class AudioMixer : Object
    {
        readonly List<AudioMixerGroup> groups = new List<AudioMixerGroup>();
        internal readonly Dictionary<string, float> floats = new Dictionary<string, float>();

        public AudioMixerGroup[] FindMatchingGroups(string subPath)
        {
            List<AudioMixerGroup> found = groups.FindAll(g => g.name.Contains(subPath));
            if (found.Count == 0)
            {
                var group = new AudioMixerGroup { name = subPath };
                groups.Add(group);
                found.Add(group);
            }
            return found.ToArray();
        }

        // Every exposed parameter the code names exists and keeps the value set; nothing is heard.
        public bool SetFloat(string name, float value)
        {
            floats[name] = value;
            return true;
        }
    }
}
