/*
 * Tints an agent by blending gradients that loop over time. PrepareColors turns the serialized
 * color layers into a table of gradient configs indexed by small integer ids, which GetColorId
 * looks up from string ids. ActivateColorGradient and DeactivateColorGradient add or remove pooled
 * RunTimeGradient entries in one of two lists, in-state or permanent. UpdColors advances every
 * entry, drops finished ones, averages their colors with the base tint and pushes the result to
 * each material tinter. CopyState mirrors another instance's lists, drawing from and returning to
 * a static pool shared by all instances. PrepareColors must run before activation, since
 * colorCount bounds every id.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// holds the timegradients active in the agent
    /// </summary>
    public class GameAgentColors : AttachedGameAgent
    {
        /// <summary>
        /// Read by PrepareColors layer by layer, so an entry in a later layer replaces the gradient
        /// and loop time of an earlier entry with the same id.
        /// </summary>
        [SerializeField]
        AgentColorLayer[] colorLayers;
        /// <summary>
        /// Each tinter receives the same averaged color at the end of UpdColors.
        /// </summary>
        [SerializeField]
        MaterialTinter[] materialTinters;

        //---

        Color baseTint = Color.clear;

        //mapping idents to positions
        Dictionary<string, int> colorIdDict =
            new Dictionary<string, int>();

        //---

        public class TimeGradient
        {
            public Gradient gradient;
            public Color color = Color.clear;

            /// <summary>
            /// Loop length, in the same units as the dt passed to upd; a value of zero or less
            /// freezes the gradient.
            /// </summary>
            public float time = 1f;
            /// <summary>
            /// Loop phase, kept in [0, time) by the modulo in upd. E.g. time 2, t 1.5, dt 1 gives
            /// 2.5 % 2 = 0.5, so the gradient is evaluated at 0.25.
            /// </summary>
            float t;
            public float elapsed { get { return t; } }

            //---

            public void upd(float dt_f)
            {
                // Returning early avoids dividing by a zero or negative time; color then stays at
                // whatever it last held.
                if (time <= 0f) {
                    return;
                }

                // accumulate
                t = t + dt_f;
                // mod to range
                t = t % time;

                //evaluate to the ratio point
                color = gradient.Evaluate(t / time);
            }

            public void reset()
            {
                // Only the phase is cleared; color keeps its old value until the next upd
                // evaluates it.
                t = 0f;
            }

            //---

            public TimeGradient() { }

            //---

            public TimeGradient(AgentColorLayer.TimeGradient tg)
            {
                CopyFrom(tg);
            }

            /// <summary>
            /// Copies only the config, not phase or color, so callers re-run upd to refresh color.
            /// </summary>
            public void CopyFrom(TimeGradient tg)
            {
                gradient = tg.gradient;
                time = tg.time;
            }

            public void CopyFrom(AgentColorLayer.TimeGradient tg)
            {
                gradient = tg.gradient;
                time = tg.time;
            }
        }

        //---

        //indexed by id
        List<TimeGradient> colorList = new List<TimeGradient>();

        /// <summary>
        /// Shares one static pool across every GameAgentColors instance.
        /// </summary>
        public class RTGPool
        {
            static Pool.ObjectPool<RunTimeGradient> pool;
            static RTGPool()
            {
                pool = new Pool.ObjectPool<RunTimeGradient>(new RTGMaker(), 32);
            }

            public static RunTimeGradient GetObject()
            {
                return pool.GetObject();
            }

            public static void PutObject(RunTimeGradient rtg)
            {
                // Reset before storing, so a recycled object carries no id or timing from earlier
                // use.
                rtg.reset();
                pool.PutObject(rtg);
            }

            public class RTGMaker : Pool.ObjectGenerator<RunTimeGradient>
            {
                override public RunTimeGradient MakeObject()
                {
                    return new RunTimeGradient();
                }
            }
        }

        public class RunTimeGradient
        {
            // use for removal by id
            public int id; //which gradient data
            /// <summary>
            /// Zero or less means the entry runs until deactivated or cleared; see Done.
            /// </summary>
            public float runForTime;
            public float activeFor;

            // might change because time gradient all have color
            public TimeGradient running = new TimeGradient();

            //---

            public void upd(float dt_f)
            {
                activeFor += dt_f;
                running.upd(dt_f);
            }

            public bool Done
            {
                get
                {
                    if (runForTime > 0f) {
                        // Strict comparison. With runForTime 1 and steps of 0.5, UpdColors checks
                        // Done before advancing, so activeFor goes 0, 0.5, 1.0, 1.5 over three
                        // updates and the entry is removed on the fourth.
                        return activeFor > runForTime;
                    }
                    // never decays
                    return false;
                }
            }

            public void reset()
            {
                id = -1;
                runForTime = 0f;
                activeFor = 0f;
                running.reset();
            }

            public float elapsed
            {
                get { return running.elapsed; }
            }

            public void CopyFrom(RunTimeGradient other)
            {
                id = other.id;
                runForTime = other.runForTime;
                activeFor = other.activeFor;
                running.CopyFrom(other.running);
                // Rebuilds the phase by replaying the other entry's elapsed time from zero, which
                // wraps it modulo the loop time and evaluates the gradient.
                running.reset();
                running.upd(other.running.elapsed);
                // Copied directly as well, so the color matches even when time is zero or less and
                // upd returned early.
                running.color = other.running.color;
            }
        }

        //---

        /// <summary>
        /// set the base tint
        /// only alpha used
        /// </summary>
        public void SetBaseTint(Color c)
        {
            baseTint = c;
        }

        /// <summary>
        /// colorIdDict, colorList and colorCount are rebuilt together, so each dictionary value is
        /// a valid index into colorList. E.g. layer 0 with "a","b" and layer 1 with "b" gives a=0
        /// and b=1 using layer 1's gradient.
        /// </summary>
        public void PrepareColors()
        {
            colorCount = 0;
            colorIdDict.Clear();
            colorList.Clear();

            for (int j = 0; j < colorLayers.Length; ++j) {
                for (int i = 0; i < colorLayers[j].entries.Length; ++i) {
                    var e = colorLayers[j].entries[i];
                    if (colorIdDict.TryGetValue(e.id, out int id)) {
                        colorList[id].CopyFrom(e);
                    } else {
                        colorIdDict[e.id] = colorCount;
                        ++colorCount;
                        colorList.Add(new TimeGradient(e));
                    }
                }
            }
        }

        public void UpdateColors()
        {
            // Steps by the agent's state delta time.
            UpdColors(agent.state_dt_f);
        }

        //---

        /// <summary>
        /// copy from another object of this class
        /// </summary>
        /// <param name="other"></param>
        public void CopyState(
            GameAgentColors other
        ) {
            // Each list is resized to the other's length, then copied element by element, so order
            // and ids match. E.g. own 3 and other 1: indices 2 and 1 go back to the pool, then
            // RemoveRange(1, 2).
            baseTint = other.baseTint;

            // match the in state list size, recycling through the pool
            int ownInState = RunTimeGradientsInState.Count;
            int otherInState = other.RunTimeGradientsInState.Count;
            if (ownInState > otherInState) {
                for (int i = ownInState - 1; i >= otherInState; --i) {
                    RTGPool.PutObject(RunTimeGradientsInState[i]);
                }
                RunTimeGradientsInState.RemoveRange(otherInState,
                    ownInState - otherInState);
            } else if (ownInState < otherInState) {
                // Draws exactly the shortfall from the pool; the copy loop below overwrites their
                // fields.
                for (int i = otherInState - ownInState; i > 0; --i) {
                    RunTimeGradientsInState.Add(RTGPool.GetObject());
                }
            }
            for (int i = 0; i < otherInState; ++i) {
                RunTimeGradientsInState[i]
                    .CopyFrom(other.RunTimeGradientsInState[i]);
            }

            // same for the permanent list
            int ownPermanent = RunTimeGradientsPermanent.Count;
            int otherPermanent = other.RunTimeGradientsPermanent.Count;
            if (ownPermanent > otherPermanent) {
                for (int i = ownPermanent - 1; i >= otherPermanent; --i) {
                    RTGPool.PutObject(RunTimeGradientsPermanent[i]);
                }
                RunTimeGradientsPermanent.RemoveRange(otherPermanent,
                    ownPermanent - otherPermanent);
            } else if (ownPermanent < otherPermanent) {
                for (int i = otherPermanent - ownPermanent; i > 0; --i) {
                    RunTimeGradientsPermanent.Add(RTGPool.GetObject());
                }
            }
            for (int i = 0; i < otherPermanent; ++i) {
                RunTimeGradientsPermanent[i]
                    .CopyFrom(other.RunTimeGradientsPermanent[i]);
            }
        }

        /// <summary>
        /// Each entry prints as id-activeFor-runForTime-elapsed, with times scaled by 1000; the
        /// first two are rounded and elapsed is floored.
        /// </summary>
        public string GetInspectStats()
        {
            var sb = new System.Text.StringBuilder();

            sb.Append("Temp Colors: "); // in state
            foreach (var rtg in RunTimeGradientsInState) {
                sb.Append(rtg.id);
                sb.Append('-');
                sb.Append(Mathf.RoundToInt(rtg.activeFor * 1000f));
                sb.Append('-');
                sb.Append(Mathf.RoundToInt(rtg.runForTime * 1000f));
                sb.Append('-');
                sb.Append(Mathf.FloorToInt(rtg.running.elapsed * 1000f));
                sb.Append(' ');
            }
            // A line break follows only the temporary list, not the permanent one.
            sb.AppendLine();

            sb.Append("Perm Colors: ");//permanent
            foreach (var rtg in RunTimeGradientsPermanent) {
                sb.Append(rtg.id);
                sb.Append('-');
                sb.Append(Mathf.RoundToInt(rtg.activeFor * 1000f));
                sb.Append('-');
                sb.Append(Mathf.RoundToInt(rtg.runForTime * 1000f));
                sb.Append('-');
                sb.Append(Mathf.FloorToInt(rtg.running.elapsed * 1000f));
                sb.Append(' ');
            }

            return sb.ToString();
        }

        //---

        List<RunTimeGradient> RunTimeGradientsInState =
            new List<RunTimeGradient>();
        List<RunTimeGradient> RunTimeGradientsPermanent =
            new List<RunTimeGradient>();

        /// <summary>
        /// determine queue based on value
        /// </summary>
        /// <param name="permament"></param>
        /// <returns></returns>
        List<RunTimeGradient> GetGradientList(bool permament)
        {
            if (permament) {
                return RunTimeGradientsPermanent;
            } else {
                return RunTimeGradientsInState;
            }
        }

        /// <summary>
        /// Matches entries by id for ArrayUtility.FindValue; GetGradient's callers treat a null
        /// result as no entry.
        /// </summary>
        class GradientFinder : IValueComparer<RunTimeGradient, int>
        {
            public static GradientFinder Instance = new GradientFinder();
            public bool Equals(RunTimeGradient obj, int value)
            {
                return obj.id == value;
            }
        }

        /// <summary>
        /// finds one of the gradients
        /// </summary>
        /// <param name="permanent"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        RunTimeGradient GetGradient(bool permanent, int id)
        {
            // Activation adds an entry only when none with that id exists in the chosen list, so
            // each list holds at most one per id; the same id may appear in both lists.
            return ArrayUtility.FindValue(
                GetGradientList(permanent),
                id,
                GradientFinder.Instance
            );
        }

        /// <summary>
        /// Equals colorList.Count after PrepareColors; every by-id method rejects ids outside [0,
        /// colorCount).
        /// </summary>
        int colorCount;

        /// <summary>
        /// converts from a client-like style id (string identifier)
        /// to this index into the array of cached TGs per agent
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int GetColorId(string id)
        {
            if (colorIdDict.TryGetValue(id, out int pos)) {
                return pos;
            }
            // Unknown names yield -1, which the by-id methods then ignore.
            return -1;
        }

        public void ActivateColorGradient(int id, float runForTime,
            bool permanent = false)
        {
            if (id < 0 || id >= colorCount)
                return;
            RunTimeGradient rtg = GetGradient(permanent, id);

            if (rtg == null) {
                rtg = RTGPool.GetObject();
                rtg.id = id;
                rtg.runForTime = runForTime;
                rtg.running.CopyFrom(colorList[id]);
                // A new entry starts at phase zero; upd(0) then evaluates its color at ratio 0 so
                // it is valid before the next UpdColors.
                rtg.running.reset();
                rtg.upd(0f);

                if (permanent) {
                    RunTimeGradientsPermanent.Add(rtg);
                } else {
                    RunTimeGradientsInState.Add(rtg);
                }
            } else {
                // Re-activation restarts the lifetime but keeps the loop phase; upd(0) wraps it to
                // the possibly new loop time, e.g. phase 1.5 with new time 1 becomes 0.5.
                rtg.id = id;
                rtg.runForTime = runForTime;
                rtg.activeFor = 0;
                rtg.running.CopyFrom(colorList[id]);
                rtg.upd(0f);
            }
        }

        public void DeactivateColorGradient(int id,
            bool permanent = false)
        {
            if (id < 0 || id >= colorCount)
                return;
            RunTimeGradient rtg = GetGradient(permanent, id);
            if (rtg == null) {
                return;
            }

            if (permanent) {
                // Resetting before removal is harmless: List.Remove finds the entry by reference,
                // as RunTimeGradient does not override Equals.
                RTGPool.PutObject(rtg);
                RunTimeGradientsPermanent.Remove(rtg);
            } else {
                RTGPool.PutObject(rtg);
                RunTimeGradientsInState.Remove(rtg);
            }
        }

        public void SetElapsedTime(int id, bool permanent, float time)
        {
            if (id < 0 || id >= colorCount)
                return;
            RunTimeGradient rtg = GetGradient(permanent, id);
            if (rtg == null)
                return;
            // Sets lifetime and phase from one value; the phase wraps. E.g. time 2 and value 5
            // give phase 1, and with runForTime 4 the next UpdColors removes the entry.
            rtg.activeFor = time;
            rtg.running.reset();
            rtg.running.upd(time);
        }

        /// <summary>
        /// singular gradient's elapsed,
        /// this is for AFTER PTICK - it doesn't update on add
        /// </summary>
        /// <returns></returns>
        public float GetElapsedTime(int id, bool permanent)
        {
            if (id < 0 || id >= colorCount)
                return 0f;
            RunTimeGradient rtg = GetGradient(permanent, id);
            if (rtg == null)
                return 0f;
            // Returns the wrapped phase, so an unknown, inactive and just-started entry all read
            // 0.
            return rtg.elapsed;
        }

        /// <summary>
        /// Every live entry adds its color and one to count, so the result is their average rather
        /// than the first match. E.g. red (1,0,0,1) and blue (0,0,1,1) give (0.5,0,0.5,1).
        /// </summary>
        public void UpdColors(float dt_f)
        {
            // checking this list shouldn't just go first active gradient
            // becaue thsi prevents active ones later in the
            // list getting a checck (like its a usable/dispendable gradient)
            Color toget = Color.clear;
            int count = 0;

            //iterate opposite till null
            //remove any dead

            for (int i = RunTimeGradientsInState.Count - 1; i > -1; --i) {
                RunTimeGradient rtg = RunTimeGradientsInState[i];
                // Finished entries are removed before advancing, so they add no color on that
                // update.
                if (rtg.Done) {
                    RTGPool.PutObject(rtg);
                    RunTimeGradientsInState.RemoveAt(i);
                    continue;
                }
                rtg.upd(dt_f);
                toget += rtg.running.color;
                ++count;
            }

            for (int i = RunTimeGradientsPermanent.Count - 1; i > -1; --i) {
                RunTimeGradient rtg = RunTimeGradientsPermanent[i];
                if (rtg.Done) {
                    RTGPool.PutObject(rtg);
                    RunTimeGradientsPermanent.RemoveAt(i);
                    continue;
                }
                rtg.upd(dt_f);
                toget += rtg.running.color;
                ++count;
            }

            // The base tint joins the average as one more term only when its alpha is positive.
            if (baseTint.a > 0) {
                toget += this.baseTint;
                ++count;
            }

            // With no entries and a transparent base tint, count stays 0 and the tinters receive
            // clear instead of a division by zero.
            if (count > 0) {
                toget /= count;
            }

            // apply for all apelling material tinters
            for (int i = 0; i < materialTinters.Length; ++i) {
                materialTinters[i]
                    .SetTintColor(toget);
            }
        }

        public void ClearInStateColors()
        {
            // Entries return to the pool before the list is cleared, so none are lost from
            // recycling.
            foreach (var e in RunTimeGradientsInState) {
                RTGPool.PutObject(e);
            }
            RunTimeGradientsInState.Clear();
        }

        public void ClearPermanentColors()
        {
            // Same as ClearInStateColors, for the permanent list.
            foreach (var e in RunTimeGradientsPermanent) {
                RTGPool.PutObject(e);
            }
            RunTimeGradientsPermanent.Clear();
        }
    }
}
