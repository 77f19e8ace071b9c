/*
 * Base behaviour for custom calls: subclasses list their ids and run a method by that id's index.
 */
using UnityEngine;

namespace Melvorio
{
    public class CustomCallMB : MonoBehaviour
    {
        public virtual string[] GetIdArray()
        {
            return new string[]{};
        }

        public virtual void CallIndex(int i, GameAgent agent, GameInstance context)
        {

        }

        public virtual void Prepare(GameAgent ga)
        {
        }
    }
}
