/*
 * Drives a two-character move test scene: it turns the moves in an MVMovesetData into scripted
 * controller input for a main agent, with a helper agent acting as the opponent. Play looks up a
 * move by name, applies its damage, custom data and state, teleports the pair when needed, and
 * queues input routines on each character. Next, called once per frame from elsewhere, takes one
 * ModelViewerController.State from the head of each character's queue and hands it to that
 * character's controller. When main's state name changes, Next also rebuilds the move dropdown and
 * fills the per-mode animation lists. Mode changes place both agents in stand, edge, down, grab or
 * grabbed setups, some by sending a built hit message. RunAll starts a coroutine that walks
 * through every listed move, or only the custom list, waiting between steps on canTeleport, empty
 * queues and prevStateName.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using System.Linq;
using Debug = UnityEngine.Debug;
using Random = System.Random;

namespace Melvorio
{

	/// <summary>
	/// Initialize must run before anything else: Play, Next and findMove all rely on the moveset
	/// and on the components that character.Setup reads.
	/// </summary>
	public class ModelViewerUI : MonoBehaviour
	{
		//UI elements, modified in the Unity inspector
		public RectTransform container, subContainer;
		/// <summary>
		/// DropdownAnimation holds the moves that start from main's current state, and
		/// DropdownCustomList gets the same entries. DropdownMode and DropdownModeCustomList always
		/// show the same mode index: 0 stand, 1 edge, 2 down, 3 grabbed, 4 grab.
		/// </summary>
		public TMP_Dropdown DropdownAnimation, DropdownCustomList, DropdownMode, DropdownModeCustomList;
		/// <summary>
		/// Next sets these buttons to interactable every frame, only while canTeleport is true.
		/// </summary>
		public Button[] teleportButtons;
		public Button playButton, cancelButton;
		public GameObject MoveSelectUI, CustomListUI, SettingsPanel, RunAllAnimationsUI;
		/// <summary>
		/// Shows the mode label that stateToMode gives for main's state name, or empty text when
		/// the state has no entry.
		/// </summary>
		public Text status;
		/// <summary>
		/// selection shows a 1-based position such as "3/12"; animationStatusLabel is filled or
		/// cleared by ChangeAnimationStatus.
		/// </summary>
		public TMP_Text selection, animationStatusText, animationStatusLabel;
		public Text AnimationListText;

		//User configurable
		bool autoPlayAnimation = true;
		/// <summary>
		/// When true, Next hides MoveSelectUI while a move is queued or running, except during a
		/// run-all or while the custom list panel is open.
		/// </summary>
		bool hideUIDuringAnimation = true;

		//State variables
		bool playAllMode;
		/// <summary>
		/// Holds the hide setting from before a "win" selection forced the UI visible; Cancel
		/// copies it back.
		/// </summary>
		bool hideUIDuringAnimationPreviousValue = false;
		/// <summary>
		/// Turns on the filter in IsAnimationAllowed; RunAll sets it on every call.
		/// </summary>
		bool playingCustomList = false;
		/// <summary>
		/// Set only by PlayButton, so that Play resets both mode dropdowns after a play the user
		/// started by hand.
		/// </summary>
		bool playingCurrentAnimation = false;
		/// <summary>
		/// First option of the stand list; later option lists that start with the same name are not
		/// stored as another mode's list.
		/// </summary>
		string firstStandAnimation = "";
		/// <summary>
		/// Snapshot of DropdownMode.value taken by Next each time it rebuilds the options; it
		/// decides which category list a new option set goes into.
		/// </summary>
		int currentMode = 0;
		/// <summary>
		/// Found on first use by HidePlatform and kept, because GameObject.Find cannot find the
		/// platform again once it has been set inactive.
		/// </summary>
		GameObject StagePlatform;
		MVMovesetData moveset = null;
		List<string> customAnimationList = new List<string>();
		/// <summary>
		/// Each list is filled at most once by Next, the first time that mode's option set appears.
		/// AddToCustomList uses them for ordering and customDoRunAll iterates them.
		/// </summary>
		List<string> standAnimations = new List<string>(), edgeAnimations = new List<string>(), downAnimations = new List<string>(), grabbedAnimations = new List<string>(), grabAnimations = new List<string>();
        /// <summary>
        /// gameCam is the camera transform passed to Initialize. While followTransform is non-null,
        /// Next moves gameCam onto it every frame.
        /// </summary>
        Transform gameCam = null, followTransform = null;

		//Main character
		private class character
		{
			public GameAgent agent;
			public GameAgentMovement movement;
			public GameAgentStateMachine state;
			public GameAgentCombat combat;
			public GameAgentJumps jumps;
			public GameAgentBones bones;
            public GameAgentData data;
            public GameAgentCameraInfo camera;
			/// <summary>
			/// Setup fills every component field through the agent's TryGet methods. Any later
			/// member that reads these fields depends on this having run, and Initialize calls it
			/// for both characters.
			/// </summary>
			public void Setup(GameAgent agent)
			{
				this.agent = agent;
				agent.TryGetMovement(out movement);
				agent.TryGetStateMachine(out state);
				agent.TryGetCombat(out combat);
				agent.TryGetJumps(out jumps);
				agent.TryGetBones(out bones);
                agent.TryGetData(out data);
                agent.TryGetCameraInfo(out camera);
			}
			/// <summary>
			/// Returns true only when the state name is exactly "idle" and, unless skipRoutines is
			/// set, the queue is empty. playMove passes skipRoutines because it runs inside a queue
			/// itself, and the routine that is executing would otherwise always make its own
			/// character look busy.
			/// </summary>
			public bool getIsTeleportable(bool skipRoutines = false)
			{
				//We're teleportable if we're idle and not performing a routine.
				if (!skipRoutines && routines.Count > 0) return false;
				// The local name shadows the state field, so the field is reached through this.
				string state = this.state.GetStateName(this.state.CurrentStateId);
				switch (state)
				{
					case "idle":
						return true;
					default:
						return false;
				}
			}
			/// <summary>
			/// Next calls Set on this controller once per call, with the state produced by
			/// getNextState.
			/// </summary>
			public ModelViewerController controller = new ModelViewerController();
			/// <summary>
			/// getNextState advances only the head of this queue, so queued routines run one after
			/// another and never interleave.
			/// </summary>
			public Queue<IEnumerator> routines = new Queue<IEnumerator>();  //These are sequences of inputs, such as for combos
		}
		/// <summary>
		/// main is the character being tested; helper is placed, turned and scripted around it.
		/// </summary>
		character main = new character(), helper = new character();
		
		public ModelViewerController MainController
		{
			get { return main.controller; }
		}
		public ModelViewerController HelperController
		{
			get { return helper.controller; }
		}
		/// <summary>
		/// Main gate for every teleport: both characters must be idle and both queues empty.
		/// </summary>
		private bool canTeleport
		{
			get { return main.getIsTeleportable() && helper.getIsTeleportable(); }
		}
		/// <summary>
		/// False whenever Next found no move whose fromState matches main's current state, because
		/// Next clears DropdownAnimation and only refills it when there are matches.
		/// </summary>
		private bool hasMoves
		{
			get
			{
				return DropdownAnimation.options.Count > 0;
			}
		}
		private bool routineFree
		{
			get { return main.routines.Count == 0 && helper.routines.Count == 0; }
		}
		/// <summary>
		/// runAllRoutine is non-null while a run-all is driving the dropdown itself, so dropdown
		/// changes made then do not start an extra play through DropdownChanged.
		/// </summary>
		bool shouldAutoPlayAnimation
		{
			get
			{
				return autoPlayAnimation && runAllRoutine == null;
			}
		}

		/// <summary>
		/// Initialize only logs a warning for each missing name. Later lookups of these moves
		/// return null.
		/// </summary>
		private static readonly string[] requiredMoves = new[] { "jab", "throw", "get up", "turn around", "guard" };

		/// <summary>
		/// Awake resets the panels and text, then builds quickGuard. playMove plays frames 0 up to,
		/// but not including, the last atFrame (30 here). Because reset is set, it then tries to
		/// send both agents back to their resting spots.
		/// </summary>
		private void Awake()
		{

			RunAllAnimationsUI.SetActive(false);
			CustomListUI.SetActive(false);
			SettingsPanel.SetActive(false);
			AnimationListText.text = "";
			customAnimationList.Clear();

			//Short guard used before the opponent attacks at the ledge
			quickGuard = new MVMovesetData.Move()
			{
				reset = true,
				inputs = new List<MVMovesetData.Move.Input>
				{
					new MVMovesetData.Move.Input() { atFrame = 0, defend = true },
					new MVMovesetData.Move.Input() { atFrame = 30, defend = false },
				}
			};
        }

		/// <summary>
		/// Clears the dropdown before the null check, so a null moveset leaves an empty dropdown,
		/// and Play and Next return at once from then on.
		/// </summary>
		public void Initialize(MVMovesetData moveset, GameAgent main, GameAgent helper, Transform gameCam)
		{

			this.moveset = moveset;
			this.main.Setup(main);
			this.helper.Setup(helper);
			this.gameCam = gameCam;
			DropdownAnimation.ClearOptions();
			if (moveset == null) return;

			// Each required name gets its own warning. findMove returns the last move with that
			// name, so duplicate names do not trigger a warning.
			foreach(string moveName in requiredMoves)
			{
				if (findMove(moveName) == null)
				{
					Debug.LogWarning($"Required move: [{moveName}] is missing from the Model Viewer Moveset file.\nThis might cause issues when testing.");
				}
			}

            UnityEngine.Object.FindObjectOfType<GameCameraPoint>().part = 6f;
		}

		//Toggles in settings
		#region UI Options
		public void ToggleCustomListUI(bool enable)
		{
			// Exactly one of the custom list panel and the move picker is visible at a time.
			CustomListUI.SetActive(enable);
			MoveSelectUI.SetActive(!enable);
		}

		public void ToggleSettingsPanel()
		{
			SettingsPanel.SetActive(!SettingsPanel.activeSelf);
		}
		public void ReturnToSelector()
		{
			//Find the selector and clear the runner
			TestModelViewer TestModelViewer = GameObject.FindObjectOfType<TestModelViewer>();
			// Clears the runner on the selector object before reloading the selector scene by its
			// path.
			TestModelViewer.runner.ClearRunner();
			SceneManager.LoadScene("Scenes/testModelViewer");
		}

		public void ClearList()
		{ 
			AnimationListText.text = "";
			customAnimationList.Clear();
		}
		/// <summary>
		/// Adds the selected name, then rebuilds the list in category order: stand, grab, edge,
		/// down, grabbed. Every category after stand gets a prefix in the text. Adding "jab" twice
		/// keeps one "jab", because each category list is scanned once with Contains. A name that
		/// is in no category list is dropped when customAnimationList is replaced. A name that is
		/// in two categories is listed twice.
		/// </summary>
		public void AddToCustomList()
		{
			string animName = DropdownCustomList.options[DropdownCustomList.value].text;
			customAnimationList.Add(animName);
			AnimationListText.text = "";
            List<string> animationsArranged = new List<string>();
            //Arrange final list to follow order of animations, near ID independent
            foreach (string anim in standAnimations)
            {
                if (customAnimationList.Contains(anim))
                {
                    animationsArranged.Add(anim);
					AnimationListText.text += anim + "\n";
                }
            }
			foreach (string anim in grabAnimations)
            {
                if (customAnimationList.Contains(anim)) 
				{
					animationsArranged.Add(anim);
					AnimationListText.text += "Grab: " + anim + "\n"; 
				}
			}
			foreach (string anim in edgeAnimations)
            {
                if (customAnimationList.Contains(anim)) 
				{
					animationsArranged.Add(anim);
					AnimationListText.text += "Edge: " + anim + "\n"; 
				}
			}
			foreach (string anim in downAnimations)
            {
                if (customAnimationList.Contains(anim))
                {
					animationsArranged.Add(anim);
					AnimationListText.text += "Down: " + anim + "\n";
                }
			}
			foreach (string anim in grabbedAnimations)
            {
                if (customAnimationList.Contains(anim)) 
				{
					animationsArranged.Add(anim);
					AnimationListText.text += "Grabbed: " + anim + "\n";
				}
			}
			// From here on the list is ordered by category, which is the order customDoRunAll
			// plays them in.
			customAnimationList = animationsArranged;
		}

		/// <summary>
		/// Removes only the first matching entry and rewrites the text without the category
		/// prefixes that AddToCustomList wrote.
		/// </summary>
		public void RemoveFromCustomList()
		{
			string animName = DropdownCustomList.options[DropdownCustomList.value].text;
			customAnimationList.Remove(animName);
			AnimationListText.text = "";
			foreach(string anim in customAnimationList)
			{
				AnimationListText.text += anim + "\n";
			}
		}

		/// <summary>
		/// Hides both panels and starts a run-all restricted to customAnimationList.
		/// </summary>
		public void RunCustomList()
		{
			CustomListUI.SetActive(false);
			SettingsPanel.SetActive(false);
			RunAll(true);
        }

		/// <summary>
		/// Outside custom-list runs every name passes; inside them, only names that are in
		/// customAnimationList pass.
		/// </summary>
		bool IsAnimationAllowed(string animationName)
		{
			if (playingCustomList && !customAnimationList.Contains(animationName)) 
			{
                return false;
			}
			return true;
		}

		/// <summary>
		/// Stores the chosen name so Next can select it again after it rebuilds the options on the
		/// next state change.
		/// </summary>
		public void DropdownChanged(int value)
		{
			latestSelection = DropdownAnimation.options[value].text;
			//Hide UI by default if animation will move camera, we need to see the camera when we play it.
			if (latestSelection.Contains("win")) 
			{ 
				hideUIDuringAnimationPreviousValue = hideUIDuringAnimation;
				hideUIDuringAnimation = false; 
			}

			if (shouldAutoPlayAnimation)
				PlayButton();
		}

		//Status text change, and uses a different label if the status includes the specific sentence, or is empty.
		private void ChangeAnimationStatus(string status, bool NoTitle = false) {

			animationStatusText.text = $"{status}";
			if ((status == "") || (NoTitle)) 
			{
				animationStatusLabel.text = "";
				return;
			}
			animationStatusLabel.text = "Current Animation:";

        }

		#endregion

		/// <summary>
		/// Scans from the end, so when several moves share a name the last one in moveset.Moves
		/// wins. Returns null when none match. Callers need a non-null moveset.
		/// </summary>
		private MVMovesetData.Move findMove(string name)
		{
			for (int i = moveset.Moves.Count - 1; i >= 0; i--)
			{
				if (moveset.Moves[i].name == name) return moveset.Moves[i];
			}
			return null;
		}

		//Actual button logic
		#region Moveset Functions
		public void PlayButton()
		{
			// Marks the play as user-started so Play resets the mode dropdowns when it finishes
			// queuing.
			playingCurrentAnimation = true;
			Play();
		}

		/// <summary>
		/// An empty argument plays the current dropdown selection; run-all code passes names
		/// directly. Play only sets state, teleports and queues routines. The inputs themselves are
		/// sent later, frame by frame, through Next.
		/// </summary>
		public void Play(string animation = "")
		{
			if (moveset == null) return;
			string name = animation;
			if (animation == "")
			{
				if (DropdownAnimation.options.Count < 1) return;
				name = DropdownAnimation.options[DropdownAnimation.value].text;
			}

			MVMovesetData.Move move = findMove(name);
			if (move == null)
			{
				Debug.LogError($"The move '{name}' does not exist");
				return;
			}
			
			// A special state cancels main straight into that named state and sets inSpecialState.
			// Cancel and waitForMove use that flag to bring main back to idle.
			if (!string.IsNullOrEmpty(move.specialState))
			{
				int state = main.state.GetStateId(move.specialState);
				if (state != -1)
				{
					main.state.CancelToState(state);
					inSpecialState = true;
				}
				else
				{
					Debug.Log($"Couldn't find state: {move.specialState}");
				}
			}

			// Both damage values are overwritten on every play, so each move starts from its own
			// configured damage.
			main.combat.DamageTaken = move.selfDamage;
			helper.combat.DamageTaken = move.opponentDamage;
			if (!string.IsNullOrEmpty(move.customDataName))
			{
				main.data.SetFloat(main.data.GetFloatId(move.customDataName), move.customDataValue);
			}

			// Opponent moves need both characters free. Example: customPosition (2,0) with main
			// facing left becomes (-2,0), so main goes to (-2,0). An opponentOffset of (3,1) is
			// mirrored to (-3,1) because main is not facing right, so helper goes to (-5,1).
			if (move.useOpponent)
			{
				if (canTeleport)
				{
					Vector2 customPos = move.customPosition;
					if (main.agent.ForwardDir < 0)
						customPos.x = -customPos.x;
					Vector2 mainPos = mid + customPos;
					main.movement.TeleportTo(mainPos);
					Vector2 helperPos = mainPos + (main.agent.ForwardDir > 0.1f ? move.opponentOffset : new Vector2(-move.opponentOffset.x, move.opponentOffset.y));
					helper.movement.TeleportTo(helperPos);
					// Turn the helper around so they are facing away from the attacker
					if ((helper.agent.ForwardDir > 0) == (main.agent.ForwardDir > 0))
						helper.routines.Enqueue(playMove(helper, findMove("turn around")));

					if (!string.IsNullOrEmpty(move.opponentMove))
					{
						MVMovesetData.Move opponentMove = findMove(move.opponentMove);
						if (opponentMove != null)
						{
							helper.routines.Enqueue(waitPlayMove(helper, "idle", helper, opponentMove, 0));
						}
					}
					// Main's move waits until main reads "idle" after the teleport, with at most
					// 180 Next calls of waiting.
					main.routines.Enqueue(waitPlayMove(main, "idle", main, move));
				}
				else
					Debug.Log("Move needs opponent but we can't teleport!");
			}
			else if (move.inputs.Count > 0)
			{

				// A non-zero customPosition teleports only if canTeleport allows it. Otherwise the
				// inputs play at once from wherever main stands. A move with no inputs and no
				// opponent queues nothing.
				if (move.customPosition != Vector2.zero && canTeleport) 
				{
					Vector2 customPos = move.customPosition;
					if (main.agent.ForwardDir < 0)
						customPos.x = -customPos.x;
					main.movement.TeleportTo(mid + customPos);
					main.routines.Enqueue(waitPlayMove(main, "idle", main, move)); 
				} else if (move.inputs.Count > 0) 
				{
					main.routines.Enqueue(playMove(main, move));
				}
			}

			// SendMessage calls the method with that name on components of this GameObject, which
			// is how a move can reach Hurt, Rebound, CameraFollowSyncBone or the tech methods
			// here.
			if (!string.IsNullOrEmpty(move.customCall))
			{
				string messageToSend = move.customCall;
				this.gameObject.SendMessage(messageToSend);
			}

			//Set to stand after play all, we don't want to play all (again).
			if (playingCurrentAnimation)
			{
				playingCurrentAnimation = false;
				// Setting value rather than using SetValueWithoutNotify lets any listener on these
				// dropdowns react to the switch back to mode 0.
				DropdownMode.value = 0;
				DropdownModeCustomList.value = 0;
			}

		}

		/// <summary>
		/// Returns main to idle only if Play put it into a special state, then stops camera
		/// following and restores the hide setting.
		/// </summary>
		public void Cancel()
		{
            #region Special Cancels
            if (inSpecialState)
			{
				int state = main.state.GetStateId("idle");
				main.state.CancelToState(state);
				inSpecialState = false; 
			}
			#endregion

			followTransform = null;
			hideUIDuringAnimation = hideUIDuringAnimationPreviousValue;

        }

		public void AutoPlayToggle(Toggle toggle)
		{
			autoPlayAnimation = toggle.isOn;
		}
		public void HideUIToggle(Toggle toggle)
		{
			// Turning hiding off shows the picker at once; turning it on takes effect on the next
			// Next call.
			hideUIDuringAnimation = toggle.isOn;
			if (!toggle.isOn) //Show the UI again automatically.
			{
				MoveSelectUI.SetActive(true);
            }
        }

		public void HidePlatform(Toggle toggle)
		{
			 
			// The lookup runs only while nothing is cached; after that the cached object is shown
			// or hidden directly.
			if (StagePlatform == null)
			{
				StagePlatform = GameObject.Find("MainPlatform");
			}
			StagePlatform.SetActive(!toggle.isOn);
        }
		#endregion

		#region Button Functions

		/// <summary>
		/// Syncs both mode dropdowns without firing their events. If the characters can be
		/// teleported now, it places them at once. Otherwise it starts a routine that first forces
		/// idle and waits. Values outside 0 to 4 do nothing.
		/// </summary>
		public void ModeChanged(TMP_Dropdown dropdown)
		{
			DropdownMode.SetValueWithoutNotify(dropdown.value);
			DropdownModeCustomList.SetValueWithoutNotify(dropdown.value);
			switch (dropdown.value)
			{
				case 0:
					if (!canTeleport)
					{
						StartCoroutine(StandRoutine()); // Teleport asap
					}
					else
						Stand();
					break;
				case 1:
					if (!canTeleport)
					{
						StartCoroutine(EdgeRoutine());
					}
					else
						Edge();
					break;
				case 2:
					if (!canTeleport)
					{
						StartCoroutine(DownRoutine());
					}
					else
						Down();
					break;
				case 3:
					if (!canTeleport)
					{
						StartCoroutine(GrabbedRoutine());
					}
					else
						Grabbed();
					break;
				case 4:
					if (!canTeleport)
					{
						StartCoroutine(GrabRoutine());
					}
					else
						Grab();
					break;
			}
		}

		/// <summary>
		/// Option 0 of the current list is played as the way back to idle. The routine then waits
		/// for canTeleport plus 0.67 seconds before placing the pair.
		/// </summary>
		IEnumerator StandRoutine()
		{
			DropdownAnimation.value = 0;
			ChangeAnimationStatus("Restoring idle state...", NoTitle: true);
			Play();
			yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
			Stand();
		}

		/// <summary>
		/// Main goes to centre (0,0) and helper to the waiting spot (0,-8).
		/// </summary>
		public void Stand() // Go to Mid idle
		{
			if (!canTeleport) return;
			main.movement.TeleportTo(mid);
			helper.movement.TeleportTo(helperwait);
		}

		IEnumerator EdgeRoutine()
		{
			DropdownAnimation.value = 0; // switch to idle
			Play(); // force idle
			yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
			Edge();
			// Mode values are set again after the teleport, through value, so that dropdown
			// listeners see the final mode.
			DropdownMode.value = 1;
			DropdownModeCustomList.value = 1;
		}

		/// <summary>
		/// Facing right (ForwardDir above 0.1) sends main to the left edge at x -17; any other
		/// facing sends it to x 17.
		/// </summary>
		public void Edge() // Go to left (or right) edge
		{
			if (!canTeleport) return;
			main.movement.TeleportTo(main.agent.ForwardDir > 0.1f ? leftedge : rightedge);
			helper.movement.TeleportTo(helperwait);
		}

		IEnumerator DownRoutine()
		{
			DropdownAnimation.value = 0; // switch to idle
			Play(); // force idle
			yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
			Down();
			DropdownMode.value = 2;
			DropdownModeCustomList.value = 2;
		}

		/// <summary>
		/// Main is raised to (0,10) and hit at once with a zero-angle launcher. Unlike the tech
		/// methods, the message here is sent immediately instead of waiting in messageToSend for
		/// the fall state.
		/// </summary>
		public void Down() // Go to down
		{
			if (!canTeleport) return;
			main.movement.TeleportTo(down);
			helper.movement.TeleportTo(helperwait);

			// The zero-angle launcher with a Launched end result drops main straight onto the ground
			// in the down state. hitlagself is taken from this prop for both lag values.
			AtkProp prop = new AtkProp()
			{
				angle = 0f, // tech
				dir = AtkProp.Direction.Up,
				knockback = 10f,
				launcher = true
			};
			// The message carries the end result under "CmbRes" and a one-entry hit list under
			// "listofhurts".
			Dictionary<string, object> message = new Dictionary<string, object>
			{
				{ "CmbRes", CombatFate.EndResult.Launched },
			};
			CombatFate.HitInWorld hiw = new CombatFate.HitInWorld()
			{
				attackerTeam = 1,
				attackerCombatIndex = 1,
				attackerPlayerIndex = 1,
				hurtTeam = 0,
				hurtCombatIndex = 0,
				hurtPlayerIndex = 0,
				hrtType = HurtBox.HurtType.Normal,
				hrtLaunchArmor = 0,
				hitPosition = main.bones.syncBone.position,
				vFromAtkToHrt = new Vector2(0, -1),
				atkDirection = 0f,
				atkPosition = main.agent.GetPosition(),
				atkVelocity = new Vector2(0, 10),
				atkCenter = new Vector2(0, -1), // Don't know the purpose of this
				hrtPosition = main.agent.GetPosition(),
				hrtCenter = main.agent.GetCenter(),
				hrtGrounded = true,
				hrtDamage = 0f,
				hrtWeight = 0,
				atkIsProjectile = false,
				atkLevelOfProjectile = 0,
				hrtIsProjectile = false,
				hrtLevelOfProjectile = 0,
			};
			// The built prop is copied into the hit record after the initializer, with CopyFrom.
			hiw.prop.CopyFrom(prop);
			message.Add("listofhurts", new List<object>
			{
				hiw
			});

			main.agent.MessageAgent(message);
			main.agent.lagMovement.MaxLag(prop.hitlagself);
			main.agent.lagState.MaxLag(prop.hitlagself);
		}

		IEnumerator GrabbedRoutine()
		{
			DropdownAnimation.value = 0; // switch to idle
			Play(); // force idle
			yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
			Grabbed();
			DropdownMode.value = 3;
			DropdownModeCustomList.value = 3;
		}

		/// <summary>
		/// Helper stands 3 units from centre: on the +x side when helper faces left (ForwardDir
		/// below -0.1), otherwise on the -x side. Once helper is idle it performs "grab" on main.
		/// If there is no "grab" move, the method returns right after the teleport.
		/// </summary>
		public void Grabbed() 
		{
			if (!canTeleport) return;
			main.movement.TeleportTo(mid); // stand for main
			helper.movement.TeleportTo(mid + (helper.agent.ForwardDir < -0.1f ? new Vector2(3, 0) : new Vector2(-3, 0))); // grab

			MVMovesetData.Move grabMove = findMove("grab");
			if (grabMove == null) return;
			ChangeAnimationStatus("grabbed - escape");
			helper.routines.Enqueue(waitPlayMove(helper, "idle", helper, grabMove)); // force release
		}

		/// <summary>
		/// Sets main's stun data to 20, then cancels main into "flinch"; a move can reach this
		/// through customCall.
		/// </summary>
		public void Hurt()
		{
			main.data.SetFloat(main.combat.StunDataId, 20f);
			main.state.CancelToState(main.state.GetStateId("flinch"));
		}

		/// <summary>
		/// Requires a "turn around" move to exist, then has helper perform the moveset's weakest
		/// single-hit move once helper is idle.
		/// </summary>
		public void PerfectBlock()
		{
			if (findMove("turn around") == null) return; // missing turn around
			MVMovesetData.Move weakestAttack = findMove(moveset.weakestSinglehitMove);
			helper.routines.Enqueue(waitPlayMove(helper, "idle", helper, weakestAttack));
		}

		public void Rebound()
		{
			// Start a coroutine that cancels the Grab after a short delay
			StopCoroutine(ReboundCoroutine());
			StartCoroutine("ReboundCoroutine");
		}
		/// <summary>
		/// Waits one second of real time so the grab can connect before both characters are
		/// cancelled.
		/// </summary>
		IEnumerator ReboundCoroutine()
		{
			// Wait for a bit to let the grabbing hit us
			yield return new WaitForSeconds(1f);
			// Cancel the grab of both player and opponent
			main.state.CancelToState(main.state.GetStateId("Grab"));
			helper.state.CancelToState(main.state.GetStateId("Grab"));
		}

		public void CameraFollowSyncBone()
		{
			// Next then keeps the camera on this bone every frame until Cancel clears
			// followTransform.
			followTransform = main.bones.syncBone;
		}

		/// <summary>
		/// Main goes to a teeter spot 14.5 from centre and helper 3 units closer to centre, turned
		/// to face main if needed. Main then plays quickGuard. Helper's attack waits for main to
		/// reach "Block" and then 15 more frames. If main never reaches "Block" within 180 Next
		/// calls, waitPlayMove ends and the attack is not played.
		/// </summary>
		public void doTeeter(string attackName)
		{
			if (!canTeleport) return;
            MVMovesetData.Move turnAround = findMove("turn around");
			if (turnAround == null) return;
			// Facing right puts main at (-14.5,0) and helper at (-11.5,0); a right-facing helper
			// must then turn to face main.
			if (main.agent.ForwardDir > 0.1f)
			{
				main.movement.TeleportTo(leftteeter);
				helper.movement.TeleportTo(leftteeter + new Vector2(3, 0));
				if (helper.agent.ForwardDir > 0.1f)
					helper.routines.Enqueue(waitPlayMove(helper, "idle", helper, turnAround));
			}
			else
			{
				main.movement.TeleportTo(rightteeter);
				helper.movement.TeleportTo(rightteeter - new Vector2(3, 0));
				if (helper.agent.ForwardDir < -0.1f)
					helper.routines.Enqueue(waitPlayMove(helper, "idle", helper, turnAround));
			}
			MVMovesetData.Move attack = findMove(attackName);
			if (attack == null || quickGuard == null) return;

			main.routines.Enqueue(waitPlayMove(main, "idle", main, quickGuard));
			// The wait uses main's state while the inputs go to helper, so the attack starts from
			// how far main's guard has got.
			helper.routines.Enqueue(waitPlayMove(main, "Block", helper, attack, extraWait: 15));
		}

		public void Teeter()
		{
			// Uses the moveset's weakest single-hit move as the attack against the teetering main.
			doTeeter(moveset.weakestSinglehitMove);
        }

		#endregion

		#region Attack Tests
		public void OpponentJab()
		{
			MVMovesetData.Move jabAttack = findMove(moveset.weakestSinglehitMove);
            // Helper attacks after it is idle and 30 more frames have passed.
            helper.routines.Enqueue(waitPlayMove(helper, "idle", helper, jabAttack, 30)); // jab from idle
		}

		#endregion

		#region Grab Tests
		IEnumerator GrabRoutine()
		{
			DropdownAnimation.value = 0; // switch to idle
			Play(); // force idle
			yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
			Grab();
			DropdownMode.value = 4;
			DropdownModeCustomList.value = 4;
		}

		/// <summary>
		/// Helper is placed 3 units in front of main, using main's facing: -3 in x when main faces
		/// left, +3 otherwise. Main then performs "grab" once idle. If there is no "grab" move, the
		/// method returns right after the teleport.
		/// </summary>
		public void Grab() // Grab start
		{
			if (!canTeleport) return;
			main.movement.TeleportTo(mid); // stand for main
			helper.movement.TeleportTo(mid + (main.agent.ForwardDir < -0.1f ? new Vector2(-3, 0) : new Vector2(3, 0))); // grab

			MVMovesetData.Move grabMove = findMove("grab");
			if (grabMove == null) return;
			main.routines.Enqueue(waitPlayMove(main, "idle", main, grabMove));
		}

		#endregion

		#region Tech Tests
		/// <summary>
		/// techDir 1 plays "int tech forward", 0 plays "int tech", and any other value plays "int
		/// tech backward". The launch is not sent here: it waits in messageToSend until Next sees
		/// main in "fall" after the teleport up to (0,10). The tech inputs then wait for main's
		/// "launch" state.
		/// </summary>
		private void DoTech(int techDir)
		{
			if (!canTeleport) return;
			main.movement.TeleportTo(down);
			helper.movement.TeleportTo(helperwait);

			AtkProp prop = new AtkProp()
			{
				angle = 270, // Up;
				dir = AtkProp.Direction.Up,
				knockback = 120f, // Up
				launcher = true
			};
			Dictionary<string, object> message = new Dictionary<string, object>
			{
				{ "CmbRes", CombatFate.EndResult.Launched },
			};
			CombatFate.HitInWorld hiw = new CombatFate.HitInWorld()
			{
				attackerTeam = 1,
				attackerCombatIndex = 1,
				attackerPlayerIndex = 1,
				hurtTeam = 0,
				hurtCombatIndex = 0,
				hurtPlayerIndex = 0,
				hrtType = HurtBox.HurtType.Normal,
				hrtLaunchArmor = 0,
				hitPosition = main.bones.syncBone.position,
				vFromAtkToHrt = new Vector2(0, -1),
				atkDirection = 0f,
				atkPosition = main.agent.GetPosition(),
				atkVelocity = new Vector2(0, -120f), // force neutral tech
				atkCenter = main.agent.GetPosition(),
				hrtPosition = main.agent.GetPosition(),
				hrtCenter = main.agent.GetCenter(),
				hrtGrounded = true,
				hrtDamage = 0f,
				hrtWeight = 0,
				atkIsProjectile = false,
				atkLevelOfProjectile = 0,
				hrtIsProjectile = false,
				hrtLevelOfProjectile = 0,
			};
			hiw.prop.CopyFrom(prop);
			message.Add("listofhurts", new List<object>
			{
				hiw
			});

			// Perform the launch
			messageToSend = message;
			// Moves named with the "int " prefix are kept out of the dropdown by Next, so they are
			// reached only by name lookups like this one.
			MVMovesetData.Move tech = (techDir == 1) ? findMove("int tech forward") : (techDir == 0) ? findMove("int tech") : findMove("int tech backward");
			main.routines.Enqueue(waitPlayMove(main, "launch", main, tech));
		}

		public void TechForward()
		{
			DoTech(1);
			// The status text is set even if DoTech returned early because a character was busy.
			ChangeAnimationStatus("tech forward");
		}

		public void TechNeutral()
		{
			DoTech(0);
			ChangeAnimationStatus("tech neutral");
		}

		public void TechBackward()
		{
			DoTech(-1);
			ChangeAnimationStatus("tech backward");
		}

		/// <summary>
		/// Main is raised to (0,10) and hit sideways, with every direction mirrored by facing.
		/// Facing left (dir true) gives angle 200 and x parts -4, -1 and -10; facing right gives
		/// angle 340 and +4, 1 and 10. 200 is the mirror of 340 about the vertical (180-340 = -160,
		/// which is 200).
		/// </summary>
		private void TechWall()
		{
			if (!canTeleport) return;
			bool dir = (main.agent.ForwardDir < 0);
			main.movement.TeleportTo(new Vector2(0, 10));
			helper.movement.TeleportTo(helperwait);
			AtkProp prop = new AtkProp();
			// Empty resets the prop before only angle, knockback, stun and launcher are set.
			prop.Empty();
			prop.angle = dir ? 200f : 340f;
			prop.knockback = 150f;
			prop.stun = 30;
			prop.launcher = true;

			Dictionary<string, object> message = new Dictionary<string, object>
			{
				{ "CmbRes", CombatFate.EndResult.Launched },
			};
			CombatFate.HitInWorld hiw = new CombatFate.HitInWorld()
			{
				attackerTeam = 1,
				attackerCombatIndex = 1,
				attackerPlayerIndex = 1,
				hurtTeam = 0,
				hurtCombatIndex = 0,
				hurtPlayerIndex = 0,
				hrtType = HurtBox.HurtType.Normal,
				hrtLaunchArmor = 0,
				hitPosition = main.bones.syncBone.position,

				vFromAtkToHrt = new Vector2(dir ? -4 : 4, 0),
				atkDirection = dir ? -1 : 1,
				atkPosition = main.agent.GetPosition(),
				atkVelocity = new Vector2(dir ? -10 : 10, 0), // 'force tech wall';
				hrtPosition = main.agent.GetPosition(),
				hrtCenter = main.agent.GetCenter(),

				atkCenter = main.agent.GetPosition(),
				hrtGrounded = false,
				hrtDamage = 0,
				hrtWeight = 0,
				atkIsProjectile = false,
				atkLevelOfProjectile = 0,
				hrtIsProjectile = false,
				hrtLevelOfProjectile = 0,
			};
			hiw.prop.CopyFrom(prop);
			message.Add("listofhurts", new List<object>
			{
				hiw
			});

			// Perform the launch
			messageToSend = message;
			MVMovesetData.Move tech = findMove("int tech wall");
			main.routines.Enqueue(waitPlayMove(main, "launch", main, tech));
			ChangeAnimationStatus("tech wall");
		}

		/// <summary>
		/// Same setup as TechWall but with a steeper, stronger hit: angle 58 when facing right, or
		/// its mirror 180-58 = 122 when facing left, with knockback 180 and stun 60. It plays "int
		/// tech ceiling".
		/// </summary>
		private void TechCeiling()
		{
			if (!canTeleport) return;
			bool dir = (main.agent.ForwardDir < 0);
			main.movement.TeleportTo(new Vector2(0, 10));
			helper.movement.TeleportTo(helperwait);
			AtkProp prop = new AtkProp();
			prop.Empty();
			prop.angle = dir ? 122f : 58f;
			prop.knockback = 180f;
			prop.stun = 60;
			prop.launcher = true;

			Dictionary<string, object> message = new Dictionary<string, object>
			{
				{ "CmbRes", CombatFate.EndResult.Launched },
			};
			CombatFate.HitInWorld hiw = new CombatFate.HitInWorld()
			{
				attackerTeam = 1,
				attackerCombatIndex = 1,
				attackerPlayerIndex = 1,
				hurtTeam = 0,
				hurtCombatIndex = 0,
				hurtPlayerIndex = 0,
				hrtType = HurtBox.HurtType.Normal,
				hrtLaunchArmor = 0,
				hitPosition = main.bones.syncBone.position,

				vFromAtkToHrt = new Vector2(dir ? -4 : 4, 0),
				atkDirection = dir ? -1 : 1,
				atkPosition = main.agent.GetPosition(),
				atkVelocity = new Vector2(dir ? -10 : 10, 0), // 'force tech wall';
				hrtPosition = main.agent.GetPosition(),
				hrtCenter = main.agent.GetCenter(),

				atkCenter = main.agent.GetPosition(),
				hrtGrounded = false,
				hrtDamage = 0,
				hrtWeight = 0,
				atkIsProjectile = false,
				atkLevelOfProjectile = 0,
				hrtIsProjectile = false,
				hrtLevelOfProjectile = 0,
			};
			hiw.prop.CopyFrom(prop);
			message.Add("listofhurts", new List<object>
			{
				hiw
			});

			// Perform the launch
			messageToSend = message;
			MVMovesetData.Move tech = findMove("int tech ceiling");
			main.routines.Enqueue(waitPlayMove(main, "launch", main, tech));
			ChangeAnimationStatus("tech wall");
		}

		#endregion

		#region Dropdown Change Functions
		/// <summary>
		/// Stops at the first option; assigning value also fires the dropdown's change event.
		/// </summary>
		public void SelectPrev()
		{
			int index = DropdownAnimation.value;
			if (index > 0)
				DropdownAnimation.value = index - 1;
		}

		/// <summary>
		/// Stops at the last option; with an empty list nothing changes, because the bound is -1.
		/// </summary>
		public void SelectNext()
		{
			int index = DropdownAnimation.value;
			if (index < DropdownAnimation.options.Count - 1)
				DropdownAnimation.value = index + 1;
		}
		#endregion

		#region Moveset/Inputs Helper Functions

		/// <summary>
		/// Sends neutral input first, so there is always at least one frame before the wait. It
		/// then polls waitchr's state once per Next call, for at most 180 calls, and ends without
		/// playing the move if waitState never appears. extraWait adds that many further neutral
		/// frames: 15 gives exactly 15, because of the do-while. Only then are playMove's states
		/// passed on.
		/// </summary>
		private IEnumerator waitPlayMove(character waitchr, string waitState, character chr, MVMovesetData.Move move, int extraWait = 0)
		{
			yield return default(ModelViewerController.State);
			// Wait for the animation to be finished
			int waitFrames = 180; // 3 seconds
			string state;
			while ((state = waitchr.state.GetStateName(waitchr.state.CurrentStateId)) != waitState)
			{
				yield return default(ModelViewerController.State);
				if (--waitFrames <= 0)
				{
					yield break;
				}
			}
			if (extraWait > 0)
			{
				do
				{
					yield return default(ModelViewerController.State);
				} while (--extraWait > 0);
			}

			// Play the actual move
			IEnumerator subroutine = playMove(chr, move);
			// Drives playMove inline, so the whole move stays in one queue slot and the next
			// queued routine waits for it.
			while (subroutine.MoveNext())
				yield return (ModelViewerController.State)subroutine.Current;
		}


		/// <summary>
		/// Yields one input state for each frame from 0 up to, but not including, the last input's
		/// atFrame; a move whose last atFrame is 0 yields none. dir follows the numeric keypad
		/// layout: 1 down-left, 5 neutral, 9 up-right. Any other value keeps the default joystick.
		/// </summary>
		private IEnumerator playMove(character chr, MVMovesetData.Move move)
		{
			if (move.inputs.Count < 1) 
				yield break;
			int len = move.inputs[move.inputs.Count - 1].atFrame;
			for (int i = 0; i < len; i++)
			{
				MVMovesetData.Move.Input inp = move.GetInputAtFrame(i);
				ModelViewerController.State s = new ModelViewerController.State
				{
					Attack = inp.attack,
					Strong = inp.strong,
					Special = inp.special,
					Defend = inp.defend,
					Fun = inp.fun,
					Jump = inp.jump,
					Taunt = inp.taunt,
				};

				switch (inp.dir)
				{
					case 1:
						s.Joystick = new Vector2(-1, -1);
						break;
					case 2:
						s.Joystick = new Vector2(0, -1);
						break;
					case 3:
						s.Joystick = new Vector2(1, -1);
						break;
					case 4:
						s.Joystick = new Vector2(-1, 0);
						break;
					case 5:
						s.Joystick = new Vector2(0, 0);
						break;
					case 6:
						s.Joystick = new Vector2(1, 0);
						break;
					case 7:
						s.Joystick = new Vector2(-1, 1);
						break;
					case 8:
						s.Joystick = new Vector2(0, 1);
						break;
					case 9:
						s.Joystick = new Vector2(1, 1);
						break;
				}
				// Inputs are written as if facing right, so x is flipped for a left-facing
				// character: dir 6 becomes (-1,0).
				if (chr.agent.ForwardDir < -0.1f) // Invert x for left faced
				{
					s.Joystick = new Vector2(-s.Joystick.x, s.Joystick.y);
				}

				yield return s;
			}
			// Reset checks both characters, whichever one is playing. When both read idle, it
			// waits 60 frames and checks again. If they are still idle, both go back to their
			// resting spots; otherwise 60 frames come off the 240-frame budget. Running out logs a
			// message and leaves the characters where they are.
			if (move.reset) // try to reset to idle after end
			{
				int timeLimit = 240; // 4 seconds
				do // This part, we check for teleportable ~ every second and then teleport after a sec before we force a switch
                    // that way we don't cancel too soon if it's a move that cancels early
                    // 60 frames = 1 second btw		
                {
					if (main.getIsTeleportable(skipRoutines: true) && helper.getIsTeleportable(skipRoutines: true))
					{
						int restFrames = 60;
						while (--restFrames >= 0) { yield return default(ModelViewerController.State); }
						// Check again
						if (main.getIsTeleportable(skipRoutines: true) && helper.getIsTeleportable(skipRoutines: true))
						{
							main.movement.TeleportTo(mid);
							helper.movement.TeleportTo(helperwait);
							yield break;
						} else
                        {
							timeLimit -= 60;
						}
					}
					yield return default(ModelViewerController.State);
				}while (--timeLimit > 0); // Failed to reset
				
				Debug.Log($"Couldn't reset after move: {move.name}");
			}
		}

		/// <summary>
		/// Advances only the head routine. On the call where that routine finishes, it is dequeued
		/// and neutral input is returned, so the next routine starts on the following call. An
		/// empty queue also gives neutral input.
		/// </summary>
		private ModelViewerController.State getNextState(character chr)
		{
			if (chr.routines.Count > 0)
			{
				IEnumerator routine = chr.routines.Peek();
				if (!routine.MoveNext())
				{ // It's complete
					chr.routines.Dequeue();
				}
				else
				{
					return (ModelViewerController.State)routine.Current;
				}
			}
			return default(ModelViewerController.State);
		}

		/// <summary>
		/// latestSelection lets Next select the same move again after a rebuild. prevStateName is
		/// main's state name from the last Next call, which the run-all routines poll.
		/// </summary>
		string latestSelection = null;
		string prevStateName = null;
		/// <summary>
		/// Resting spot for main and centre of most setups; all these positions are in the agents'
		/// world units.
		/// </summary>
		private static readonly Vector2 mid = new Vector2(0, 0);
		/// <summary>
		/// Main's spot when placed at an edge while facing right.
		/// </summary>
		private static readonly Vector2 leftedge = new Vector2(-17f, 0);
		/// <summary>
		/// Main's spot when placed at an edge while facing left.
		/// </summary>
		private static readonly Vector2 rightedge = new Vector2(17, 0);
		/// <summary>
		/// Helper's waiting spot, 8 units below centre.
		/// </summary>
		private static readonly Vector2 helperwait = new Vector2(0, -8);
		/// <summary>
		/// Raised spot that Down and DoTech drop main from.
		/// </summary>
		private static readonly Vector2 down = new Vector2(0, 10);
		/// <summary>
		/// Main's teeter spot when facing right, 2.5 units inside the left edge spot.
		/// </summary>
		private static readonly Vector2 leftteeter = new Vector2(-14.5f, 0);
		/// <summary>
		/// Main's teeter spot when facing left.
		/// </summary>
		private static readonly Vector2 rightteeter = new Vector2(14.5f, 0);
		
		
		/// <summary>
		/// Set only by Play for moves with a specialState, and cleared by Cancel.
		/// </summary>
		private bool inSpecialState = false;
		/// <summary>
		/// Main state names with a mode label; any other state shows an empty status.
		/// </summary>
		static readonly Dictionary<string, string> stateToMode = new Dictionary<string, string>
		{
			{ "idle", "Stand" },
			{ "down", "Down" },
			{ "edge-grab", "Edge" },
			{ "hold-idle", "Grab" },
			{ "grabbedidle", "Grabbed" },
		};

		/// <summary>
		/// A hit waiting to be delivered; Next sends it once, on the first call where main's state
		/// is "fall", then clears it.
		/// </summary>
		Dictionary<string, object> messageToSend;
		/// <summary>
		/// Built in Awake and used by doTeeter as main's guard.
		/// </summary>
		MVMovesetData.Move quickGuard;
		/// <summary>
		/// This function will run in Update from TestModelViewer and sets both moveset agents to their next states.
		/// </summary>
		public void Next()
		{
			if (moveset == null) return;
			//possible states: idle, jump, findloop, wallcling, grab, grabberidle, edge-grab, getoff-edge, land, hit-ceilling, WallCeilingCont, InAir, down
			//notice that there are only three teleport states, for stand, edge, and grab modes.
			string stateName = main.state.GetStateName(main.state.CurrentStateId);
			if (stateToMode.ContainsKey(stateName))
				status.text = stateToMode[stateName];
			else
				status.text = "";
			// Rebuilds only when main's state changes. It collects the names of moves whose
			// fromState matches, without duplicates and without "int " moves, and notes the index
			// where latestSelection lands so the selection survives the rebuild.
			if (stateName != prevStateName)
			{
				List<string> options = new List<string>();
				int selectedIndex = -1;
				for (int i = 0; i < moveset.Moves.Count; i++)
				{
					MVMovesetData.Move move = moveset.Moves[i];
					if (stateName == move.fromState)
					{
						string displayName = moveset.Moves[i].name;
						if (!displayName.StartsWith("int "))
						{
							if (selectedIndex == -1 && latestSelection == displayName)
								selectedIndex = options.Count;
							if (!options.Contains(displayName)) options.Add(displayName);
						}
					}
				}

				currentMode = DropdownMode.value;

				// When no move starts from the new state, DropdownAnimation stays empty, which
				// turns off play through CanPlayMove. DropdownCustomList keeps its previous
				// entries.
				DropdownAnimation.ClearOptions();
				if (options.Count > 0)
				{
					DropdownCustomList.ClearOptions();
					DropdownAnimation.AddOptions(options);
					DropdownCustomList.AddOptions(options);

					DropdownAnimation.SetValueWithoutNotify(selectedIndex);
					DropdownCustomList.SetValueWithoutNotify(selectedIndex);
					
					// In stand mode, a list that starts with "idle" or "Idle" resets both mode
					// dropdowns to 0 without firing events.
					if (currentMode == 0)
					{
						if (options[0] == "idle" || options[0] == "Idle")
						{
							DropdownMode.SetValueWithoutNotify(0);
							DropdownModeCustomList.SetValueWithoutNotify(0);
						}
					}

					//Arrange Dropdowns, currently the only move type that is not being added to these lists are attacks which are found on the int file,
					//order of these moves inside the list doesn't matter (thankfully).
					//As long as this is the first time the move is -not- the stand animation or the first frame stand animation,
					//we will check if the lists are empty, if they are, add those options to the correct list with Mode.value as key, if they're not, do nothing.
					//This will keep order for most Dropdown menus as long as there are no combos placed on Stand or the first frame of stand.
					if (options != standAnimations) //We are already in standAnimations, stop comparing.
					{
						if (currentMode == 0 && standAnimations.Count == 0) //Exists since the beginning.
						{ standAnimations = options; firstStandAnimation = options[0]; }
						else if (options[0] != firstStandAnimation) //Frame start idle, ignore.
						{
							if (currentMode == 1 && edgeAnimations.Count == 0)
							{
								edgeAnimations = options;
							}
							else if (currentMode == 2 && downAnimations.Count == 0)
							{
								downAnimations = options;
							}
							else if (currentMode == 3 && grabbedAnimations.Count == 0)
							{
								grabbedAnimations = options;
							}
							else if (currentMode == 4 && grabAnimations.Count == 0)
							{
								grabAnimations = options;
							}
						}
					}

				}

			}
			// Updated every call, after the comparison, so a rebuild happens only on the first
			// frame of a new state.
			prevStateName = stateName;


			// Update all UI information
			for (int i = 0; i < teleportButtons.Length; i++)
				teleportButtons[i].interactable = canTeleport;

            // A move can be played only when options exist and neither character has queued
            // routines.
            bool CanPlayMove = (DropdownAnimation.options.Count > 0) && (main.routines.Count == 0) && (helper.routines.Count == 0);
			playButton.interactable = CanPlayMove;
			DropdownAnimation.interactable = CanPlayMove;

            if (hideUIDuringAnimation && !(playAllMode) && CustomListUI.activeSelf == false)
            {
                MoveSelectUI.SetActive(CanPlayMove);
            }
            // An idle helper with an empty queue in "edge-grab" or "down" automatically plays "get
            // up", so the opponent returns to standing between tests.
            if (helper.routines.Count == 0) // Not doing anything
			{
				string helperState = helper.state.GetStateName(helper.state.CurrentStateId);
				if (helperState != null)
				{
					switch (helperState)
					{
						case "edge-grab":
						case "down":
							// Get up from the ledge
							helper.routines.Enqueue(playMove(helper, findMove("get up")));
							break;
					}
				}
			}
			if (DropdownAnimation.options.Count > 0)
			{
				// Converts the 0-based value to 1-based text: value 2 of 12 options shows "3/12".
				selection.text = (DropdownAnimation.value + 1).ToString() + "/" + DropdownAnimation.options.Count.ToString();
			}
			else
			{
				selection.text = "";
            }


            main.camera.liveconfig.activeInclude = true;
            // This is the only place routines are advanced, so every frame count inside a routine
            // is a count of Next calls.
            main.controller.Set(getNextState(main));
			helper.controller.Set(getNextState(helper));

			// Send collision parameters to the attacker
			if ((messageToSend != null) && (stateName != null) && (stateName == "fall"))
			{
				main.agent.MessageAgent(messageToSend);
				messageToSend = null;
			}

			if (followTransform != null)
			{
				// Puts the camera at the bone and points it along the bone's negative forward,
				// with the bone's negative right as up.
				gameCam.position = followTransform.position;
				gameCam.LookAt(gameCam.position + (-1 * followTransform.forward), -1 * followTransform.right);
			}

		}

		/// <summary>
		/// Always waits at least one frame before the first check, so a condition that is already
		/// true still costs a frame. The optional delay afterwards is in seconds through
		/// WaitForSeconds, not in Next calls.
		/// </summary>
		private IEnumerator waitFor(WaitCheck condition, float extraWait = 0.67f)
		{
            do
            {
                yield return null;
            } while (!condition());
            if (extraWait > 0)
            {
                yield return new WaitForSeconds(extraWait);
            }
        }

		/// <summary>
		/// Special-state moves give no completion signal, so they get a fixed 5 seconds, then
		/// Cancel back to idle and a 0.67 second settle. Other moves wait for both queues to empty
		/// and for a move list to be shown, plus waitFor's default 0.67 seconds.
		/// </summary>
		private IEnumerator waitForMove()
		{
			if (inSpecialState)
			{
				yield return new WaitForSeconds(5);
				Cancel();
				yield return new WaitForSeconds(0.67f);
			}
			else
			{
				yield return StartCoroutine(waitFor(() => routineFree && hasMoves));
			}

		}

		/// <summary>
		/// Returns -1 when the option is not in the current list.
		/// </summary>
		private int getIndexOfDropdownOption(string option)
		{
			for (int i = 0; i < DropdownAnimation.options.Count; i++)
			{
				if (DropdownAnimation.options[i].text == option)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// Waits until the pair can be moved, places them at the edge for main's facing, then waits
		/// until queues are empty and main's state name is "edge-grab", so the dropdown shows the
		/// edge move list.
		/// </summary>
		private IEnumerator getToEdgeMode()
		{
			yield return StartCoroutine(waitFor(() => canTeleport));

			Edge();
			//gotta make sure direcion matches up with animation
			yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
			yield return StartCoroutine(waitFor(() => prevStateName == "edge-grab"));

		}

		/// <summary>
		/// Same sequence as getToEdgeMode, using Down and waiting for the "down" state.
		/// </summary>
		private IEnumerator getToDownMode()
		{
			yield return StartCoroutine(waitFor(() => canTeleport));

			Down();
            //gotta make sure direcion matches up with animation
            yield return StartCoroutine(waitFor(() => (routineFree && hasMoves))); 
			yield return StartCoroutine(waitFor(() => prevStateName == "down"));

		}

		/// <summary>
		/// Same sequence as getToEdgeMode, using Grab and waiting for main's "hold-idle" state.
		/// </summary>
		private IEnumerator getToGrabMode()
		{
			yield return StartCoroutine(waitFor(() => canTeleport));

			Grab();
            //gotta make sure direcion matches up with animation
            yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
			yield return StartCoroutine(waitFor(() => prevStateName == "hold-idle"));

		}
	
		/// <summary>
		/// Only one run exists at a time. A call while runAllRoutine is set returns after updating
		/// playingCustomList and starts nothing.
		/// </summary>
		public void RunAll(bool customList = false)
		{
			playingCustomList = customList;
			if (runAllRoutine != null) return;
			playAllMode = true;
			if (!playingCustomList) 
				runAllRoutine = StartCoroutine(doRunAll());
			else
				runAllRoutine = StartCoroutine(customDoRunAll());
		}

		/// <summary>
		/// Stops the run, restores the picker and hides the run-all panel. Both queues are cleared,
		/// so half-played inputs are dropped and the controllers get neutral input on the next Next
		/// call.
		/// </summary>
		public void CancelRunAll()
		{
			if (runAllRoutine != null) StopCoroutine(runAllRoutine);
			runAllRoutine = null;
			MoveSelectUI.SetActive(true);
			RunAllAnimationsUI.SetActive(false);
			subContainer.gameObject.SetActive(true);
			playAllMode = false;
			main.routines.Clear();
			helper.routines.Clear();
		}

		/// <summary>
		/// Non-null from RunAll until CancelRunAll; it also switches off autoplay through
		/// shouldAutoPlayAnimation.
		/// </summary>
		Coroutine runAllRoutine;
		/// <summary>
		/// Plays every stand move, then every grab move, edge moves (two passes), down moves, the
		/// three techs, and finally the grabbed escape. Each stage turns main to face right before
		/// starting. When mirrorByDirection is off, each move is also repeated facing the other
		/// way.
		/// </summary>
		private IEnumerator doRunAll()
		{
			bool doBothSides = !(main.bones.liveconfig.mirrorByDirection);

			//Disable UI
			MoveSelectUI.SetActive(false);
			RunAllAnimationsUI.SetActive(true);
			subContainer.gameObject.SetActive(false);
			ChangeAnimationStatus("", NoTitle: true);

			yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));
			Stand();
			yield return StartCoroutine(waitFor(() => (routineFree && hasMoves), extraWait: 0f));
			for (int i = 0; i < DropdownAnimation.options.Count; i++)
			{
				string moveName = DropdownAnimation.options[i].text;
				//Skip all variations of tech and turn around
				if (moveName == "turn around"|| moveName.Contains("tech") || moveName.StartsWith("_")) continue;
				ChangeAnimationStatus($"{moveName}");

				//Go to the state
				DropdownAnimation.value = i;
				// One frame passes after the selection before the facing is recorded, so the turn
				// check compares against the facing the move starts from.
				yield return null;
				bool facedRight = main.agent.ForwardDir > 0.1f;

                yield return new WaitForSeconds(0.5f);

                //Play move
                Play();

				//Wait for move to be done
				yield return StartCoroutine(waitForMove());

                //Turn around, we need 2 moves on each side?
                if (doBothSides != true)
				{
					if (main.agent.ForwardDir < 0.1f) // Face false -> turn around
					{
						DropdownAnimation.value = getIndexOfDropdownOption("turn around");
						yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
						Play();
					}
				} else
                {
					if (facedRight == (main.agent.ForwardDir > 0.1f)) // Face same as before -> turn around
					{
						DropdownAnimation.value = getIndexOfDropdownOption("turn around");
						yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
						Play();
					}
					// Selects the same index again after turning, so this assumes the stand list
					// is the same after the turn around.
					DropdownAnimation.value = i;
					yield return new WaitForSeconds(0.5f);
					//Play move
					Play();

					//Wait for move to be done
					yield return StartCoroutine(waitForMove());
				}
				
			}
			ChangeAnimationStatus("");

			bool facedRight_2 = main.agent.ForwardDir > 0.1f;
			if (!facedRight_2)
			{
				DropdownAnimation.value = getIndexOfDropdownOption("turn around");
				yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
				Play();
			}

			// The real count is only known once getToGrabMode has switched the dropdown to the
			// grab list. Starting at 1 makes the loop run once to read it: with 3 grab moves, i
			// then runs 0, 1 and 2.
			int numGrabMoves = 1; //So the loop never starts at 0 moves for a first run
			for (int i = 0; i < numGrabMoves; i++)
			{
				bool facedRight = main.agent.ForwardDir > 0.1f;

				yield return StartCoroutine(getToGrabMode());

				//In case the grab set changed between side switching (it shouldn't if there are 2 moves in there but let's check just in case.)
				numGrabMoves = DropdownAnimation.options.Count;
				//Do the anim
				DropdownAnimation.value = i;
				ChangeAnimationStatus($"{DropdownAnimation.options[i].text}");
				yield return null;
				Play();

				//Wait for teleport (usually instant)
				yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));

				if (doBothSides != true)
				{
					if (main.agent.ForwardDir < 0.1f) // Face false -> turn around
					{
						DropdownAnimation.value = getIndexOfDropdownOption("turn around");
						yield return StartCoroutine(waitFor(() => routineFree && hasMoves));
						Play();
					}
				} else
                {
					if (facedRight == (main.agent.ForwardDir > 0.1f)) // Face same as before -> turn around
					{
						DropdownAnimation.value = getIndexOfDropdownOption("turn around");
						yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
						Play();
					}

					yield return StartCoroutine(getToGrabMode());
					//In case the grab set changed between side switching (it shouldn't if there are 2 moves in there but let's check just in case.)
					numGrabMoves = DropdownAnimation.options.Count;
					DropdownAnimation.value = i;
					yield return null;
					Play();

					//Wait for teleport (usually instant)
					yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));
				}
				
			}
			ChangeAnimationStatus("");

			bool facedRight_3 = main.agent.ForwardDir > 0.1f;
			if (!facedRight_3)
			{
				DropdownAnimation.value = getIndexOfDropdownOption("turn around");
				yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
				Play();
			}

			// Facing is recorded once for both passes. Edge picks the edge from main's facing, so
			// the turn around between passes sends the second pass to the opposite edge.
			bool facedRight_2b = main.agent.ForwardDir > 0.1f;
			for (int i = 0; i < 2; i++)
			{
				int numEdgeMoves = 1; //So the loop never starts at 0 moves for a first run
				for (int j = 0; j < numEdgeMoves; j++)
				{
					yield return StartCoroutine(getToEdgeMode());

					//In case the grab set changed between side switching (it shouldn't if there are 2 moves in there but let's check just in case.)
					numEdgeMoves = DropdownAnimation.options.Count;
					//Do the anim
					DropdownAnimation.value = j;
					ChangeAnimationStatus($"{DropdownAnimation.options[j].text}");
					yield return null;
					Play();
					//Wait for teleport (usually instant)
					yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));
				}
				if (doBothSides != true)
				{
					break;
				}else
                {
					if (facedRight_2b == (main.agent.ForwardDir > 0.1f)) // Face same as before -> turn around
					{
						DropdownAnimation.value = getIndexOfDropdownOption("turn around");
						yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
						Play();
					}
				}
			}
			ChangeAnimationStatus("");

			bool facedRight_4 = main.agent.ForwardDir > 0.1f;
			if (!facedRight_4)
			{
				DropdownAnimation.value = getIndexOfDropdownOption("turn around");
				yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
				Play();
			}

			// Same pattern as the grab stage, using getToDownMode for every play.
			int numDownMoves = 1; //So the loop never starts at 0 moves for a first run
			for (int i = 0; i < numDownMoves; i++)
			{
				bool facedRight = main.agent.ForwardDir > 0.1f;

				yield return StartCoroutine(getToDownMode());

				//In case the grab set changed between side switching (it shouldn't if there are 2 moves in there but let's check just in case.)
				numDownMoves = DropdownAnimation.options.Count;
				//Do the anim
				DropdownAnimation.value = i;
				ChangeAnimationStatus($"{DropdownAnimation.options[i].text}");
				yield return null;
				Play();

				//Wait for teleport (usually instant)
				yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));

				if (doBothSides != true)
				{
					if (main.agent.ForwardDir < 0.1f) // Face false -> turn around
					{
						DropdownAnimation.value = getIndexOfDropdownOption("turn around");
						yield return StartCoroutine(waitFor(() => routineFree && hasMoves));
						Play();
					}
				}else
                {
					if (facedRight == (main.agent.ForwardDir > 0.1f)) // Face same as before -> turn around
					{
						DropdownAnimation.value = getIndexOfDropdownOption("turn around");
						yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
						Play();
					}

					yield return StartCoroutine(getToDownMode());
					//In case the grab set changed between side switching (it shouldn't if there are 2 moves in there but let's check just in case.)
					numDownMoves = DropdownAnimation.options.Count;
					DropdownAnimation.value = i;
					yield return null;
					Play();

					//Wait for teleport (usually instant)
					yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));
				}
				
			}
			ChangeAnimationStatus("");

			bool facedRight_5 = main.agent.ForwardDir > 0.1f;
			if (!facedRight_5)
			{
				DropdownAnimation.value = getIndexOfDropdownOption("turn around");
				yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
				Play();
			}

			//Tech testing
			TechNeutral();
			yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
			TechBackward();
			yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
			TechForward();
			yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
			if (doBothSides == true)
			{
				TechNeutral();
				yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
				TechBackward();
				yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
				TechForward();
				yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
			}
			ChangeAnimationStatus("");

			bool facedRight_6 = main.agent.ForwardDir > 0.1f;
			if (!facedRight_6)
			{
				DropdownAnimation.value = getIndexOfDropdownOption("turn around");
				yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
				Play();
			}

			//Grabbed testing
			for (int i = 0; i < 2; i++)
			{
				yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
				Grabbed();
				yield return StartCoroutine(waitFor(() => prevStateName == "grabbedidle", extraWait: 0.67f));
				DropdownAnimation.value = 0;
				yield return null;
				yield return new WaitForSeconds(6f); // Wait the 6 seconds till the release animation
				Play();
				yield return StartCoroutine(waitForMove());
				if (doBothSides != true)
				{ 
					break; 
				} else
                {
					helper.routines.Enqueue(playMove(helper, findMove("turn around")));
					yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
				}
			}
			container.anchoredPosition = new Vector2(0, 0);
			// Cleared before CancelRunAll, so CancelRunAll does not call StopCoroutine on the
			// coroutine that is running this code.
			runAllRoutine = null;
			CancelRunAll();
			yield break;
		}

		/// <summary>
		/// Same stages as doRunAll, but it plays names from the stored category lists through
		/// Play(name) and skips names that IsAnimationAllowed rejects. A category that Next never
		/// stored stays empty, so its stage plays nothing.
		/// </summary>
		private IEnumerator customDoRunAll() // So we can have different behaviour for the play all button
		{

			// If a character is busy, StandRoutine is started without waiting on it, and the run
			// continues once waitForMove reports both queues empty.
			if (!canTeleport)
			{
				StartCoroutine(StandRoutine()); // Teleport asap
				yield return StartCoroutine(waitForMove());
			}

			ChangeAnimationStatus("", NoTitle: true);

			bool doBothSides = !(main.bones.liveconfig.mirrorByDirection);

			//All UI Hide/Show
			MoveSelectUI.SetActive(false);
			RunAllAnimationsUI.SetActive(true);
			subContainer.gameObject.SetActive(false);

			yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));
			Stand();
			yield return StartCoroutine(waitFor(() => (routineFree && hasMoves), extraWait: 0f));

			//Play the selected moves from the stand state
			for (int i = 0; i < standAnimations.Count; i++)
			{
				string moveName = standAnimations[i];
				// Unlike doRunAll, names starting with "_" are not skipped here.
				if (moveName == "turn around" || moveName.Contains("tech")) continue;
				if (IsAnimationAllowed(moveName))
				{
					ChangeAnimationStatus($"{moveName}");
					yield return null;
					bool facedRight = main.agent.ForwardDir > 0.1f;
					yield return new WaitForSeconds(0.5f);
                    Play(moveName);
					yield return StartCoroutine(waitForMove());

					if (doBothSides != true)
					{
						if (main.agent.ForwardDir < 0.1f) // Face false -> turn around
						{
							yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
							Play("turn around");
						}
					} else
                    {
						if (facedRight == (main.agent.ForwardDir > 0.1f)) // Face same as before -> turn around
						{
							yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
							Play("turn around");
						}

						yield return new WaitForSeconds(0.5f);
						//Play move
						Play(moveName);

						//Wait for move to be done
						yield return StartCoroutine(waitForMove());
					}
					
				}
			}		
			ChangeAnimationStatus("");

            bool facedRight_1 = main.agent.ForwardDir > 0.1f;
            // Turns taken between stages are gated by IsAnimationAllowed, so they happen only if
            // "turn around" is in the custom list. Turns inside the per-move loops are not gated.
            if (!facedRight_1 && IsAnimationAllowed("turn around"))
            {
                yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
				Play("turn around");
            }

            for (int i = 0; i < grabAnimations.Count; i++)
			{
				string moveName = grabAnimations[i];
				if (IsAnimationAllowed(moveName))
				{
					bool facedRight = main.agent.ForwardDir > 0.1f;
					yield return StartCoroutine(getToGrabMode());

					ChangeAnimationStatus($"{moveName}");

					//Do the anim
					yield return null;
                    Play(moveName);
                    //Wait for teleport (usually instant)
                    yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));

					if (doBothSides != true)
					{
						if (main.agent.ForwardDir < 0.1f) // Face false -> turn around
						{
							yield return StartCoroutine(waitFor(() => routineFree && hasMoves));
							Play("turn around");
						}
					}else
                    {
						if (facedRight == (main.agent.ForwardDir > 0.1f)) // Face same as before -> turn around
						{
							yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
							Play("turn around");
						}

						yield return StartCoroutine(getToGrabMode());

						yield return null;
						Play(moveName);

						//Wait for teleport (usually instant)
						yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));
					}
					
				}
			}
			ChangeAnimationStatus("");

			bool facedRight_2 = main.agent.ForwardDir > 0.1f;
            if (!facedRight_2 && IsAnimationAllowed("turn around"))
            {
                yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
				Play("turn around");
            }

            bool facedRight_2b = main.agent.ForwardDir > 0.1f;
			for (int i = 0; i < 2; i++)
			{
				// In the second edge pass, main turns around only if the first pass played at
				// least one move.
				bool movementMade = false;
				for (int j = 0; j < edgeAnimations.Count; j++)
                {
                    string moveName = edgeAnimations[j];
                    if (IsAnimationAllowed(moveName))
					{
						movementMade = true;
						yield return StartCoroutine(getToEdgeMode());

						ChangeAnimationStatus($"{moveName}");
						//Do the anim
						yield return null;
                        Play(moveName);
                        //Wait for teleport (usually instant)
                        yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));
					}
					
				}
				if (doBothSides != true)
				{
					break;
				}else
                {
					if (facedRight_2b == (main.agent.ForwardDir > 0.1f)) // Face same as before -> turn around
					{
						if (movementMade)
						{ 
							yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
							Play("turn around");
						}
					}
				}
			}
			ChangeAnimationStatus("");

			bool facedRight_3 = main.agent.ForwardDir > 0.1f;
            if (!facedRight_3 && IsAnimationAllowed("turn around"))
            {
                yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
				Play("turn around");
            }

            for (int i = 0; i < downAnimations.Count; i++)
			{
				string moveName = downAnimations[i];
				if (IsAnimationAllowed(moveName))
				{ 
					bool facedRight = main.agent.ForwardDir > 0.1f;

					yield return StartCoroutine(getToDownMode());

					ChangeAnimationStatus($"{moveName}");
					//Do the anim
					yield return null;
					Play(moveName);

					//Wait for teleport (usually instant)
					yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));

					if (doBothSides != true)
					{

						if (main.agent.ForwardDir < 0.1f) // Face false -> turn around
						{
							yield return StartCoroutine(waitFor(() => routineFree && hasMoves));
							Play("turn around");
						}
					} else
                    {
						if (facedRight == (main.agent.ForwardDir > 0.1f)) // Face same as before -> turn around
						{
							yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
							Play("turn around");
						}

						yield return StartCoroutine(getToDownMode());

						yield return null;
						Play(moveName);

						//Wait for teleport (usually instant)
						yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0f));
					}
					
				}
			}
			ChangeAnimationStatus("");

			bool facedRight_4 = main.agent.ForwardDir > 0.1f;
            if (!facedRight_4 && IsAnimationAllowed("turn around"))
            {
                yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
				Play("turn around");
            }
			//Tech testing
			if (IsAnimationAllowed("tech neutral"))
			{
				TechNeutral();
				yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
			}

            if (IsAnimationAllowed("tech backward"))
            {
                TechBackward();
                yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
            }

            if (IsAnimationAllowed("tech forward"))
            {
                TechForward();
                yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
            }
			
			if (doBothSides == true)
			{
                if (IsAnimationAllowed("tech neutral"))
                {
                    TechNeutral();
                    yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
                }

                if (IsAnimationAllowed("tech backward"))
                {
                    TechBackward();
                    yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
                }

                if (IsAnimationAllowed("tech forward"))
                {
                    TechForward();
                    yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
                }
			}
			ChangeAnimationStatus("");

            bool facedRight_5 = main.agent.ForwardDir > 0.1f;
            if (!facedRight_5 && IsAnimationAllowed("turn around"))
            {
                yield return StartCoroutine(waitFor(() => (routineFree && hasMoves)));
				Play("turn around");
            }
            //Grabbed testing
            for (int i = 0; i < 2; i++)
            {
				// Only the first grabbed move is used. The stage is skipped when that list is
				// empty or its first entry is not in the custom list.
				if ((grabbedAnimations.Count == 0)||
					(!IsAnimationAllowed(grabbedAnimations[0])))
				{ break; }

				yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
				Grabbed();
				yield return StartCoroutine(waitFor(() => prevStateName == "grabbedidle", extraWait: 0.67f));
				DropdownAnimation.value = 0;
				yield return null;
				yield return new WaitForSeconds(6f); // Wait the 6 seconds till the release animation
				Play(grabbedAnimations[0]);
				yield return StartCoroutine(waitForMove());
				if (doBothSides != true)
				{
					break;
				}else
                {
					helper.routines.Enqueue(playMove(helper, findMove("turn around")));
					yield return StartCoroutine(waitFor(() => canTeleport, extraWait: 0.67f));
				}
			}

			container.anchoredPosition = new Vector2(0, 0);
			runAllRoutine = null;
			CancelRunAll();
			yield break;
		}

		/// <summary>
		/// Parameterless predicate that waitFor polls once per frame.
		/// </summary>
		private delegate bool WaitCheck();

		#endregion
	}
}
