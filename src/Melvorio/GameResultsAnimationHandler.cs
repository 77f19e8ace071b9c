/*
 * Plays the hidden results animation at once, waits, then plays the show animation, with the wait
 * sized from the winner's win clip. ShowResultsAnimation finds the first active player in first
 * place and looks up that player's agent in the runner's spawned game. It reads the length of the
 * agent's "win-intro" clip, or "winner" if that clip is absent, and passes the wait to the
 * coroutine. The coroutine also switches the menu screen's input consumption around the wait.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
    /// <summary>
    /// Sets the results animation from the results scene.
    /// </summary>
    public class GameResultsAnimationHandler : MonoBehaviour
    {
        private const string WIN_ANIMATION_NAME = "win-intro";
        private const string WIN_ANIMATION_NAME_ALT = "winner";

        [SerializeField]
        private float _defaultWaitTime = 1.2f;
        [SerializeField]
        private float _waitTimeOffset = 0.8f;
        [SerializeField]
        private string _hiddenAnimName = "results_hidden";
        [SerializeField]
        private string _showAnimName = "test0_in";
        [SerializeField]
        private Animation _resultsAnimation;

        /// <summary>
        /// The menu screen to block input while the animation is playing.
        /// </summary>
        [SerializeField]
        private MenuScreen _menuScreen;

        public void ShowResultsAnimation(GameResults results, GameRunner runner)
        {
            _resultsAnimation.Play(_hiddenAnimName);
            GameInstance game = runner.SpawnedGame;
            // Stays -1 when no active player has place 1, and is still passed to the lookup below;
            // if that lookup, the anim lookup or both clip lookups fail, _defaultWaitTime is used.
            int winnerPlayerIndex = -1;
            GameAgent agent;
            for (int i = 0; i < results.players.Length; i++)
            {
                if (results.players[i].active)
                {
                    if (results.players[i].place == 1)
                    {
                        winnerPlayerIndex = i;
                        break;
                    }
                }
            }
            float waitTime = _defaultWaitTime;
            if (game.GetAgentFromPlayerIndex(winnerPlayerIndex, out agent))
            {
                UnityEngine.Debug.Log("Found: "+agent.name);
                GameAgentAnimation anim;
                if (agent.TryGetAnim(out anim))
                {
                    AnimationClip winClip = anim.GetAnimation(WIN_ANIMATION_NAME);
                    if(winClip == null)
                    {
                        winClip = anim.GetAnimation(WIN_ANIMATION_NAME_ALT);
                    }
                    if(winClip != null)
                    {
                        // Example: a 2.0 s win clip with the default 0.8 offset gives 2.8 s before
                        // the show animation starts.
                        waitTime = winClip.length + _waitTimeOffset;
                        Debug.Log("Wait time:" + waitTime.ToString());
                    }
                }
            }
            StartCoroutine(ShowResultsAnimationRoutine(waitTime));
        }

        /// <summary>
        /// _menuScreen is optional; when set, ConsumingInputs is false for the whole wait and
        /// becomes true only after the show animation has been started.
        /// </summary>
        private IEnumerator ShowResultsAnimationRoutine(float waitTime)
        {
            if(_menuScreen != null)
            {
                _menuScreen.ConsumingInputs = false;
            }
            yield return new WaitForSeconds(waitTime);
            _resultsAnimation.Play(_showAnimName);
            if(_menuScreen != null)
            {
                _menuScreen.ConsumingInputs = true;
            }
        }
    }
}
