/*
 * Shows one of several particle effects according to how full a charge value is, or stops them
 * all. The charge and its maximum are read by name from the agent's data on each call.
 */
using UnityEngine;

namespace Melvorio
{
    public class DuoPainCC : CustomCallMB
    {
        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[]
                {
                    "duopain_show",
                    "duopain_hide"
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    this.ShowBellyPain(agent);
                    break;

                case 1:
                    this.HideBellyPain(agent);
                    break;
            }
        }

        public override void Prepare(GameAgent ga)
        {
        }

        /// <summary>
        /// Splits the range from 0 to the maximum into fxs.Length equal bands and plays only the
        /// effect whose band holds the charge; each band excludes its lower edge and includes its
        /// upper one. Example: max 90 with 3 effects gives bands of 30, so a charge of 45 plays
        /// fxs[1]. A charge of 0 or above the maximum plays none.
        /// </summary>
        private void ShowBellyPain(GameAgent ga)
        {
            GameAgentData gameAgentData;
            if (ga.TryGetData(out gameAgentData))
            {
                float @float = gameAgentData.GetFloat(gameAgentData.GetFloatId(this.chargeDataId));
                float num = gameAgentData.GetFloat(gameAgentData.GetFloatId(this.chargeMaxDataId)) / (float)this.fxs.Length;
                for (int i = 0; i < this.fxs.Length; i++)
                {
                    if (@float > num * (float)i && @float <= num * (float)(i + 1))
                    {
                        this.fxs[i].Play();
                    }
                    else
                    {
                        this.fxs[i].Stop();
                    }
                }
            }
        }

        /// <summary>
        /// Stops every effect, whatever the charge.
        /// </summary>
        private void HideBellyPain(GameAgent ga)
        {
            ParticleSystem[] array = this.fxs;
            for (int i = 0; i < array.Length; i++)
            {
                array[i].Stop();
            }
        }

        public string containerBoneId;

        public ParticleSystem[] fxs;

        public string chargeDataId;

        public string chargeMaxDataId;

        private string[] idarr;
    }
}
