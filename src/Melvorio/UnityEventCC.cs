/*
 * Lets a custom call id fire a UnityEvent that is set up on the component, ignoring the agent and
 * game instance passed in.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Melvorio
{
    public class UnityEventCC : CustomCallMB
    {
        public string customName;
        public UnityEvent unityEvent;
        string[] idarr;
        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                // An empty name is replaced by a default, which is also written back into
                // customName. The id array is then cached, so later changes to customName do not
                // change the id.
                if (string.IsNullOrEmpty(customName))
                {
                    customName = "unityevent_Fire";
                }
                idarr = new string[]{
                    customName,
                    
                };
            }
            return idarr;
        }
        public override void CallIndex(int i, GameAgent agent, GameInstance context)
        {
            switch (i)
            {
                default:
                    break;

                case 0:
                    Fire(agent, context);
                    break;
                
            }
        }
        /// <summary>
        /// A null event is skipped silently, so calling the id without an event assigned does
        /// nothing.
        /// </summary>
        void Fire (GameAgent agent, GameInstance context)
        {
            if (unityEvent != null)
            {
                unityEvent.Invoke();
            }
        }
    }
}
