using Melvorio.BulkSerialize;

namespace Melvorio
{
    /// <summary>
    /// One move: a timeline of actions, each at a frame counted from entering the move. Actions at
    /// frame 0 or earlier run on entry (ImmediateActionsExecute); each Execute advances the clock and
    /// runs, in timeline order, the actions whose frame it passed. A cancel to another move stops
    /// the rest of the timeline for that tick.
    /// </summary>
    public class AgentState
    {
        public struct TimedAction
        {
            public float frame;
            public StateAction action;
        }

        public TimedAction[] timeline = new TimedAction[0];

        float elapsedFrames;
        public float ElapsedFrames { get { return elapsedFrames; } }

        public void Prepare(GameAgent ga)
        {
            for (int i = 0; i < timeline.Length; i++)
            {
                timeline[i].action.PrepareAction(ga);
            }
        }

        public void Reset()
        {
            elapsedFrames = 0f;
        }

        public void ImmediateActionsExecute(GameAgent ga)
        {
            RunBetween(float.NegativeInfinity, 0f, ga);
        }

        public void Execute(float dt, GameAgent ga)
        {
            float from = elapsedFrames;
            elapsedFrames += dt;
            RunBetween(from, elapsedFrames, ga);
        }

        // Runs the actions with from < frame <= to.
        void RunBetween(float from, float to, GameAgent ga)
        {
            for (int i = 0; i < timeline.Length; i++)
            {
                if (ga.StateCanceled && !ga.CurrentlyCancellingState)
                {
                    return;
                }
                float f = timeline[i].frame;
                if (f > from && f <= to)
                {
                    timeline[i].action.Happen(ga);
                }
            }
        }

        public void CopyState(AgentState other)
        {
            elapsedFrames = other.elapsedFrames;
        }

        /// <summary>
        /// Version, count, then frame and action per entry. A null action is written as an empty one.
        /// </summary>
        public void WriteSerial(Writer w)
        {
            w.AddInt(0);
            w.AddInt(timeline.Length);
            for (int i = 0; i < timeline.Length; i++)
            {
                w.AddFloat(timeline[i].frame);
                if (timeline[i].action == null)
                {
                    timeline[i].action = new StateAction();
                }
                timeline[i].action.WriteSerial(w);
            }
        }

        public static AgentState ReadSerial(Reader r)
        {
            r.GetNextInt();
            var s = new AgentState { timeline = new TimedAction[r.GetNextInt()] };
            for (int i = 0; i < s.timeline.Length; i++)
            {
                s.timeline[i].frame = r.GetNextFloat();
                s.timeline[i].action = StateAction.ReadSerial(r);
            }
            return s;
        }
    }
}
