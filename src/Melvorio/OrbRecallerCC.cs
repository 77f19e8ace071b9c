/*
 * Lets the owning agent signal its deployed agent. It finds that agent through an order number in
 * its own data and sets a flag there to call it back or to mark it destroyed.
 */
using UnityEngine;

namespace Melvorio
{
    public class OrbRecallerCC : CustomCallMB
    {

        public override string[] GetIdArray()
        {
            return this._idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    this.Recall(agent, context);
                    break;

                case 1:
                    this.Destroy(agent, context);
                    break;
            }
        }

        public override void Prepare(GameAgent ga)
        {
        }

        /// <summary>
        /// Does nothing unless the deployed flag is non-zero. Otherwise it sets the recalled flag
        /// on the stored agent, which is the flag OrbRecallCC.Return checks when both are set up
        /// with the same data names.
        /// </summary>
        public void Recall(GameAgent agent, GameInstance context)
        {
            GameAgentData data;
            if (!agent.TryGetData(out data))
            {
                return;
            }
            if (data.GetFloat(data.GetFloatId(this.deployedDataId)) == 0f)
            {
                return;
            }
            GameAgent recallerData;
            if (!context.GetAgentFromOrderAdded((int)data.GetFloat(data.GetFloatId(this.recallOrderAddedDataId)), out recallerData))
            {
                return;
            }
            GameAgentData recallerGameData;
            if (!recallerData.TryGetData(out recallerGameData))
            {
                return;
            }
            recallerGameData.SetFloat(recallerGameData.GetFloatId(this.recallRecalledDataId), 1f);
        }

        /// <summary>
        /// Same guards and lookup as Recall, but sets the destroy flag instead.
        /// </summary>
        public void Destroy(GameAgent agent, GameInstance context)
        {
            GameAgentData data;
            if (!agent.TryGetData(out data))
            {
                return;
            }
            if (data.GetFloat(data.GetFloatId(this.deployedDataId)) == 0f)
            {
                return;
            }
            GameAgent recallerData;
            if (!context.GetAgentFromOrderAdded((int)data.GetFloat(data.GetFloatId(this.recallOrderAddedDataId)), out recallerData))
            {
                return;
            }
            GameAgentData recallerGameData;
            if (!recallerData.TryGetData(out recallerGameData))
            {
                return;
            }
            recallerGameData.SetFloat(recallerGameData.GetFloatId(this.recallDestroyDataId), 1f);
        }

        public string recallOrderAddedDataId;

        public string recallRecalledDataId;

        public string recallDestroyDataId;

        public string deployedDataId;

        /// <summary>
        /// The ids are fixed by the field initialiser, so index 0 is recall and 1 is destroy.
        /// </summary>
        private string[] _idarr = new string[]
        {
            "recall_call",
            "recall_destroy"
        };
    }
}
