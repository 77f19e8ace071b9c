/*
 * Turns the finished match into a results view that reuses the game's own agents and camera.
 * DisplayResults loads the results prefab and halts the runner's updates. It places each active
 * agent at the winner spot or at the next loser spot, puts it into a pose state and records the
 * placed agents. UpdateResults then steps those agents one whole frame at a time, with the camera
 * following the winner's sync bone and easing to a default pose when the winner's camera info asks
 * for it. HideResults clears the shared fields, so UpdateResults does nothing until DisplayResults
 * runs again.
 */
using UnityEngine;

namespace Melvorio {
    public class GameResultsRunner : MonoBehaviour {
        /// <summary>
        /// Loaded through Resources.Load, so the prefab must sit under a Resources folder.
        /// </summary>
        private static string resultsPrefabName = "results view";
        [SerializeField] private Transform cameraPosDefault;
        [SerializeField] private Transform winnerPlace;
        /// <summary>
        /// One entry is consumed per active agent that does not take the winner spot, so the array
        /// needs at least that many entries.
        /// </summary>
        [SerializeField] private Transform[] loserPlaces;

        [SerializeField] private MenuSystem menuSystem;
        
        private Transform gameCamera;
        /// <summary>
        /// Agents placed by DisplayResults, in placement order; animCameraIndex indexes into this
        /// array, not into results.players.
        /// </summary>
        private GameAgent[] updAgents;
        private GameObject currentScene;
        private int animCameraIndex;
        private float moveCamTimer;
        /// <summary>
        /// Fractional steps carried between UpdateResults calls.
        /// </summary>
        private float accumulate_dt;

        public void DisplayResults(GameResults results, GameRunner gr, bool online) {
            if(menuSystem != null) {
                menuSystem.ToggleLoadingCanvas(true);
            }

            //shut down the game in the game runner
            gr.GetRidOfStageForResults();

            //load the results scene configuration
            GameObject go = Resources.Load<GameObject>(resultsPrefabName);
            if(go == null) {
                Debug.LogError("Loaded GameObject is null");
            }
            else {
                currentScene = results.mode.mode == GameModeSetup.Mode.Arcade ?
                    GameObject.Instantiate(go, this.transform, true) :
                    GameObject.Instantiate(go, this.transform, true);
            }

            //setup gameresults mode
            animCameraIndex = -1;
            // Stops the runner's own state machine, so from here on only UpdateResults advances
            // the agents.
            gr.HaltUpdates();
            GameInstance game = gr.SpawnedGame;
            // Online matches show the delayed game copy instead and hide the spawned one; the cast
            // expects gr to be an OnlineGameRunner.
            if(online) {
                game.gameObject.SetActive(false);
                game = (gr as OnlineGameRunner).DelaySpawnedGame;
                game.gameObject.SetActive(true);
            }
            game.fx.ClearSpawnedFX();
            game.fx.ClearTrackingFX();
            gameCamera = game.camerasystem.CameraTransform;
            game.camerasystem.GetCamera().fieldOfView = 60;

            // Starting with set already true on a draw means no player takes the winner spot:
            // every agent goes to a loser place and the camera keeps the default pose.
            bool set = results.draw;
            int ind = 0;
            int losersInd = 0;
            System.Collections.Generic.List<GameAgent> temp = new System.Collections.Generic.List<GameAgent>();
            for(int i = 0; i < results.players.Length; ++i) {
                GameResults.Player player = results.players[i];
                GameAgent agent;
                //setup each player involved in the game
                if(player.active && game.GetAgentFromPlayerIndex(i, out agent)) {
                    Vector3 pos = Vector3.zero;

                    string initState = results.draw ? "winidle" : "winidle";
                    // Only the first active player with place 1 becomes the winner. ind counts
                    // placed agents only, so skipped players do not shift animCameraIndex.
                    if(!set && player.place == 1) {
                        pos = winnerPlace.position;
                        animCameraIndex = ind;
                        set = true;
                        initState = "winner";
                    }
                    else {
                        if (player.place > 1)
                        {
                            initState = "lose";
                        }
                        pos = loserPlaces[losersInd++].position;
                    }

                    GameAgentBones bones;
                    if (agent.TryGetBones(out bones))
                    {
                        bones.liveconfig.lookAngle = 0;
                        bones.liveconfig.rotationAngle = 0;
                        bones.liveconfig.tiltAngle = 0;
                        bones.liveconfig.mirrorByDirection = false;
                    }

                    GameAgentMovement movement;
                    if(agent.TryGetMovement(out movement)) {
                        movement.SetDirection(1.0f);
                        movement.LeaveParent();
                        movement.TeleportTo(pos);
                        movement.EffectTeleport();
                    }

                    GameAgentFX fx;
                    if(agent.TryGetFX(out fx)) {
                        fx.fx.ClearSpawnedFX();
                        fx.fx.ClearTrackingFX();
                        fx.fx.SetAllLocalFX(false);
                    }

                    GameAgentStateMachine statemachine;
                    if(agent.TryGetStateMachine(out statemachine)) {
                        // The OnEnd state's actions run before the agent is cancelled into the
                        // pose state chosen above.
                        statemachine.DoAllActionsInState(statemachine.GetStateId("OnEnd"));
                        statemachine.CancelToState(statemachine.GetStateId(initState));
                    }

                    // Applied after the state change, so the zeroed bone config is used and the
                    // root bone ends at pos.
                    if(agent.TryGetBones(out bones)) {
                        bones.SetConfigRotations();
                        bones.posBone.position = pos;
                    }
                    temp.Add(agent);
                    ++ind;
                }
            }
            updAgents = temp.ToArray();

            // With no winner placed, the camera never follows a bone and is set to the default
            // pose once here.
            if(animCameraIndex == -1) {
                gameCamera.position = cameraPosDefault.position;
                gameCamera.rotation = cameraPosDefault.rotation;
            }

            moveCamTimer = 0;
            accumulate_dt = 0;
        }

        /// <summary>
        /// Advances at most one whole step per call, and any remainder carries over. Example: with
        /// dt 0.4 per call, totals go 0.4, 0.8, 1.2 (step, 0.2 left), 0.6, 1.0 (step), so steps
        /// happen on the 3rd and 5th calls.
        /// </summary>
        public void UpdateResults(float dt) {
            if(gameCamera == null) {
                return;
            }

            //global time factor is .016666668f
            accumulate_dt += dt;
            if(accumulate_dt >= 1.0f) {
                --accumulate_dt;
                dt = 1.0f;
            }
            else
            {
                return;
            }

            bool needsCameraMove = false;
            for(int i = 0; i < updAgents.Length; ++i) {
                updAgents[i].UpdateResultsView(dt);
                if(animCameraIndex == i) {
                    GameAgentBones bones;
                    if(updAgents[i].TryGetBones(out bones)) {
                        // The camera sits at the winner's sync bone, looking opposite the bone's
                        // forward axis, with the negated right axis as up.
                        gameCamera.position = bones.syncBone.position;
                        gameCamera.LookAt(gameCamera.position + (-1.0f) * bones.syncBone.forward, -1.0f * bones.syncBone.right);
                    }

                    GameAgentCameraInfo camInfo;
                    if(updAgents[i].TryGetCameraInfo(out camInfo)) {
                        // Only the winner's camera info decides whether the camera eases toward
                        // the default pose.
                        needsCameraMove = camInfo.liveconfig.moveResultsCamToFixedPos;
                    }
                }
            }

            if(needsCameraMove) {
                // Each step adds 1/60, so the camera snaps to the default pose once the timer
                // passes 2.0, after about 120 steps. Until then t is eased from moveCamTimer *
                // 0.5. Because the bone-following above resets the camera each step, t is the
                // blend between the bone pose and the default pose.
                moveCamTimer += dt * 0.016666668f;
                if(moveCamTimer > 2.0f) {
                    gameCamera.position = cameraPosDefault.position;
                    gameCamera.rotation = cameraPosDefault.rotation;
                }
                else {
                    float t = EliasEase.Evaluate(0, 1.0f, moveCamTimer * 0.5f, EliasEase.Ease.SmoothIn);
                    gameCamera.position = Vector3.Lerp(gameCamera.position, cameraPosDefault.position, t);
                    gameCamera.rotation = Quaternion.Slerp(gameCamera.rotation, cameraPosDefault.rotation, t);
                }
            }
        }

        /// <summary>
        /// Clearing gameCamera makes UpdateResults return at once; the results scene is destroyed
        /// before unused assets are released.
        /// </summary>
        public void HideResults() {
            animCameraIndex = -1;
            updAgents = new GameAgent[0];
            gameCamera = null;
            Destroy(currentScene);
            UnloadAssets.UnloadUnusedAssetsAndTriggerGarbageCollection();
        }
    }
}
