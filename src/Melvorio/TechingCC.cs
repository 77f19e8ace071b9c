/*
 * Runs a timed tech window for an agent. One call sets the timer named by TechTimerID to the
 * game's tech window length. A second call triggers a prepared action whose custom call id names
 * the third entry. That third call resets the timer to 0 when the timer is still at or above the
 * window length and the newest buffered input is a Defend press. CallIndex routes each id to its
 * method by position in the id array.
 */
using UnityEngine;
using UnityEngine.Assertions;
using UnityEngine.Events;
using UnityEngine.UI;

namespace Melvorio
{
    public class TechingCC : CustomCallMB
    {
        /// <summary>
        /// Built once, on first request; its order must match the cases in CallIndex.
        /// </summary>
        string[] idarr;
        [SerializeField] string TechTimerID;
        SAActiveAction act_checker;
        SACustomCall act_caller;
        InputValidator iv_tech;

        public override string[] GetIdArray()
        {
            if (idarr == null)
            {
                idarr = new string[]{
                    "tech_windowbegin",
                    "tech_beginlockoutcheck",
                    "tech_internalcheck",
                    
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
                    TechWindowBegin(agent, context);
                    break;
                case 1:
                    StartLockoutCheck(agent, context);
                    break;
                case 2:
                    InternalLockoutCheck(agent, context);
                    break;
                
            }
        }
        /// <summary>
        /// All three helper objects are created together, gated on act_checker alone, so any path
        /// that uses iv_tech must call this first.
        /// </summary>
        void EnsureActions()
        {
            if (act_checker == null)
            {
                act_caller = new SACustomCall();
                // Matches the third id returned by GetIdArray, which CallIndex routes to
                // InternalLockoutCheck.
                act_caller.callid = "tech_internalcheck";

                act_checker = new SAActiveAction();
                act_checker.a = act_caller;
                act_checker.fsc = new FloatSourceContainer(new FloatSource(-1f));
                act_checker.id = "tech_cc";
                act_checker.phase = GameAgentStateMachine.Phase.PreStateUpd;


                iv_tech = (InputValidator.ValidButton(
                    InputValidator.InputType.Defend,
                    InputValidator.ButtonCompare.Down
                ));

            }
        }

        void TechWindowBegin(GameAgent agent, GameInstance context)
        {
            GameAgentData ad;
            if (agent.TryGetData(out ad))
            {
                ad.SetTimer(ad.GetTimerId(TechTimerID), context.gpSettings.techWindow);
            }
        }
        void StartLockoutCheck(GameAgent agent, GameInstance context)
        {
            EnsureActions();

            act_checker.PrepareAction(agent);
            act_checker.Happen(agent);

        }
        void InternalLockoutCheck(GameAgent agent, GameInstance context)
        {
            GameAgentData ad;
            GameAgentControls gac;
            if (
                agent.TryGetData(out ad) &&
                agent.TryGetControls(out gac)
            )
            {
                var tid = ad.GetTimerId(TechTimerID);

                // Passes while the timer is at or above the window length, for example right after
                // TechWindowBegin has set it to exactly that length.
                if (ad.GetTimer(tid) >= context.gpSettings.techWindow)
                {
                    // Only the newest buffered input, at index 0, is tested; an empty buffer skips
                    // the check.
                    var b = gac.LastBuffer;
                    if (b.Length > 0)
                    {
                        // Needed here as well, because iv_tech is created lazily and index 2 can
                        // be called without StartLockoutCheck having run.
                        EnsureActions();

                        var iv = iv_tech;
                        if (iv.Validate(agent, b[0]))
                        {
                            ad.SetTimer(tid, 0f);
                        }
                    }
                }
            }
        }
    }

}
