/*
 * Developer photo mode that turns controller input into camera, time and post-processing changes
 * and shows each change on screen. The handler methods read a PhotoModeControls.InputState and
 * adjust settings within fixed limits: move, look and dutch speeds, field of view, game speed,
 * depth-of-field values and in-game UI visibility. Each change copies the new value, plus a timer
 * set to 1, into the shared ConfigView field cv. OnGUI reads cv on every GUI pass and stacks one
 * labelled box for each setting whose timer is still above zero. ConfigView.Update counts those
 * timers down by the frame time, so a readout is drawn only until its timer reaches zero.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

namespace Melvorio
{
    public class DevPhotoMode : MonoBehaviour
    {
        /*
        Controller getters for access elsewhere
        */
        public GameController Controller
        {
            // May be null; OnGUI checks for that and then prints no name in the photo-mode-active
            // label.
            get { return ctrl; }
        }

        /*
        Fields
        */
        private List<GameController>    nonPlayerCtrls = new List<GameController>();
        private PhotoModeControls   pctrl = new PhotoModeControls();
        private GameInput           input = new GameInput();
        private GameInstance        game;
        private GameController      ctrl;
        /// <summary>
        /// -1 means free camera. FocusNextPlayer steps it through the player indices and wraps back
        /// to -1 after the last valid one.
        /// </summary>
        private int                 playerFocus = -1;
        /// <summary>
        /// World offset from a focused agent's center where camPt is placed: 7 units along
        /// Vector3.back.
        /// </summary>
        private Vector3             playerOffset = Vector3.back * 7f;
        /// <summary>
        /// Changed by the d-pad in steps of 1 within [1, 40]. The GUI shows it multiplied by 10 as
        /// a percent, so the default 10 reads 100%.
        /// </summary>
        private float               moveSpeed = 10f;
        /// <summary>
        /// Changed in steps of 10 within [30, 180]. The GUI multiplies it by 1.25, so the default
        /// 80 reads 100% and the cap 180 reads 225%.
        /// </summary>
        private float               rotateSpeed = 80f;
        /// <summary>
        /// Ramped by the bumpers at 10 per second within [3, 50]. It is shown multiplied by 10, so
        /// the default 10 reads 100%.
        /// </summary>
        private float               dutchSpeed = 10f;
        private float               gameSpeed = 1f;
        public Transform            camPt;
        public Transform            dutch;
        /// <summary>
        /// Cached lazily by DOFOptions. While it is null, each call searches the scene instead of
        /// editing.
        /// </summary>
        private PostProcessVolume   foundppVolume;
        /// <summary>
        /// Depth-of-field values captured when the volume is first found. The top face button
        /// writes them back.
        /// </summary>
        private float               DOFaperture;
        private float               DOFfocalLength;
        private float               DOFfocusDistance;
        
        /// <summary>
        /// A struct held by value, so the handlers mutate this field in place. Each write pairs a
        /// value with its timer set to 1.
        /// </summary>
        private ConfigView          cv; // most recent changes to be shown in GUI

        /*
        Function calls from GameRunner
        */
        public void PreparePhotoMode(GameSetup gs, GameInstance g)
        {
            
        }
        public void UpdatePhotoMode(GameInstance g, GameUI ui)
        {
        }

        /// <summary>
        /// Applies at most one d-pad direction per call, tested in the order up, down, right, left,
        /// so a diagonal such as up-right changes only the look speed.
        /// </summary>
        void MoveSpeedDpad(PhotoModeControls.InputState state)
        {
            if (state.Dpad.y > 0f)
            {
                rotateSpeed += 10f;
                // Example: at 180 an up press gives 190, which is clamped back to 180, and the
                // readout is still refreshed at the cap.
                if (rotateSpeed > 180f)
                {
                    rotateSpeed = 180f;
                }
                cv.camRotateSpeed = rotateSpeed;
                cv.camRotateSpeedTimer = 1f;
            }
            else
            if (state.Dpad.y < 0f)
            {
                rotateSpeed -= 10f;
                if (rotateSpeed < 30f)
                {
                    rotateSpeed = 30f;
                }
                cv.camRotateSpeed = rotateSpeed;
                cv.camRotateSpeedTimer = 1f;
            }
            else
            if (state.Dpad.x > 0f)
            {
                moveSpeed += 1f;
                if (moveSpeed > 40f)
                {
                    moveSpeed = 40f;
                }
                cv.camMoveSpeed = moveSpeed;
                cv.camMoveSpeedTimer = 1f;
            }
            else
            if (state.Dpad.x < 0f)
            {
                moveSpeed -= 1f;
                if (moveSpeed < 1f)
                {
                    moveSpeed = 1f;
                }
                cv.camMoveSpeed = moveSpeed;
                cv.camMoveSpeedTimer = 1f;
            }
        }

        /// <summary>
        /// Handles the secondary controls: left stick for FOV, stick click for an FOV reset,
        /// bumpers for dutch speed, d-pad taps for game speed, and Deny to toggle the in-game UI.
        /// </summary>
        void SpecialOptions(float dt, GameInstance g, bool dpadTap, PhotoModeControls.InputState state, GameUI ui)
        {
            if (state.LeftStick.y != 0f)
            {
                Camera c = g.camerasystem.GetCamera();
                float f = c.fieldOfView;
                // Pushing the stick up (positive y) lowers FOV, which zooms in, by up to 20
                // degrees per second. For example, full up for 0.5 s takes 60 to 50 before the
                // [20, 170] clamp.
                f += state.LeftStick.y * dt * -20f;
                if (f > 170f)
                {
                    f = 170f;
                }
                if (f < 20f)
                {
                    f = 20f;
                }
                g.camerasystem.GetCamera().fieldOfView = f;
                cv.fov = f;
                cv.fovTimer = 1f;
            }
            if (state.ClickStickLeft == GameInputState.btnState.DOWN)
            {
                // A stick click snaps FOV back to 60 degrees. This runs after the stick branch, so
                // it wins in the same call.
                float f = 60f;
                g.camerasystem.GetCamera().fieldOfView = f;
                cv.fov = f;
                cv.fovTimer = 1f;
            }

            if (state.RightBumper == GameInputState.btnState.HOLD)
            {
                // Holding a bumper ramps the speed by 10 per second. Going from the default 10 to
                // the cap of 50 takes 4 seconds on the right bumper.
                dutchSpeed += 10f * dt;
                if (dutchSpeed > 50f)
                {
                    dutchSpeed = 50f;
                }
                cv.dutchSpeed = dutchSpeed;
                cv.dutchSpeedTimer = 1f;
            }
            if (state.LeftBumper == GameInputState.btnState.HOLD)
            {
                dutchSpeed -= 10f * dt;
                if (dutchSpeed < 3f)
                {
                    dutchSpeed = 3f;
                }
                cv.dutchSpeed = dutchSpeed;
                cv.dutchSpeedTimer = 1f;
            }

            // Checked after both single-bumper branches, so holding both undoes their opposite
            // ramps and snaps the speed back to 10.
            if (state.RightBumper == GameInputState.btnState.HOLD && state.LeftBumper == GameInputState.btnState.HOLD)
            {
                dutchSpeed = 10f;
                cv.dutchSpeed = dutchSpeed;
                cv.dutchSpeedTimer = 1f;
            }
            if (dpadTap)
            {
                // Game speed is read from and stored in g.gpSettings.gamespeed. Vertical taps step
                // it by 0.1 and horizontal taps by 0.05, then it is clamped to [0.1, 1]. Example:
                // 0.1 with a left tap gives 0.05, which is clamped to 0.1 and shown as 10%. A tap
                // with no direction still clamps the value and refreshes the readout.
                float t = g.gpSettings.gamespeed;
                if (state.Dpad.y > 0f)
                {
                    t += 0.1f;
                }
                else if (state.Dpad.y < 0f)
                {
                    t -= 0.1f;
                }
                else if (state.Dpad.x > 0f)
                {
                    t += 0.05f;
                }
                else if (state.Dpad.x < 0f)
                {
                    t -= 0.05f;
                }
                if (t > 1f)
                {
                    t = 1f;
                }
                if (t < 0.1f)
                {
                    t = 0.1f;
                }
                g.gpSettings.gamespeed = t;
                cv.gameSpeed = t;
                cv.gameSpeedTimer = 1f;
            }

            //is the ability to deactivate the UI or reactivate it
            if (state.Deny == GameInputState.btnState.DOWN)
            {
                // cv stores the inverse of the UI's new active state, so the readout says hidden
                // once the UI object is off.
                ui.gameObject.SetActive(!ui.gameObject.activeSelf);
                cv.hideIngameUI = !ui.gameObject.activeSelf;
                cv.hideIngameUITimer = 1f;
            }
        }

        /// <summary>
        /// The first call that finds a volume only caches it and records its starting values;
        /// editing begins on the following call. Stick, d-pad and triggers combine into one rate
        /// per second, and the bumpers choose which of the three values it changes.
        /// </summary>
        void DOFOptions(float dt, GameInstance g, bool dpadTap, PhotoModeControls.InputState state)
        {
            if (foundppVolume == null)
            {
                // The false argument skips inactive objects. If nothing is found, the field stays
                // null and the search repeats on the next call.
                foundppVolume = FindObjectOfType<PostProcessVolume>(false);
                DepthOfField get;
                // The originals are recorded only if the profile has a DepthOfField override,
                // which the editing branch also requires.
                if (foundppVolume != null && foundppVolume.profile.TryGetSettings(out get))
                {
                    DOFaperture = get.aperture;
                    DOFfocalLength = get.focalLength;
                    DOFfocusDistance = get.focusDistance;
                }
            }
            else
            {
                DepthOfField dof;
                if (foundppVolume.profile.TryGetSettings(out dof))
                { 
                    // Later sources overwrite earlier ones: d-pad x replaces d-pad y, which
                    // replaces the stick, while the triggers add on top. Example: d-pad right plus
                    // full right trigger gives 50 + 10 = 60 units per second, and d-pad up alone
                    // gives a fine 0.05.
                    float stickInput = 0f;
                    if (state.LeftStick.y != 0f)
                    {
                        stickInput = state.LeftStick.y;
                    }
                  
                    if (state.Dpad.y != 0f)
                    {
                        stickInput = state.Dpad.y * 0.05f;
                    }
                    if (state.Dpad.x != 0f)
                    {
                        stickInput = state.Dpad.x * 50f;
                    }
                    if (state.RightTrigger > 0f)
                    {
                        stickInput += state.RightTrigger * 10f;
                    }
                    if (state.LeftTrigger > 0f)
                    {
                        stickInput += state.LeftTrigger * -10f;
                    }

                    // DOFedit follows the same bumper choice as the edit below (1 focal length, 2
                    // focus distance, 0 aperture), so the GUI arrow marks the value being changed.
                    // The right bumper wins if both are held.
                    if (state.RightBumper == GameInputState.btnState.HOLD)
                    {
                        cv.DOFedit = 1;
                        
                    }
                    else if (state.LeftBumper == GameInputState.btnState.HOLD)
                    {
                        cv.DOFedit = 2;
                    }
                    else
                    {
                        cv.DOFedit = 0;
                    }
                    if (stickInput != 0f)
                    {
                        if (state.RightBumper == GameInputState.btnState.HOLD)
                        {
                            // Focal length is clamped to [1, 300]. Example: 299 with full right
                            // trigger (10 per second) for 0.2 s gives 301, which becomes 300.
                            float val = dof.focalLength;
                            val += stickInput * dt;
                            if (val < 1f)
                            {
                                val = 1f;
                            }
                            if (val > 300f)
                            {
                                val = 300f;
                            }
                            dof.focalLength.value = val;
                        }
                        else if (state.LeftBumper == GameInputState.btnState.HOLD)
                        {
                            // Focus distance is clamped to [0.1, 100].
                            float val = dof.focusDistance;
                            val += stickInput * dt;
                            if (val < 0.1f)
                            {
                                val = 0.1f;
                            }
                            if (val > 100f)
                            {
                                val = 100f;
                            }
                            dof.focusDistance.value = val;
                        }
                        else
                        {
                            // Aperture, edited when no bumper is held, is clamped to [0.1, 32].
                            float val = dof.aperture;
                            val += stickInput * dt;
                            if (val < 0.1f)
                            {
                                val = 0.1f;
                            }
                            if (val > 32f)
                            {
                                val = 32f;
                            }
                            dof.aperture.value = val;
                        }
                        foundppVolume.profile.isDirty = true;
                    }
                    // Restores the values captured when the volume was first found, even right
                    // after an edit in the same call.
                    if (state.FaceButtonTop == GameInputState.btnState.DOWN)
                    {
                        dof.aperture.value = DOFaperture;
                        dof.focalLength.value = DOFfocalLength;
                        dof.focusDistance.value = DOFfocusDistance;
                        foundppVolume.profile.isDirty = true;
                    }

                    // Refreshed on every call that finds a DepthOfField override, even without
                    // input, so the three DOF lines stay visible while this method keeps running.
                    cv.DOFtimer = 1f;
                    cv.DOFaperture = dof.aperture;
                    cv.DOFfocalLength = dof.focalLength;
                    cv.DOFfocusDistance = dof.focusDistance;
                }
            }
        }
        
        /*
        Internal
        */
        void FocusNextPlayer(GameInstance g)
        {
            // Example with two players: -1 becomes 0, then 1, then 2 fails HasPlayerIndex and
            // focus returns to -1 for free camera.
            playerFocus += 1;

            if (g.HasPlayerIndex(playerFocus))
            {
                GameAgent agent;
                // If the index exists but no agent is returned, focus still advances and camPt
                // stays where it is.
                if (g.GetAgentFromPlayerIndex(playerFocus, out agent))
                {
                    // camPt is placed once, at the agent's center plus playerOffset. Nothing in
                    // this method keeps it following the agent afterwards.
                    camPt.position = agent.GetCenter() + playerOffset;
                }
            }
            else
            {
                playerFocus = -1;
            }

            cv.focus = playerFocus;
            cv.focusTimer = 1f;
        }

        /*
        GUI Helper
        */
        private void OnGUI()
        {
            // The skin's font sizes are saved before every style is enlarged to 16 × 2 = 32 and
            // restored at the end, so the shared GUI.skin keeps its sizes outside this pass.
            int oldBoxFS    = GUI.skin.box.fontSize;
            int oldButtonFS = GUI.skin.button.fontSize;
            int oldLabelFS  = GUI.skin.label.fontSize;
            int oldScrollFS = GUI.skin.scrollView.fontSize;
            int oldToggleFS = GUI.skin.toggle.fontSize;
            int oldWindowFS = GUI.skin.window.fontSize;
            GUIStyle label  = GUI.skin.label;
            GUIStyle button = GUI.skin.button;
            GUIStyle box    = GUI.skin.box;
            GUIStyle scroll = GUI.skin.scrollView;
            int basefs = 16;
            basefs *= 2;

            GUI.skin.box.fontSize = GUI.skin.button.fontSize = GUI.skin.label.fontSize = GUI.skin.scrollView.fontSize = GUI.skin.toggle.fontSize = GUI.skin.window.fontSize = basefs;

            // Counts the boxes drawn so far; each readout takes the next 50-pixel slot down the
            // screen.
            int row = 0;

            // Drawn even when the config GUI is hidden, so the hide toggle itself stays visible
            // until its timer runs out.
            if (cv.hideConfigGUITimer > 0f)
            {
                DrawBox(row++);
                GUILayout.Label(cv.hideConfigGUI ? "Config GUI hidden" : "Config GUI not hidden", GUILayout.Height(50f), GUILayout.Width(1000f));
            }
            if (!cv.hideConfigGUI)
            {
                if (cv.photoModeActiveTimer > 0f)
                {
                    DrawBox(row++);
                    GUILayout.Label(cv.photoModeActive ? "Dev photo mode active " + (ctrl != null ? ctrl.FancyName() : string.Empty) : "Dev photo mode deactivated", GUILayout.Height(50f), GUILayout.Width(1000f));
                }
                if (cv.hideIngameUITimer > 0f)
                {
                    DrawBox(row++);
                    GUILayout.Label(cv.hideIngameUI ? "Ingame UI hidden" : "Ingame UI not hidden", GUILayout.Height(50f), GUILayout.Width(1000f));
                }
                if (cv.focusTimer > 0f)
                {
                    DrawBox(row++);
                    // The focus index is shown one-based, so index 0 reads "player 1".
                    GUILayout.Label(cv.focus != -1 ? "Camera focus player " + (cv.focus + 1) : "Free Camera", GUILayout.Height(50f), GUILayout.Width(1000f));
                }
                if (cv.gameSpeedTimer > 0f)
                {
                    DrawBox(row++);
                    // For example, a game speed of 0.55 reads 55%.
                    GUILayout.Label("Game Speed: " + (Mathf.RoundToInt(cv.gameSpeed * 100f)) + "%", GUILayout.Height(50f), GUILayout.Width(1000f));
                }
                if (cv.fovTimer > 0f)
                {
                    DrawBox(row++);
                    GUILayout.Label("FOV: " + (Mathf.RoundToInt(cv.fov)) + " deg", GUILayout.Height(50f), GUILayout.Width(1000f));
                }
                if (cv.camMoveSpeedTimer > 0f)
                {
                    DrawBox(row++);
                    GUILayout.Label("Cam Move Speed: " + (Mathf.RoundToInt(cv.camMoveSpeed * 10f)) + "%", GUILayout.Height(50f), GUILayout.Width(1000f));
                }
                if (cv.camRotateSpeedTimer > 0f)
                {
                    DrawBox(row++);
                    GUILayout.Label("Cam Look Speed: " + (Mathf.RoundToInt(cv.camRotateSpeed * 1.25f)) + "%", GUILayout.Height(50f), GUILayout.Width(1000f));
                }
                if (cv.dutchSpeedTimer > 0f)
                {
                    DrawBox(row++);
                    GUILayout.Label("Dutch Speed: " + (Mathf.RoundToInt(cv.dutchSpeed * 10f)) + "%", GUILayout.Height(50f), GUILayout.Width(1000f));
                }
                
                // Depth of field takes three rows, with the arrow on the row matching DOFedit.
                if (cv.DOFtimer > 0f)
                {
                    DrawBox(row++);
                    GUILayout.Label("DOF Aperture: " + cv.DOFaperture.ToString("N2") + (cv.DOFedit == 0 ? " <-" : string.Empty), GUILayout.Height(50f), GUILayout.Width(1000f));
                    DrawBox(row++);
                    GUILayout.Label("DOF Focal Length: " + cv.DOFfocalLength.ToString("N2") + (cv.DOFedit == 1 ? " <-" : string.Empty), GUILayout.Height(50f), GUILayout.Width(1000f));
                    DrawBox(row++);
                    GUILayout.Label("DOF Focus Distance: " + cv.DOFfocusDistance.ToString("N2") + (cv.DOFedit == 2 ? " <-" : string.Empty), GUILayout.Height(50f), GUILayout.Width(1000f));
                }
            }
            
            GUI.skin.box.fontSize = oldBoxFS;
            GUI.skin.button.fontSize = oldButtonFS;
            GUI.skin.label.fontSize = oldLabelFS;
            GUI.skin.scrollView.fontSize = oldScrollFS;
            GUI.skin.toggle.fontSize = oldToggleFS;
            GUI.skin.window.fontSize = oldWindowFS;
        }

        void DrawBox(int row)
        {
            // Places a 500×50 background at the GUI-space screen origin, shifted down 50 pixels
            // per row, so row 2 starts at y = 100. This matches the 50-pixel-high labels that
            // GUILayout stacks in the same order.
            GUI.Box(new Rect(GUIUtility.ScreenToGUIPoint(Vector2.zero) + Vector2.up * 50f * row, new Vector2(500f, 50f)), GUIContent.none);
        }

        
        /*
        Config State
        */
        public struct ConfigView
        {
            /// <summary>
            /// Every setting pairs a value with a timer. The handlers set the timer to 1, and OnGUI
            /// shows the setting while the timer is above 0.
            /// </summary>
            public bool photoModeActive;
            public float photoModeActiveTimer;
            public bool hideIngameUI;
            public float hideIngameUITimer;
            public bool hideConfigGUI;
            public float hideConfigGUITimer;
            public int focus; // -1 = FreeCam, [0, players) = focus
            public float focusTimer;
            public float fov;
            public float fovTimer;
            public float gameSpeed;
            public float gameSpeedTimer;
            public float DOFtimer;
            public float DOFaperture;
            public float DOFfocalLength;
            public float DOFfocusDistance;
            public int DOFedit; // 0 = aperture, 1 = focal length, 2 = focus distance
            public float camMoveSpeed;
            public float camMoveSpeedTimer;
            public float camRotateSpeed;
            public float camRotateSpeedTimer;
            public float dutchSpeed;
            public float dutchSpeedTimer;

            /// <summary>
            /// Moves each timer toward zero by dt without passing it. A timer of 1 reaches 0 after
            /// one second of accumulated dt and then stays there.
            /// </summary>
            public void Update(float dt)
            {
                photoModeActiveTimer = Mathf.MoveTowards(photoModeActiveTimer, 0f, dt);
                hideIngameUITimer = Mathf.MoveTowards(hideIngameUITimer, 0f, dt);
                hideConfigGUITimer = Mathf.MoveTowards(hideConfigGUITimer, 0f, dt);
                focusTimer = Mathf.MoveTowards(focusTimer, 0f, dt);
                fovTimer = Mathf.MoveTowards(fovTimer, 0f, dt);
                gameSpeedTimer = Mathf.MoveTowards(gameSpeedTimer, 0f, dt);
                DOFtimer = Mathf.MoveTowards(DOFtimer, 0f, dt);
                camMoveSpeedTimer = Mathf.MoveTowards(camMoveSpeedTimer, 0f, dt);
                camRotateSpeedTimer = Mathf.MoveTowards(camRotateSpeedTimer, 0f, dt);
                dutchSpeedTimer = Mathf.MoveTowards(dutchSpeedTimer, 0f, dt);
            }
        }
    }
}
