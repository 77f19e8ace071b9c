/*
 * Groups several MonoStageSource components and passes each lifecycle call to all of them in array
 * order. It keeps its own active flag alongside the flags of its children.
 */
using UnityEngine;

namespace Melvorio
{
    public class MultiStageSource : MonoStageSource
    {
        public MonoStageSource[] sources;
        bool stageactive;
        public override bool IsActive() { return stageactive; }
        /// <summary>
        /// other must be a MultiStageSource whose sources array lines up with this one index by
        /// index and is at least as long; each child copies from its counterpart.
        /// </summary>
        public override void CopyStateAssumeIdentical(MonoStageSource other)
        {
            MultiStageSource ms = other as MultiStageSource;
            stageactive = ms.stageactive;
            for (int i = 0; i < sources.Length; ++i) sources[i].CopyStateAssumeIdentical(ms.sources[i]);
        }
        public override void Prepare(GameStage stage)
        {
            for (int i = 0; i < sources.Length; ++i)
            {
                sources[i].Prepare(stage);
            }
        }

        public override void DestroyCleanUp(GameStage stage)
        {
            for (int i = 0; i < sources.Length; ++i)
            {
                sources[i].DestroyCleanUp(stage);
            }
            stageactive = false;
        }

        public override void Activate(GameStage stage)
        {
            for (int i = 0; i < sources.Length; ++i)
            {
                sources[i].Activate(stage);
            }
            stageactive = true;
        }

        public override void Deact(GameStage stage)
        {
            for (int i = 0; i < sources.Length; ++i)
            {
                sources[i].Deact(stage);
            }
            stageactive = false;
        }

        /// <summary>
        /// Children are updated only while the group itself is active, whatever their own flags
        /// say.
        /// </summary>
        public override void UpdLines(GameStage stage)
        {
            if (!stageactive) return;
            for (int i = 0; i < sources.Length; ++i)
            {
                sources[i].UpdLines(stage);
            }
        }

        /// <summary>
        /// Children are checked in array order and the first line found wins; with no sources, or
        /// none giving a line, it returns false and StageLine.Default.
        /// </summary>
        public override bool GetFirstStageLine(out StageLine sl)
        {
            for (int i = 0; i < sources.Length; ++i)
            {
                if (sources[i].GetFirstStageLine(out sl)) return true;
            }
            sl = StageLine.Default;
            return false;
        }
    }
}
