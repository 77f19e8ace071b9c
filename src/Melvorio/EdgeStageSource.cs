/*
 * Adapts the EdgeColliderStageSource held in ecss to the MonoStageSource lifecycle. Each call is
 * passed through to ecss, and a flag records whether it is active, so line updates run only
 * between Activate and Deact or cleanup.
 */
using UnityEngine;

namespace Melvorio
{
    public class EdgeStageSource : MonoStageSource
    {
        public EdgeColliderStageSource ecss;
        bool stageactive;
        public override bool IsActive() { return stageactive; }
        /// <summary>
        /// other must be an EdgeStageSource, or the cast gives null and the field access throws;
        /// ecss copies its own state from its counterpart.
        /// </summary>
        public override void CopyStateAssumeIdentical(MonoStageSource other)
        {
            EdgeStageSource es = other as EdgeStageSource;
            stageactive = es.stageactive;
            ecss.CopyStateAssumeIdentical(es.ecss);
        }
        /// <summary>
        /// The defaults are set before ecss.Prepare, so it gets a parent and a collider even when
        /// none were assigned in the Inspector.
        /// </summary>
        public override void Prepare(GameStage stage)
        {
            if (ecss.parent == null) ecss.parent = transform;
            if (ecss.edge == null)
            {
                ecss.edge = GetComponent<EdgeCollider2D>();
            }
            ecss.Prepare(stage);
        }

        public override void DestroyCleanUp(GameStage stage)
        {
            ecss.DestroyCleanUp(stage);
            stageactive = false;
        }

        public override void Activate(GameStage stage)
        {
            ecss.Activate(stage);
            stageactive = true;
        }

        public override void Deact(GameStage stage)
        {
            ecss.Deactivate(stage);
            stageactive = false;
        }

        /// <summary>
        /// Lines are refreshed only after Activate and before the next Deact or DestroyCleanUp.
        /// </summary>
        public override void UpdLines(GameStage stage)
        {
            if (stageactive)
            { ecss.updLines(stage); }
        }

        public override bool GetFirstStageLine(out StageLine sl)
        {
            return ecss.GetFirstStageLine(out sl);
        }

        void OnDrawGizmos()
        {
            ecss.gizmolines();
        }
    }
}
