/*
 * Keeps its own list of playing clips and pushes that state into a Unity Animation component only
 * when sampled. Each clip has a frame position, a target weight and a current weight. Commands
 * such as SetAnim, SetWeight, SetRate and Reset edit the targets, Upd advances frames and moves
 * current weights toward targets, and Sample writes enabled flags, weights and times into the
 * component, samples once, then disables the states again. After ReadyTheClips, clips are held in
 * a dictionary and only those with positive current weight stay attached to the component. When no
 * clip has weight, the last sampled pose is held.
 */
namespace Melvorio
{
    using System.Collections.Generic;
    using System.Text;
    using UnityEngine;

    public class GameAnimator
    {
        /// <summary>
        /// When true, Upd eases current weights toward their targets; when false, they jump
        /// straight to the target.
        /// </summary>
        public bool tween = true;

        public Animation anim;

        /// <summary>
        /// The last clip, time and wrap that Sample applied, so the same pose can be redrawn when
        /// no clip has weight.
        /// </summary>
        public string lastSample = string.Empty;
        public WrapMode lastSampleWrap = WrapMode.ClampForever;
        /// <summary>
        /// When set, clips whose addframe equals the current addframe are not advanced by Upd or
        /// UpdTimeOnly, so a freshly stamped clip keeps its set frame for that step.
        /// </summary>
        public bool notimejustadded;

        /// <summary>
        /// Counter bumped by AdvanceAddFrame and stamped onto a clip when SetAnim adds it or
        /// re-activates it from zero target weight.
        /// </summary>
        public int addframe;

        /// <summary>
        /// Playing clips in insertion order. Every lookup scans from the end.
        /// </summary>
        private List<AnimPlaying> animsList = new List<AnimPlaying>();
        public float lastSampleTime;

        /// <summary>
        /// Uses the first state in the component as the fallback pose at time 0, clamped. If the
        /// component has no states, lastSample keeps its old value.
        /// </summary>
        public void PutSomethingInLastSample()
        {
            foreach (AnimationState state in this.anim)
            {
                this.lastSample = state.name;
                break;
            }

            this.lastSampleTime = 0f;
            this.lastSampleWrap = WrapMode.ClampForever;
        }

        #region Optimization Stuff

        // we need this optimization because simply enabling all the animations in the Animation component slows WAY down

        // but, I don't want to add it back-and-forth, because the Add function is slow as well
        // so I ready all the clips up with the time we add the animation

        private Dictionary<string, AnimationClip> readyClips;

        /// <summary>
        /// Allocated only by ReadyTheClips and used only while ClipsReadied is true.
        /// </summary>
        private HashSet<string>
            clipsInAnim, // clips that are in the animation component
            wantClips, // clips that we want to be in the animation component
            removeClips; // self-documenting ;)

        /// <summary>
        /// Runs once; later calls return at the null check. It copies every state's clip into
        /// readyClips under its state name, logging and keeping the first on a duplicate name. It
        /// then destroys the component and replaces the anim field with a fresh, empty Animation on
        /// the same object that always animates and does not auto-play, so clips are attached only
        /// through NeedClip and EnforceClips.
        /// </summary>
        public void ReadyTheClips()
        {
            if (this.readyClips != null) return;
            this.readyClips = new Dictionary<string, AnimationClip>();
            this.clipsInAnim = new HashSet<string>();
            this.wantClips = new HashSet<string>();
            this.removeClips = new HashSet<string>();
            foreach(AnimationState state in this.anim)
            {
                if (this.readyClips.ContainsKey(state.name))
                    Debug.Log("Duplicate anim name found in Animation array! This is ambiguous! clip name: " + state.name);
                else
                    this.readyClips.Add(state.name, state.clip);
            }
            GameObject gameObject = this.anim.gameObject;
            Object.DestroyImmediate(this.anim, false);
            this.anim = gameObject.AddComponent<Animation>();
            this.anim.cullingType = AnimationCullingType.AlwaysAnimate;
            this.anim.playAutomatically = false;
        }

        private bool ClipsReadied => this.readyClips != null;

        /// <summary>
        /// Dropping the dictionary turns ClipsReadied false, so queries and EnforceClips fall back
        /// to the component's own states; the three name sets are left untouched.
        /// </summary>
        public void DestroyCleanUpClipRefs()
        {
            if (this.readyClips != null)
            {
                this.readyClips.Clear();
                this.readyClips = null;
            }
        }

        #endregion

        #region GameAnimator Queries

        /// <summary>
        /// In readied mode this reports every known clip, including clips not currently attached to
        /// the component.
        /// </summary>
        public bool HasAnimClip(string clip)
        {
            if (this.ClipsReadied) return this.readyClips.ContainsKey(clip);
            else return this.anim[clip] != null;
        }

        /// <summary>
        /// Length in 60-per-second frames, e.g. a 0.5 s clip gives 30. An unknown clip gives 1
        /// rather than 0.
        /// </summary>
        public float LengthFrames(string clip)
        {
            if(this.ClipsReadied) {
                if (this.readyClips.TryGetValue(clip, out AnimationClip c))
                {
                    return c.length * 60f;
                }
                else
                    return 1f;
            }
            else
            {
                var state = this.anim[clip];
                if (state == null) return 1f;
                else return state.length * 60f;
            }
        }

        #endregion

        public void AdvanceAddFrame()
        {
            this.addframe++;
        }

        /// <summary>
        /// Copies playback state from another animator; list entries are struct values. The anim
        /// component and the clip caches are not copied.
        /// </summary>
        public void CopyState(GameAnimator other)
        {
            this.tween = other.tween;
            this.lastSample = other.lastSample;
            this.lastSampleTime = other.lastSampleTime;
            this.lastSampleWrap = other.lastSampleWrap;
            this.notimejustadded = other.notimejustadded;
            this.addframe = other.addframe;

            this.animsList.Clear();
            this.animsList.AddRange(other.animsList);
        }

        #region Inspection

        /// <summary>
        /// Scans from the end and yields -1 when the clip is not listed.
        /// </summary>
        private bool TryGetAnim(string clipname, out int index)
        {
            for (int i = this.animsList.Count - 1; i >= 0; i--)
            {
                if (this.animsList[i].sampleAnim == clipname)
                {
                    index = i;
                    return true;
                }
            }

            index = -1;
            return false;
        }

        public bool TryGetAnimPlaying(string clipname, out AnimPlaying ap)
        {
            for (int i = this.animsList.Count - 1; i >= 0; i--)
            {
                var _ap = this.animsList[i];
                if (_ap.sampleAnim == clipname)
                {
                    ap = _ap;
                    return true;
                }
            }

            ap = default(AnimPlaying);
            return false;
        }

        public bool TryGetAnimPlayingAndIndex(string clipname, out AnimPlaying ap, out int index)
        {
            for (int i = this.animsList.Count - 1; i >= 0; i--)
            {
                var _ap = this.animsList[i];
                if (_ap.sampleAnim == clipname)
                {
                    ap = _ap;
                    index = i;
                    return true;
                }
            }

            index = -1;
            ap = default(AnimPlaying);
            return false;
        }

        /// <summary>
        /// Entries are struct copies, so edits to an AnimPlaying fetched with
        /// TryGetAnimPlayingAndIndex only take effect when written back here; an out-of-range index
        /// is ignored.
        /// </summary>
        public void SetAnimPlaying(int index, AnimPlaying ap)
        {
            if (index > -1 && index < this.animsList.Count)
            {
                this.animsList[index] = ap;
            }
        }

        /// <summary>
        /// Per-clip playback state. atFrame counts 60-per-second frames, currentWeight is the
        /// blended weight in use, and cfg.weight is the target it moves toward.
        /// </summary>
        public struct AnimPlaying {
            public string sampleAnim;
            public float atFrame;
            public float currentWeight;
            public float lastEventFrame;
            public int addframe;
            public AnimConfig cfg;

            /// <summary>
            /// Converts between frames and seconds, e.g. frame 30 is 0.5 s and setting 2 s stores
            /// frame 120.
            /// </summary>
            public float atTime { 
                get => this.atFrame * (1f / 60f); 
                set => this.atFrame = value * 60f; 
            }

            /// <summary>
            /// Starts with frame 0, current weight 0, addframe 0, lastEventFrame -1 and the default
            /// config.
            /// </summary>
            public static AnimPlaying Default => new AnimPlaying { 
                lastEventFrame = -1, 
                cfg = AnimConfig.Default 
            };
        }

        /// <summary>
        /// Lists only clips with positive current weight as name:frame with two decimals, one per
        /// line; the trailing newline is trimmed.
        /// </summary>
        public string GetInspectStats()
        {
            StringBuilder sb = new StringBuilder();
            foreach (var anim in this.animsList)
            {
                if (anim.currentWeight > 0f)
                {
                    sb.Append(anim.sampleAnim);
                    sb.Append(':');
                    sb.Append(anim.atFrame.ToString("F2"));
                    sb.AppendLine();
                }
            }
            return sb.ToString().Trim();
        }

        /// <summary>
        /// Appends a magenta line for each weighted clip whose rate is not 1, shown as a floored
        /// percentage (rate 1.5 gives 150%), and returns whether any line was added.
        /// </summary>
        public bool AddTextVis(StringBuilder sb)
        {
            bool something = false;

            for (int i = this.animsList.Count - 1; i >= 0; i--)
            {
                var pb = this.animsList[i];
                if (pb.currentWeight > 0f)
                {
                    if (pb.cfg.rate != 1f)
                    {
                        something = true;
                        TextVisual.AppendRichColorBegin(sb, Color.magenta);
                        sb.Append(pb.sampleAnim);
                        sb.Append(": ");
                        sb.Append(Mathf.FloorToInt(pb.cfg.rate * 100f));
                        sb.Append('%');
                        TextVisual.AppendRichColorEnd(sb);
                        sb.AppendLine();
                    }
                }
            }

            return something;
        }

        #endregion

        /// <summary>
        /// Removes by current weight, not target, so clips still fading out are kept; walking
        /// backward keeps the remaining indices valid during RemoveAt.
        /// </summary>
        public void RemoveZeroWeightAnims()
        {
            for (int i = this.animsList.Count - 1; i >= 0; i--)
            {
                if (this.animsList[i].currentWeight <= 0f)
                {
                    this.animsList.RemoveAt(i);
                }
            }
        }

        #region GameAnimator Commands

        /// <summary>
        /// For a listed clip, this replaces its config and optionally rewinds it. A new clip is
        /// appended at frame 0. Only when the list was empty does the new clip's current weight
        /// start at the target, so the first clip shows at once while later ones start at 0 and are
        /// raised by Upd.
        /// </summary>
        public void SetAnim(string clip, AnimConfig cfg, bool fromStart = false)
        {
            AnimPlaying a;
            int ii;
            if (this.TryGetAnim(clip, out ii))
            {
                a = this.animsList[ii];
                if (fromStart)
                {
                    a.atFrame = 0f;
                }

                // This reads the previous target before it is overwritten. If that target was
                // zero, the clip counts as re-activated and gets a fresh addframe stamp and
                // lastEventFrame -1.
                if (a.cfg.weight <= 0f)
                {
                    a.addframe = this.addframe;
                    a.lastEventFrame = -1f;
                }

                a.cfg = cfg;
                this.animsList[ii] = a;
            }
            else
            {
                a = AnimPlaying.Default;
                a.addframe = this.addframe;
                if (this.animsList.Count == 0)
                {
                    a.currentWeight = cfg.weight;
                }

                a.sampleAnim = clip;
                a.cfg = cfg;
                this.animsList.Add(a);
            }
        }

        /// <summary>
        /// SetTime and SetFrame do nothing for clips that are not in the list.
        /// </summary>
        public void SetTime(string clip, float time)
        {
            AnimPlaying a;
            int ii;
            if (this.TryGetAnim(clip, out ii))
            {
                a = this.animsList[ii];
                a.atTime = time;
                this.animsList[ii] = a;
            }
        }

        public void SetFrame(string clip, float frame)
        {
            AnimPlaying a;
            int ii;
            if (this.TryGetAnim(clip, out ii))
            {
                a = this.animsList[ii];
                a.atFrame = frame;
                this.animsList[ii] = a;
            }
        }

        /// <summary>
        /// GetTime and GetFrame return 0 for clips that are not in the list.
        /// </summary>
        public float GetTime(string clip)
        {
            AnimPlaying a;
            int ii;
            if (this.TryGetAnim(clip, out ii))
            {
                a = this.animsList[ii];
                return a.atTime;
            }

            return 0f;
        }

        public float GetFrame(string clip)
        {
            AnimPlaying a;
            int ii;
            if (this.TryGetAnim(clip, out ii))
            {
                a = this.animsList[ii];
                return a.atFrame;
            }

            return 0f;
        }

        /// <summary>
        /// Changes only the target weight; current weight follows in Upd or SnapWeights. Unlike
        /// SetAnim, this never restamps addframe.
        /// </summary>
        public void SetWeight(string clip, float weight, bool fromStart = false)
        {
            AnimPlaying a;
            int ii;
            if (this.TryGetAnim(clip, out ii))
            {
                a = this.animsList[ii];
                if (fromStart)
                {
                    a.atFrame = 0f;
                }

                a.cfg.weight = weight;
                this.animsList[ii] = a;
            }
        }

        /// <summary>
        /// Rate multiplies the frame advance in Upd and UpdTimeOnly, e.g. rate 0.5 moves half a
        /// frame per frame of dt.
        /// </summary>
        public void SetRate(string clip, float rate, bool fromStart = false)
        {
            AnimPlaying a;
            int ii;
            if (this.TryGetAnim(clip, out ii))
            {
                a = this.animsList[ii];
                if (fromStart)
                {
                    a.atFrame = 0f;
                }

                a.cfg.rate = rate;
                this.animsList[ii] = a;
            }
        }

        /// <summary>
        /// Makes every clip's current weight equal its target at once, skipping any easing.
        /// </summary>
        public void SnapWeights()
        {
            for (int i = this.animsList.Count - 1; i >= 0; i--)
            {
                var ap = this.animsList[i];
                ap.currentWeight = ap.cfg.weight;
                this.animsList[i] = ap;
            }
        }

        /// <summary>
        /// Zeroes target weights only. Clips fade in Upd and stay listed until
        /// RemoveZeroWeightAnims removes them.
        /// </summary>
        public void Reset()
        {
            for (int i = this.animsList.Count - 1; i >= 0; i--)
            {
                var ap = this.animsList[i];
                ap.cfg.weight = 0f;
                this.animsList[i] = ap;
            }
        }

        public void ClearAnims()
        {
            this.animsList.Clear();
        }

        #endregion

        #region GameAnimator

        /// <summary>
        /// dt is measured in frames, since atFrame grows by dt times rate, and wdt converts it to
        /// seconds. With tween, weights move at 20 per second: at dt 1 that is 1/3 per call, so 0
        /// to 1 takes three calls.
        /// </summary>
        public void Upd(float dt)
        {
            float wdt = dt * (1f / 60f);

            if (this.tween)
            {
                // The four loops differ only in skipping clips stamped with the current addframe
                // and in easing versus snapping weights.
                if (this.notimejustadded)
                {
                    for (int i = this.animsList.Count - 1; i >= 0; i--)
                    {
                        var ap = this.animsList[i];
                        if (ap.cfg.weight != ap.currentWeight)
                        {
                            ap.currentWeight = Mathf.MoveTowards(ap.currentWeight, ap.cfg.weight, 20f * wdt);
                        }

                        if (this.addframe != ap.addframe)
                        {
                            ap.atFrame += dt * ap.cfg.rate;
                        }
                        this.animsList[i] = ap;
                    }
                }
                else
                {
                    for (int i = this.animsList.Count - 1; i >= 0; i--)
                    {
                        var ap = this.animsList[i];
                        if (ap.cfg.weight != ap.currentWeight)
                        {
                            ap.currentWeight = Mathf.MoveTowards(ap.currentWeight, ap.cfg.weight, 20f * wdt);
                        }

                        ap.atFrame += dt * ap.cfg.rate;
                        this.animsList[i] = ap;
                    }
                }
            }
            else
            {
                if (this.notimejustadded)
                {
                    for (int i = this.animsList.Count - 1; i >= 0; i--)
                    {
                        var ap = this.animsList[i];
                        if (ap.cfg.weight != ap.currentWeight)
                        {
                            ap.currentWeight = ap.cfg.weight;
                        }

                        if (this.addframe != ap.addframe)
                        {
                            ap.atFrame += dt * ap.cfg.rate;
                        }
                        this.animsList[i] = ap;
                    }
                }
                else
                {
                    for (int i = this.animsList.Count - 1; i >= 0; i--)
                    {
                        var ap = this.animsList[i];
                        if (ap.cfg.weight != ap.currentWeight)
                        {
                            ap.currentWeight = ap.cfg.weight;
                        }

                        ap.atFrame += dt * ap.cfg.rate;
                        this.animsList[i] = ap;
                    }
                }
            }
        }

        /// <summary>
        /// Same frame advance and addframe rule as Upd, but weights are left untouched.
        /// </summary>
        public void UpdTimeOnly(float dt)
        {
            if (this.notimejustadded)
            {
                for (int i = this.animsList.Count - 1; i >= 0; i--)
                {
                    var ap = this.animsList[i];

                    if (this.addframe != ap.addframe)
                    {
                        ap.atFrame += dt * ap.cfg.rate;
                    }
                    this.animsList[i] = ap;
                }
            }
            else
            {
                for (int i = this.animsList.Count - 1; i >= 0; i--)
                {
                    var ap = this.animsList[i];
                    ap.atFrame += dt * ap.cfg.rate;
                    this.animsList[i] = ap;
                }
            }
        }

        /// <summary>
        /// Does nothing unless clips are readied. It collects the names with positive current
        /// weight and detaches attached clips not in that set. Removals are gathered first because
        /// clipsInAnim is being enumerated. It then attaches the wanted clips from the dictionary,
        /// skipping names it does not know.
        /// </summary>
        private void EnforceClips()
        {
            if (this.ClipsReadied)
            {
                this.wantClips.Clear();
                this.removeClips.Clear();

                for (int i = this.animsList.Count - 1; i >= 0; --i)
                {
                    var ap = this.animsList[i];
                    if (ap.currentWeight <= 0f) continue;

                    this.wantClips.Add(ap.sampleAnim);
                }

                foreach(string wantedClip in this.clipsInAnim)
                {
                    if (this.wantClips.Contains(wantedClip)) continue;

                    this.anim.RemoveClip(wantedClip);
                    this.removeClips.Add(wantedClip);
                }

                foreach (string clearedClip in this.removeClips) 
                    this.clipsInAnim.Remove(clearedClip);

                foreach (string neededClip in this.wantClips)
                {
                    if (this.clipsInAnim.Contains(neededClip)) continue;
                    if (this.readyClips.TryGetValue(neededClip, out AnimationClip clip))
                    {
                        this.anim.AddClip(clip, neededClip);
                        this.clipsInAnim.Add(neededClip);
                    }
                }
            }
        }

        /// <summary>
        /// Attaches a single clip on demand without detaching others. The next Sample detaches it
        /// again if it has no current weight.
        /// </summary>
        public void NeedClip(string clip)
        {
            if(this.ClipsReadied && !this.clipsInAnim.Contains(clip))
                if (this.readyClips.TryGetValue(clip, out AnimationClip clipc))
                {
                    this.anim.AddClip(clipc, clip);
                    this.clipsInAnim.Add(clip);
                }
        }

        /// <summary>
        /// Attaching first lets readied mode return a state for clips that are not yet in the
        /// component.
        /// </summary>
        public bool TryGetAnimState(string clipName, out AnimationState state)
        {
            this.NeedClip(clipName);
            state = this.anim[clipName];
            return state != null;
        }

        /// <summary>
        /// Syncs attached clips, then sets the enabled flag, wrap, weight and time on each weighted
        /// clip's state and samples once.
        /// </summary>
        public void Sample()
        {
            this.EnforceClips();

            int actualAnims = 0;
            for (int i = this.animsList.Count - 1; i >= 0; i--)
            {
                var ap = this.animsList[i];
                if (ap.currentWeight <= 0f)
                {
                    continue;
                }

                AnimationState anima = this.anim[ap.sampleAnim];
                if (anima == null) continue;

                // The loop walks backward, so lastSample ends as the earliest-listed weighted clip
                // that has a state.
                this.lastSample = ap.sampleAnim;
                actualAnims++;

                anima.enabled = true;
                anima.wrapMode = ap.cfg.wrap;
                this.lastSampleWrap = ap.cfg.wrap;
                anima.weight = ap.currentWeight;

                // Rounds the time down to the clip's frame grid, e.g. at 30 fps 0.05 s becomes
                // about 0.0333 s.
                if (ap.cfg.clingToFrames)
                {
                    anima.time = ap.atTime - (ap.atTime % (1f / anima.clip.frameRate));
                }
                else
                {
                    anima.time = ap.atTime;
                }
                this.lastSampleTime = anima.time;
            }

            // With nothing weighted, the recorded last clip is redrawn alone at full weight so the
            // object keeps its pose.
            if (actualAnims > 0)
            {
                this.anim.Sample();
            }
            else
            {
                this.NeedClip(this.lastSample);
                AnimationState lastSampledAnima = this.anim[this.lastSample];
                if (lastSampledAnima != null)
                {
                    lastSampledAnima.enabled = true;
                    lastSampledAnima.wrapMode = this.lastSampleWrap;
                    lastSampledAnima.time = this.lastSampleTime;
                    lastSampledAnima.weight = 1f;
                    this.anim.Sample();
                    lastSampledAnima.enabled = false;
                }
            }
            
            // Every listed state is disabled after sampling so states stay off between Sample
            // calls. A Once clip whose normalized time reached 1 gets both weights zeroed, so it
            // stops contributing.
            for (int i = this.animsList.Count - 1; i >= 0; i--)
            {
                var ap = this.animsList[i];
                AnimationState anima = this.anim[ap.sampleAnim];
                if (anima == null) continue;

                anima.enabled = false;

                if (anima.wrapMode == WrapMode.Once && anima.normalizedTime >= 1f)
                {
                    ap.cfg.weight = 0f;
                    ap.currentWeight = 0f;
                    this.animsList[i] = ap;
                }
            }
        }

        /// <summary>
        /// Samples the component as it stands, without touching any state's enabled flag, weight or
        /// time.
        /// </summary>
        public void SampleAnimForRootMotion()
        {
            this.anim.Sample();
        }

        /// <summary>
        /// Poses the object at time 0 of the clip at full weight, clamped, then disables that state
        /// again.
        /// </summary>
        public void RestoreWithClip(string clip)
        {
            this.NeedClip(clip);

            AnimationState animr = this.anim[clip];
            if(animr != null) 
            {
                animr.enabled = true;
                animr.time = 0f;
                animr.wrapMode = WrapMode.ClampForever;
                animr.weight = 1f;
                this.anim.Sample();
                animr.enabled = false;
            }
        }

        /// <summary>
        /// Blends every state currently in the component at weight 1 in one sample, leaving their
        /// times unchanged. In readied mode this covers only attached clips.
        /// </summary>
        public void SampleAllAnimations()
        {
            foreach (AnimationState state in this.anim)
            {
                state.enabled = true;
                state.weight = 1f;
            }

            this.anim.Sample();

            foreach (AnimationState state in this.anim)
            {
                state.enabled = false;
            }
        }

        #endregion
    }
}
