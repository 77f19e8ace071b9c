/*
 * Plain base class for stage geometry with empty virtual lifecycle, line-update and gizmo hooks;
 * type defaults to StageLine.WallType.ANY.
 */
using UnityEngine;

namespace Melvorio
{
    public class StageSource
    {
        public virtual void Prepare(GameStage stage) { }
        public virtual void DestroyCleanUp(GameStage stage) { }
        public virtual void Activate(GameStage stage) { }
        public virtual void Deactivate(GameStage stage) { }
        public virtual void updLines(GameStage stage) { }
        public virtual void gizmolines() { }

        public StageLine.WallType type = StageLine.WallType.ANY;
    }
}
