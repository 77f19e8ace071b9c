/*
 * Menu action for one stage slot. When triggered, it passes the `StageMetaData` currently held by
 * its `StageSlotData` to `OnSelectFunc`, or does nothing if no handler is set. It also builds
 * `Stage` records whose index comes from the game metadata's `GetStageIndex`.
 */
using System;
using UnityEngine;

namespace Melvorio
{
    public class StageSelection : MenuAction
    {
        public class Stage
        {
            public string id;
            public StageMetaData stageSettings;
            public int idx;
            
            public Stage(string id, StageMetaData stage, int idx)
            {
                this.id = id;
                this.stageSettings = stage;
                this.idx = idx;
            }
        }

        [SerializeField] StageSlotData ssd;

        public Action<StageMetaData> OnSelectFunc { get; set; }

        public static Stage StageForMeta(GameMetaData metadata, StageMetaData stage)
        {
            return new Stage(stage.id, stage, metadata.GetStageIndex(stage));
        }

        public override void Happen(MenuSystem.UpdContext upd)
        {
            if (OnSelectFunc != null)
            {
                OnSelectFunc(ssd.slotsmd);
            }
        }
    }
}
