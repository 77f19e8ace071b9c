/*
 * Adapts the PolygonColliderStageSource in pcss to the MonoStageSource lifecycle. Each call is
 * passed through, and an active flag keeps line updates to the span between Activate and Deact or
 * cleanup.
 */
using UnityEngine;

namespace Melvorio
{
    public class PolygonStageSource : MonoStageSource
    {
        public PolygonColliderStageSource pcss;
        bool stageactive;
        public override bool IsActive() { return stageactive; }
        /// <summary>
        /// other must be a PolygonStageSource, or the cast gives null and the field access throws.
        /// </summary>
        public override void CopyStateAssumeIdentical(MonoStageSource other)
        {
            PolygonStageSource ps = other as PolygonStageSource;
            stageactive = ps.stageactive;
            pcss.CopyStateAssumeIdentical(ps.pcss);
        }
        /// <summary>
        /// A missing parent defaults to this transform and a missing edge to this object's
        /// PolygonCollider2D, so pcss.Prepare gets both whenever that collider is present.
        /// </summary>
        public override void Prepare(GameStage stage)
        {
            if (pcss.parent == null) pcss.parent = transform;
            if (pcss.edge == null)
            {
                pcss.edge = GetComponent<PolygonCollider2D>();
            }
            pcss.Prepare(stage);
        }

        public override void DestroyCleanUp(GameStage stage)
        {
            pcss.DestroyCleanUp(stage);
            stageactive = false;
        }

        public override void Activate(GameStage stage)
        {
            pcss.Activate(stage);
            stageactive = true;
        }

        public override void Deact(GameStage stage)
        {
            pcss.Deactivate(stage);
            stageactive = false;
        }

        public override void UpdLines(GameStage stage)
        {
            if (stageactive)
            { pcss.updLines(stage); }
        }

        public override bool GetFirstStageLine(out StageLine sl)
        {
            return pcss.GetFirstStageLine(out sl);
        }

        void OnDrawGizmos()
        {
            pcss.gizmolines();
        }
    }
}
