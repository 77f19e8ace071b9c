/*
 * Base component for stage geometry sources with a Prepare, Activate, Deact and DestroyCleanUp
 * lifecycle. Every method here does nothing, reports inactive or offers no stage line, so
 * subclasses override only what they support.
 */
using UnityEngine;

namespace Melvorio
{
    public class MonoStageSource : MonoBehaviour
    {
        public virtual void Prepare(GameStage stage) { }
        public virtual void DestroyCleanUp(GameStage stage) { }
        public virtual bool IsActive() { return false; }
        public virtual void Activate(GameStage stage) { }
        public virtual void Deact(GameStage stage) { }
        public virtual void UpdLines(GameStage stage) { }
        public virtual bool GetFirstStageLine(out StageLine sl)
        {
            sl = StageLine.Default;
            return false;
        }

        public virtual void CopyStateAssumeIdentical(MonoStageSource other)
        {

        }
    }
}
