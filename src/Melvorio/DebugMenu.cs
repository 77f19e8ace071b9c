/*
 * Runs an in-game debug overlay, opened with Insert or joystick button 9, that shows a smoothed
 * FPS reading, the screen resolution and, when test keys are enabled, a list of named scene
 * objects that keypad keys 1 to 9 switch on and off. Start hides the panels, fills the keypad
 * tables and invokes the static LoadCustomMatchData hook. Update then drives a three-step open,
 * hide-info, close cycle each frame. With test keys on, the object list is resolved by name once,
 * on the first opening, and keypad keys not taken by objects become manual actions. Awake can also
 * push a forced stage and character into a TestGame.
 */
using System;
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering.PostProcessing;

using Random = UnityEngine.Random;

namespace Melvorio
{
    public class DebugMenu : MonoBehaviour
    {
        public bool Active = true;

        [Header("Objects:")]
        public GameObject CanvasPanel;
        public GameObject InfoPanel;
        public Text FPSText;
        public Text ResolutionText;
        public Text DetailsText;
        /// <summary>
        /// Extra object names to look up with GameObject.Find; they are appended after the names
        /// from ObjectsToTestString.
        /// </summary>
        public List<String> ObjectsToTest = new List<String>();

        [TextArea(10, 15)]
        public string ObjectsToTestString = "";

        /// <summary>
        /// Objects found by name; the object at index i is toggled by debugKeys[i] and labelled
        /// debugKeysNames[i].
        /// </summary>
        List<GameObject> debugObjects = new List<GameObject>();
        List<KeyCode> debugKeys = new List<KeyCode>();
        List<String> debugKeysNames = new List<string>();
        /// <summary>
        /// Indices into debugKeys for keypad keys left over after the debug objects: entry 0 is
        /// labelled as the resolution key, entry 1 toggles temporal AA.
        /// </summary>
        List<int> manualDebugKeys = new List<int>();

        [Header("Test Settings:")]
        Platform emulatedPlatform = 0;
        public bool ForceSettings = false;
        public StageNames ForcedStage;
        public CharacterNames ForcedCharacter;
        [HideInInspector]
        public bool GoDirectlyToResults = false;
        public bool TestKeysActive = false;

        PerformanceManager performanceManager = null;
        /// <summary>
        /// Tracks whether the canvas is open; it stays true while only the info panel is hidden.
        /// </summary>
        bool menuActive = false;
        /// <summary>
        /// Smoothed frame time in seconds, used to compute the FPS reading.
        /// </summary>
        float deltaTime;
        float fpsTimer;

        public enum CharacterNames
        {
            None,
            char_apple,
            char_star,
            char_diver,
            char_kite,
            char_clay,
            char_athlete,
            char_moon,
            char_pizza,
            char_reporter,
            char_cheese,
            char_mascot,
            char_duo,
            char_hero,
            char_snake,
            char_alien,
            char_plasma,
            char_rascal,
            char_goth,
            char_narrator,
            char_chimera,
            char_rival,
            char_orb            
        }

        public enum StageNames
        {
            None,
            stage_apple_fields,
            stage_apple_ship,
            stage_apple_world,
            stage_kite_temple,
            stage_kite_earth,
            stage_kite_portals,
            stage_moon_roof,
            stage_moon_dome,
            stage_moon_sludge,
            stage_rascal_house,
            stage_rascal_cemetery,
            stage_snake_dump,
            stage_alien_ships,
            stage_chimera_croc,
            stage_duo_mad,
            stage_duo_kitchen,
            stage_mascot_blocks,
            stage_narrator_jungle,
            stage_plasma_zone,
            stage_rival_bus,
            stage_orb_dream
        }

        public enum Platform
        {
            PC,
            Switch,
            PS4,
            PS5,
            XboxOne,
            SeriesS,
            SeriesX,
            None,
        }

        /// <summary>
        /// Active is cleared just before the check, so the branch is taken and the object is
        /// scheduled for destruction. Destroy takes effect at the end of the frame, so the
        /// ForceSettings block below still runs.
        /// </summary>
        void Awake()
        {
            // Menu active?
            Active = false;
            if (!Active)
            {
                Destroy(this.gameObject);
            }

            // We want to go directly to results?
            if (ForceSettings)
            {
                var tg = FindObjectOfType<TestGame>();
                if (tg != null)
                {
                    // Enum names are passed as strings, so an unforced choice is sent as "None".
                    var data = new TestGame.CustomMatchData();
                    data.TestStage = ForcedStage.ToString();
                    data.TestCharacter = ForcedCharacter.ToString();

                    // Auto start is switched off only when at least one of stage or character is
                    // forced; otherwise the data keeps its defaults.
                    if (ForcedStage != StageNames.None || ForcedCharacter != CharacterNames.None)
                    {
                        data.AutoStartGame = false;
                    }

                    tg.AssignCustomMatchData(data);
                }
            }
        }

        // Start is called before the first frame update
        void Start()
        {
            // Hide menu by default
            InfoPanel.SetActive(false);
            // Both panels start hidden, so the first debug key press in Update opens them.
            CanvasPanel.SetActive(false);

            // Set debug key vars
            SetDebugKeys();

            // Load test data from TestGame
            if (LoadCustomMatchData != null)
                LoadCustomMatchData();
        }

        void Update()
        {
            if (DebugKeyPressed())
            {
                // Looked up lazily on the first key press, and kept for the temporal AA test key,
                // which only works once the info panel is shown.
                if (performanceManager == null)
                    performanceManager = FindObjectOfType<PerformanceManager>();

                if (!menuActive)
                {
                    menuActive = true;
                    CanvasPanel.SetActive(true);
                    FPSText.gameObject.SetActive(true);
                    InfoPanel.SetActive(true);

                    CheckDebugObjects();

                    // The info panel is only useful during a match, so it stays hidden when no
                    // object with this name exists in the scene.
                    if(GameObject.Find("game instance(Clone)") == null)
                    {
                        InfoPanel.SetActive(false);
                    }
                    else
                    {
                        UpdateTestInfo();
                    }

                    // Disable performance scene info
                    PerformanceScene ps = FindObjectOfType<PerformanceScene>();
                    if (ps != null)
                    {
                        ps.ToggleFPS(false);
                    }                    
                }
                else
                {
                    // Closing takes two presses: the first hides only the info panel, the second
                    // hides the canvas. If the info panel was never shown, one press closes.
                    if (InfoPanel.activeSelf)
                    {
                        InfoPanel.SetActive(false);
                    }
                    else
                    {
                        CanvasPanel.SetActive(false);

                        // Enable performance scene info
                        PerformanceScene ps = FindObjectOfType<PerformanceScene>();
                        if (ps != null)
                        {
                            ps.ToggleFPS(true);
                        }

                        menuActive = false;
                    }
                }
            }

            if(menuActive)
            {
                // Exponential moving average with weight 0.1. For example, with a smoothed value
                // of 0.020 s and a 0.030 s frame, deltaTime becomes 0.021 s, which reads as about
                // 47.6 FPS.
                deltaTime += (Time.unscaledDeltaTime - deltaTime) * 0.1f;
                float fps = 1.0f / deltaTime;

                // The timer uses scaled time, so the text refreshes at most once every half second
                // of game time.
                fpsTimer += Time.deltaTime * 1;
                if (fpsTimer > 0.5f)
                {
                    fpsTimer = 0;
                    FPSText.text = "FPS: " + fps.ToString("0.00");
                }
                
                // Debug resolution
                if (InfoPanel.activeSelf)
                    ResolutionText.text = "Resolution: " + Screen.currentResolution.width.ToString() + "x" + Screen.currentResolution.height.ToString();
            }

            // Debug test keys
            if (TestKeysActive && InfoPanel.activeSelf)
            {
                // With two debug objects, manualDebugKeys is 2 to 8, so Keypad4 (index 3) is this
                // key and Keypad3 is the one labelled for resolution.
                if (manualDebugKeys.Count > 1)
                {
                    if (Input.GetKeyDown(debugKeys[manualDebugKeys[1]]))
                    {
                        performanceManager.ToggleTemporalAntiAliasing(false, PostProcessLayer.Antialiasing.None);
                        UpdateTestInfo();
                    }
                }

                // Key i maps to object i, so object 0 is toggled by Keypad1.
                for (int i = 0; i < debugObjects.Count; i++)
                {
                    if (Input.GetKeyDown(debugKeys[i]))
                    {
                        ToggleObject(i);
                    }
                }
            }

            // Force the game to finish as soon as possible
            if (GoDirectlyToResults)
            {
                GameRunner gr = FindObjectOfType<GameRunner>();
                if (gr != null && gr.GameReady)
                {
                    // The flag is cleared before EndGame so the game is ended once, on the first
                    // frame the runner reports it is ready.
                    GoDirectlyToResults = false;
                    gr.EndGame(GameRunner.EndMode.Normal, GameRunner.ErrorMode.None);
                }
            }
        }

        void ToggleObject(int number)
        {
            // Flips the object's own active flag and rebuilds the details text so the shown state
            // matches.
            GameObject go = debugObjects[number];
            go.SetActive(go.activeSelf == false);
            UpdateTestInfo();
        }

        /// <summary>
        /// Cached on first use: the first PostProcessLayer that FindObjectsOfType returns.
        /// </summary>
        PostProcessLayer cameraPostProcess;
        void UpdateTestInfo()
        {
            if (TestKeysActive)
            {
                // The text is cleared and then rebuilt by appending, so it starts with a newline
                // from ShowTestText.
                DetailsText.text = "";
                if (manualDebugKeys.Count > 0)
                {
                    ShowTestText("(" + debugKeysNames[manualDebugKeys[0]] + ") Change resolution");
                }
                if (manualDebugKeys.Count > 1)
                {
                    string enabledString = "enabled";
                    if (cameraPostProcess == null)
                    {
                        PostProcessLayer[] cameraList = FindObjectsOfType<PostProcessLayer>();
                        cameraPostProcess = cameraList[0];
                    }
                    // The display reads "disabled" only when the layer's mode is None; any other
                    // mode counts as enabled.
                    if (cameraPostProcess.antialiasingMode == PostProcessLayer.Antialiasing.None)
                    {
                        enabledString = "disabled";
                    }

                    ShowTestText("(" + debugKeysNames[manualDebugKeys[1]] + ") Temporal AA: " + enabledString);
                }
                ShowTestText("");
                // Each line shows the key label, the object name and its current active flag, e.g.
                // "(1) Lights: True".
                for (int i = 0; i < debugObjects.Count; i++)
                {
                    ShowTestText("(" + debugKeysNames[i] + ") " + debugObjects[i].name + ": " + debugObjects[i].activeSelf.ToString());
                }
            }
        }

        bool DebugKeyPressed()
        {
            // Either the keyboard Insert key or button 9 on the first joystick counts as the menu
            // key.
            if (Input.GetKeyDown(KeyCode.Insert))
            {
                return true;
            }

            if (Input.GetKeyDown(KeyCode.Joystick1Button9))
            {
                return true;
            }
            return false;
        }

        void ShowTestText(string text, bool cleanPanel = false)
        {
            // cleanPanel replaces the whole text; otherwise the line is appended after a newline.
            if(cleanPanel)
            {
                DetailsText.text = text;
                return;
            }

            DetailsText.text = DetailsText.text + "\n" + text;
        }

        void SetDebugKeys()
        {
            // Set debug keys
            if (TestKeysActive)
            {
                // These keys and the labels below are parallel lists, so index i pairs Keypad(i+1)
                // with the label "i+1". Both stay empty when test keys are off.
                debugKeys.Add(KeyCode.Keypad1);
                debugKeys.Add(KeyCode.Keypad2);
                debugKeys.Add(KeyCode.Keypad3);
                debugKeys.Add(KeyCode.Keypad4);
                debugKeys.Add(KeyCode.Keypad5);
                debugKeys.Add(KeyCode.Keypad6);
                debugKeys.Add(KeyCode.Keypad7);
                debugKeys.Add(KeyCode.Keypad8);
                debugKeys.Add(KeyCode.Keypad9);

                debugKeysNames.Add("1");
                debugKeysNames.Add("2");
                debugKeysNames.Add("3");
                debugKeysNames.Add("4");
                debugKeysNames.Add("5");
                debugKeysNames.Add("6");
                debugKeysNames.Add("7");
                debugKeysNames.Add("8");
                debugKeysNames.Add("9");
            }
        }

        bool testObjectsFound = false;
        void CheckDebugObjects()
        {
            
            if (TestKeysActive)
            {
                if(!testObjectsFound)
                {
                    // Set before the search, so the lookup runs only on the first opening, even if
                    // no names match.
                    testObjectsFound = true;
                    debugObjects.Clear();

                    // CRLF text yields empty entries between \r and \n; entries whose lookup
                    // returns null are skipped.
                    string[] testObjs = ObjectsToTestString.Split(new[] { '\r', '\n' });
                    foreach(var tToTest in testObjs)
                    {
                        
                        GameObject go = GameObject.Find(tToTest);
                        if (go != null)
                        {
                            debugObjects.Add(go);
                        }
                    }

                    foreach (var testObjMono in ObjectsToTest)
                    {
                        GameObject go2 = GameObject.Find(testObjMono);
                        if (go2 != null)
                        {
                            debugObjects.Add(go2);
                        }
                    }

                    // The loop hands the keypad indices left unused by objects to manualDebugKeys.
                    // It adds nothing when nine or more objects were found.
                    for (int k = debugObjects.Count; k < 9; k++)
                    {
                        manualDebugKeys.Add(k);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the stored platform, which stays PC until SetEmulatedPlatform is called.
        /// </summary>
        public Platform GetEmulatedPlatform()
        {
            return emulatedPlatform;
        }
        public void SetEmulatedPlatform(Platform platform)
        {
            emulatedPlatform = platform;
        }

        /// <summary>
        /// Invoked once from Start; subscribers supply test match data before the menu runs.
        /// </summary>
        public static Action LoadCustomMatchData;
    }
}
