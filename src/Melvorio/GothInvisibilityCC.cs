/*
 * Turns a configured GameObject on or off through the two call ids, index 0 for on and 1 for off.
 */
using UnityEngine;

namespace Melvorio
{
    public class GothInvisibilityCC : CustomCallMB
    {
        public override string[] GetIdArray()
        {
            if (this.idarr == null)
            {
                this.idarr = new string[]
                {
                    "gothinvisibility_turnon",
                    "gothinvisibility_turnoff"
                };
            }
            return this.idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                case 0:
                    this.TurnOn(agent);
                    break;

                case 1:
                    this.TurnOff(agent);
                    break;
            }
        }

        public override void Prepare(GameAgent ga)
        {
        }

        private void TurnOn(GameAgent agent)
        {
            // Needs visibility assigned in the inspector, since it is used with no null check.
            this.visibility.SetActive(true);
        }

        private void TurnOff(GameAgent agent)
        {
            this.visibility.SetActive(false);
        }

        public GameObject visibility;

        private string[] idarr;
    }
}
