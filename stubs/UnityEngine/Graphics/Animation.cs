// Stand-in for UnityEngine's Animation, AnimationState, AnimationClip, AnimationEvent, Animator and RotationConstraint
// (Unity is not available here): nothing is animated; clips, states, parameters and the state asked for hold what the
// code sets. A played legacy clip counts as playing until its length has passed in game time. An Animator state whose
// clip (one of its controller's clips, named as the state) has events runs in game time, and each event is sent by
// name to the object's components when the clip time passes it, as Unity's animation events are.
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum WrapMode
    {
        Default = 0,
        Once = 1,
        Clamp = 1,
        Loop = 2,
        PingPong = 4,
        ClampForever = 8
    }

    public enum AnimationCullingType
    {
        AlwaysAnimate,
        BasedOnRenderers
    }

    public class AnimationClip : Object
    {
        public float length;
        public float frameRate = 60f;
        public AnimationEvent[] events = new AnimationEvent[0];
    }

    // A method to call by name at a time of a clip.
    public class AnimationEvent
    {
        public float time;
        public string functionName;
    }

    public class AnimationState
    {
        public string name;
        public AnimationClip clip;
        public bool enabled;
        public WrapMode wrapMode;
        public float weight;
        public float time;
        internal float playedAt = float.NaN;

        public float length => clip != null ? clip.length : 0f;
        public float normalizedTime => length > 0f ? time / length : 0f;
    }

    public class Animation : Behaviour, IEnumerable
    {
        readonly List<AnimationState> states = new List<AnimationState>();

        public bool playAutomatically = true;
        public AnimationCullingType cullingType;

        public AnimationState this[string name] => states.Find(s => s.name == name);

        public bool isPlaying
        {
            get
            {
                foreach (AnimationState s in states)
                {
                    if (!float.IsNaN(s.playedAt) && (s.wrapMode == WrapMode.Loop || s.wrapMode == WrapMode.PingPong
                        || s.wrapMode == WrapMode.ClampForever || Time.time - s.playedAt < s.length))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            RemoveClip(newName);
            states.Add(new AnimationState { name = newName, clip = clip });
        }

        public void RemoveClip(string clipName) => states.RemoveAll(s => s.name == clipName);

        public AnimationClip GetClip(string name) => this[name]?.clip;

        // Plays the named clip alone, from its start.
        public bool Play(string animation)
        {
            AnimationState played = this[animation];
            if (played == null)
            {
                return false;
            }
            foreach (AnimationState s in states)
            {
                s.enabled = false;
                s.playedAt = float.NaN;
            }
            played.enabled = true;
            played.weight = 1f;
            played.time = 0f;
            played.playedAt = Time.time;
            return true;
        }

        public void Sample()
        {
        }

        public IEnumerator GetEnumerator() => states.ToArray().GetEnumerator();
    }

    // The controller's states play the clip of their own name.
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips = new AnimationClip[0];
    }

    public struct AnimatorStateInfo
    {
        internal string stateName;

        public bool IsName(string name) => name == stateName || (stateName != null && name.EndsWith("." + stateName));
    }

    public class Animator : Behaviour
    {
        // The animators whose current state has a clip: the player steps them each frame.
        static readonly List<Animator> running = new List<Animator>();

        // Lists and arrays, not dictionaries, so that Instantiate gives a copy its own values.
        readonly List<KeyValuePair<string, object>> parameters = new List<KeyValuePair<string, object>>();
        string[] layerStates = new string[1];
        float[] layerTimes = new float[1];
        bool[] layerStarted = new bool[1];

        public RuntimeAnimatorController runtimeAnimatorController;

        // As in Unity, Play without a time starts the state from the beginning unless it is the state playing already.
        public void Play(string stateName) => Play(stateName, -1, float.NegativeInfinity);

        public void Play(string stateName, int layer, float normalizedTime)
        {
            layer = Mathf.Max(layer, 0);
            if (layer >= layerStates.Length)
            {
                System.Array.Resize(ref layerStates, layer + 1);
                System.Array.Resize(ref layerTimes, layer + 1);
                System.Array.Resize(ref layerStarted, layer + 1);
            }
            if (float.IsNegativeInfinity(normalizedTime) && layerStates[layer] == stateName)
            {
                return;
            }
            layerStates[layer] = stateName;
            AnimationClip clip = Clip(stateName);
            layerTimes[layer] = float.IsNegativeInfinity(normalizedTime) || clip == null ? 0f : normalizedTime * clip.length;
            layerStarted[layer] = false;
            if (clip != null && !running.Contains(this))
            {
                running.Add(this);
            }
        }

        public void PlayInFixedTime(string stateName, int layer) => Play(stateName, layer, 0f);

        public void PlayInFixedTime(string stateName, int layer, float fixedTime) => Play(stateName, layer, 0f);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            return new AnimatorStateInfo { stateName = layerIndex < layerStates.Length ? layerStates[layerIndex] : null };
        }

        void Set(string name, object value)
        {
            parameters.RemoveAll(p => p.Key == name);
            parameters.Add(new KeyValuePair<string, object>(name, value));
        }

        public void SetBool(string name, bool value) => Set(name, value);

        public void SetTrigger(string name) => Set(name, true);

        public void ResetTrigger(string name) => Set(name, false);

        AnimationClip Clip(string stateName)
        {
            return runtimeAnimatorController == null ? null
                : System.Array.Find(runtimeAnimatorController.animationClips, c => c != null && c.name == stateName);
        }

        // One frame of the animators that run, after Update and coroutines as in Unity: each active one moves its
        // states on by the frame's game time and sends the events passed on the way (those at the clip's start on its
        // first step).
        internal static void Step()
        {
            foreach (Animator a in running.ToArray())
            {
                if (a.dead || a.gameObject == null)
                {
                    running.Remove(a);
                    continue;
                }
                if (!a.isActiveAndEnabled)
                {
                    continue;
                }
                for (int layer = 0; layer < a.layerStates.Length; layer++)
                {
                    string state = a.layerStates[layer];
                    AnimationClip clip = a.Clip(state);
                    if (clip == null)
                    {
                        continue;
                    }
                    float from = a.layerTimes[layer], to = from + Time.deltaTime;
                    bool first = !a.layerStarted[layer];
                    a.layerTimes[layer] = to;
                    a.layerStarted[layer] = true;
                    foreach (AnimationEvent e in clip.events)
                    {
                        if ((e.time > from || (first && e.time == from)) && e.time <= to)
                        {
                            a.gameObject.SendMessage(e.functionName);
                            if (a.layerStates[layer] != state || a.layerTimes[layer] != to)
                            {
                                break;
                            }
                        }
                    }
                }
            }
        }
    }
}

namespace UnityEngine.Animations
{
    public class RotationConstraint : Behaviour
    {
        public Vector3 rotationAtRest;
        public Vector3 rotationOffset;
        public bool constraintActive;
        public float weight = 1f;
    }
}
