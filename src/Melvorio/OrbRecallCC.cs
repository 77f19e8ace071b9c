/*
 * Drives a recalled agent back toward the agent that owns it and handles its grab follow-up. The
 * owner is found through an order number kept in this agent's data. Flags on both agents mark
 * recall, arrival and deployment, and a stored grab order decides which agent the next attack
 * ignores.
 */
using UnityEngine;

namespace Melvorio
{
    public class OrbRecallCC : CustomCallMB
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
                    this.Return(agent, context);
                    break;

                case 1:
                    this.Destroy(agent, context);
                    break;

                case 2:
                    this.Release(agent, context);
                    break;
                case 3:
                    this.Attack(agent, context);
                    break;
            }
        }

        public override void Prepare(GameAgent ga)
        {
        }

        #region Recall

        /// <summary>
        /// Runs only while the recalled flag is non-zero. It writes the unit direction toward the
        /// owner, raised by recallOffsetY, and flags both agents once within arrivedDistance.
        /// Example: agent at (0, 0), owner at (3, 0), offset 4 gives a target of (3, 4), direction
        /// (0.6, 0.8) and distance 5.
        /// </summary>
        public void Return(GameAgent agent, GameInstance context)
        {
            GameAgentData data;
            if (!agent.TryGetData(out data))
            {
                return;
            }
            if (data.GetFloat(data.GetFloatId(this.recalledDataId)) == 0f)
            {
                return;
            }
            GameAgent recaller;
            // The stored float order is cast with (int), which truncates toward zero.
            if (!context.GetAgentFromOrderAdded((int) data.GetFloat(data.GetFloatId(this.recallerOrderAddedDataId)), out recaller))
            {
                return;
            }
            Vector3 pos = agent.GetPosition();
            Vector3 recallerPos = recaller.GetPosition() + new Vector3(0.0f, this.recallOffsetY, 0.0f);
            Vector3 direction = (recallerPos - pos).normalized;
            data.SetFloat(data.GetFloatId(this.directionXDataId), direction.x);
            data.SetFloat(data.GetFloatId(this.directionYDataId), direction.y);
            // Vector2.Distance compares x and y only, so any z difference is ignored.
            if (Vector2.Distance(pos, recallerPos) <= this.arrivedDistance)
            {
                data.SetFloat(data.GetFloatId(this.arrivedDataId), 1f);
                GameAgentData recallerData;
                if (recaller.TryGetData(out recallerData))
                {
                    recallerData.SetFloat(recallerData.GetFloatId(this.recallerArrivedDataId), 1f);
                }
            }
        }

        /// <summary>
        /// Clears the owner's deployed flag; unlike Return it does not check the recalled flag
        /// first.
        /// </summary>
        public void Destroy(GameAgent agent, GameInstance context)
        {
            GameAgentData data;
            if (!agent.TryGetData(out data))
            {
                return;
            }
            GameAgent recaller;
            if (!context.GetAgentFromOrderAdded((int)data.GetFloat(data.GetFloatId(this.recallerOrderAddedDataId)), out recaller))
            {
                return;
            }
            GameAgentData recallerData;
            if (!recaller.TryGetData(out recallerData))
            {
                return;
            }
            recallerData.SetFloat(recallerData.GetFloatId(this.recallerDeployedDataId), 0f);
        }

        #endregion

        #region Grab

        /// <summary>
        /// If the grab index lists an order number for this agent, that number is saved for Attack;
        /// otherwise the saved value is left as it was.
        /// </summary>
        public void Release(GameAgent agent, GameInstance context)
        {
            GameAgentData data;
            if (!agent.TryGetData(out data))
            {
                return;
            }
            int grabbedOrder;
            if (context.grabindex.TryGetGrabbing(agent.addedToContextOrder, out grabbedOrder))
            {
                data.SetFloat(data.GetFloatId(this.grabberOrderAddedDataId), (float) grabbedOrder);
            }
        }

        /// <summary>
        /// A saved order of -1 means there is nothing to ignore; any other value is passed to
        /// ReadyIgnore before EffectIgnore is called.
        /// </summary>
        public void Attack(GameAgent agent, GameInstance context)
        {
            GameAgentData data;
            if (!agent.TryGetData(out data))
            {
                return;
            }
            GameAgentAttack attack;
            if (!agent.TryGetAttack(out attack))
            {
                return;
            }
            int grabberOrder = (int) data.GetFloat(data.GetFloatId(this.grabberOrderAddedDataId));
            if (grabberOrder == -1)
            {
                return;
            }
            attack.ReadyIgnore(grabberOrder);
            attack.EffectIgnore();
        }

        #endregion

        #region Recall Data Ids

        public string recallerOrderAddedDataId;

        public string directionXDataId;

        public string directionYDataId;

        public string arrivedDataId;

        public string recallerArrivedDataId;

        public float arrivedDistance;

        public string recalledDataId;

        public string recallerDeployedDataId;

        public float recallOffsetY;

        #endregion

        #region Grab Data Ids

        public string grabberOrderAddedDataId;

        #endregion

        private string[] _idarr = new string[]
        {
            "recall_return",
            "recall_destroy",
            "recall_release",
            "recall_attack"
        };
    }
}
