/*
 * Activates the assigned goals object when id "stage_activateGoals" (index 0) is called.
 */
using UnityEngine;

namespace Melvorio
{
    public class StageCC : CustomCallMB
    {
        string[] idarr = null;

        public GameObject goalsObject;

        public override string[] GetIdArray()
        {
            if(idarr == null)
            {
                idarr = new string[]{
                    "stage_activateGoals",
                };
            }
            return idarr;
        }

        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
            case 0:
                ActivateGoals(agent, context);
                break;
            }
        }

        private void ActivateGoals(GameAgent agent, GameInstance context)
        {
            // The agent and context are ignored, and calling this again leaves the object active.
            goalsObject.SetActive(true);
        }
    }
}
