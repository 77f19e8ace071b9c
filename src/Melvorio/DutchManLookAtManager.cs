/*
 * Keeps a set of joint rotators aimed at fighters in the scene and cycles their shared target.
 * Each tick it searches for targets while it has none and advances a timer only while look-at is
 * enabled. It then passes the current target, possibly null, to every rotator before updating that
 * rotator. EnableLookAt and DisableLookAt forward to each rotator; disabling also clears the
 * target, which starts a new search on the next tick.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    public class DutchManLookAtManager : UpdateMe
    {
        private const bool BEHAV_DIS = false;

        [SerializeField]
        private List<DutchmanJointRotator> rotators;

        [SerializeField]
        private float TimeToChangeTarget = 320f;

        private List<GameObject> Targets = new List<GameObject>();

        private GameObject currentTarget;

        private bool ready;

        private float timer;

        private int targetIndex;

        private bool _lookAtEnabled;

        public override void upd(float dt)
        {
            if (currentTarget == null)
            {
                FindTargets();
            }
            else if (_lookAtEnabled)
            {
                timer += 1f * dt;
                // The timer grows by dt per tick, so with the default 320 the target changes once
                // 320 units of dt have built up.
                if (timer > TimeToChangeTarget)
                {
                    timer = 0f;
                    ChooseTarget();
                }
            }
            for (int i = 0; i < rotators.Count; i++)
            {
                rotators[i].SetTarget(currentTarget);
                rotators[i].upd(dt);
            }
        }

        private void FindTargets()
        {
            // Keeps every GameAgent in the scene whose name contains "char_" and that has a child
            // named "position"; the last match becomes the current target.
            GameAgent[] array = (GameAgent[])Object.FindObjectsOfType(typeof(GameAgent));
            for (int i = 0; i < array.Length; i++)
            {
                if (array[i].name.Contains("char_"))
                {
                    Transform transform = array[i].transform.Find("position");
                    if (transform != null)
                    {
                        GameObject gameObject = transform.gameObject;
                        ready = true;
                        Targets.Add(gameObject);
                        currentTarget = gameObject;
                        // targetIndex takes the index in the scanned array, not in Targets;
                        // ChooseTarget wraps any value past the end of the list back to 0.
                        targetIndex = i;
                    }
                }
            }
        }

        private void ChooseTarget()
        {
            if (ready)
            {
                targetIndex++;
                if (targetIndex > Targets.Count - 1)
                {
                    targetIndex = 0;
                }
                currentTarget = Targets[targetIndex];
            }
        }

        public void EnableLookAt()
        {
            timer = 0f;
            _lookAtEnabled = true;
            for (int i = 0; i < rotators.Count; i++)
            {
                rotators[i].EnableLookAt();
            }
        }

        public void DisableLookAt()
        {
            timer = 0f;
            _lookAtEnabled = false;
            currentTarget = null;
            for (int i = 0; i < rotators.Count; i++)
            {
                rotators[i].DisableLookAt();
            }
        }
    }
}
