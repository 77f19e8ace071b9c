/*
 * Runs an arcade ladder. A Data object kept in the menu shared state under DataKey holds the
 * chosen character, the difficulty and the run's progress, and the first time a run is laid out it
 * builds one match node per series challenge, with a random opponent, stage, item set and intro
 * dialogue script for each. MenuOpen either starts character select to create that Data, or lays
 * out progress marks and timeline nodes and then, after a one-second delay, wires the current
 * mark's buttons to start a battle. DoStartBattle records the chosen match in currMatch before
 * loading the game, and the IGameEvents callbacks read it to set stocks and play the dialogue.
 * GameEnded either advances the run or counts a retry, and clearing the last stage grants
 * achievements, unlocks and a best-run record.
 */
using Melvorio.Unlocks;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace Melvorio
{
	public class ArcadeProgressScreen : MenuUpdatable, IGameEvents {

        /// <summary>
        /// Run state for one arcade attempt, stored in the shared state under DataKey and read back
        /// on each MenuOpen; currStage indexes builtNodes, and a currStage equal to
        /// builtNodes.Length means the run is cleared.
        /// </summary>
        public class Data
        {
            public CharacterMetaData character;
            public string characterSkinId;
            public int characterColorIndex;
            public ArcadeSeries series;
            public int currStage = 0;
            public bool pickedOptional;
            
            public int difficultyIndex;
            public ArcadeDifficultySettings.Difficulty difficultySelected;
            /// <summary>
            /// Sum of player 0's KOd and selfDestructs counts across all matches of the run; the
            /// no-death achievement is granted only if it is still 0 at the end.
            /// </summary>
            public int cumulativeKOs;
            /// <summary>
            /// Incremented on each lost match and stored as continues in the arcade record.
            /// </summary>
            public int retries;
            public System.DateTime startedUTC;
            /// <summary>
            /// Filled only when the run is cleared, from the time elapsed since startedUTC.
            /// </summary>
            public float seconds;

            /// <summary>
            /// Guards BuildNodes so that opponents and stages are rolled once per Data; later opens
            /// reuse builtNodes unchanged.
            /// </summary>
            private bool createdNodes = false;
            public ArcadeMatchNode[] builtNodes;

            public Data(CharacterMetaData chr, string skin, int color, ArcadeSeries srs, int diffIdx, ArcadeDifficultySettings.Difficulty difficulty)
            {
                character = chr;
                characterSkinId = skin;
                characterColorIndex = color;

                series = srs;

                difficultyIndex = diffIdx;
                difficultySelected = difficulty;

                startedUTC = System.DateTime.UtcNow;
            }

            /// <summary>
            /// Returns true without building when series is null or the nodes already exist.
            /// Otherwise it builds pools of non-hidden, non-DLC character ids and non-hidden stage
            /// ids and removes the player's own character. It then rolls one match per challenge
            /// node, plus a second match for choice nodes, from those shared pools, so no opponent
            /// or stage repeats within the run.
            /// </summary>
            public bool BuildNodes(GameMetaData gmd)
            {
                if (series == null)
                {
                    return true;
                }

                if (createdNodes)
                {
                    return true;
                }

                List<string> availableRandCharacters = new List<string>();
                List<string> availableRandStages = new List<string>();

                for (int i = 0; i < gmd.characterMetas.Length; ++i)
                {
                    var meta = gmd.characterMetas[i];
                    if (meta.hide)
                    {
                        continue;
                    }
                    if (meta.isDLC)
                    {
                        continue;
                    }
                    availableRandCharacters.Add(meta.id);
                }
                for (int i = 0; i < gmd.stageMetas.Length; ++i)
                {
                    var meta = gmd.stageMetas[i];
                    if (meta.hide)
                    {
                        continue;
                    }
                    availableRandStages.Add(meta.id);
                }
                availableRandCharacters.Remove(character.id);

                bool result = true;

                builtNodes = new ArcadeMatchNode[series.challengeNodes.Length];
                for (int i = 0; i < builtNodes.Length; ++i)
                {
                    var node = series.challengeNodes[i];
                    var res = new ArcadeMatchNode();
                    var m0 = GetRandomArcadeMatch(gmd, node.challenge0, availableRandCharacters, availableRandStages);
                    {
                        m0.playerChar = character.id;
                        m0.playerSkin = characterSkinId;
                        m0.playerColor = characterColorIndex;
                        // Player stocks are the series base plus the difficulty offset, clamped to
                        // 1..10; for example, base 3 with offset -1 gives 2, and base 1 with
                        // offset -2 gives 1.
                        m0.playerStocks = Mathf.Clamp(series.playerStocks + difficultySelected.playerStockOffset, 1, 10);
                        GenerateRandomDialogue(ref m0, character, gmd.GetCharacterById(m0.opponentChar));
                    }
                    res.match0 = m0;

                    // When CHOICE is set, match1 is a second, optional challenge drawn from the
                    // same pools, so it also gets its own opponent and stage.
                    res.CHOICE = node.CHOICE;
                    if (node.CHOICE)
                    {
                        var m1 = GetRandomArcadeMatch(gmd, node.challenge1, availableRandCharacters, availableRandStages);
                        {
                            m1.playerChar = character.id;
                            m1.playerSkin = characterSkinId;
                            m1.playerColor = characterColorIndex;
                            m1.playerStocks = Mathf.Clamp(series.playerStocks + difficultySelected.playerStockOffset, 1, 10);
                            GenerateRandomDialogue(ref m1, character, gmd.GetCharacterById(m1.opponentChar));
                        }
                        res.match1 = m1;
                    }

                    builtNodes[i] = res;
                }

                createdNodes = true;

                return result;
            }
            /// <summary>
            /// Draws an opponent and a stage at random and removes both from the passed lists,
            /// which BuildNodes shares across all nodes. The opponent always uses its first skin
            /// and color 0. CPU level is the challenge base plus the difficulty offset, clamped to
            /// 1..9, so base 8 with offset 3 gives 9; opponent stocks are clamped to 1..10 the same
            /// way.
            /// </summary>
            private ArcadeMatchData GetRandomArcadeMatch(GameMetaData gmd, ArcadeSeries.MatchChallenge mc, List<string> availableRandomCharacters, List<string> availableRandomStages)
            {
                ArcadeMatchData res = new ArcadeMatchData();

                // character

                int rdmcharindex = UnityEngine.Random.Range(0, availableRandomCharacters.Count);
                var chosenRandChar = availableRandomCharacters[rdmcharindex];
                availableRandomCharacters.RemoveAt(rdmcharindex);
                res.opponentChar = chosenRandChar;
                var cmd = gmd.GetCharacterById(chosenRandChar);
                res.opponentSkin = cmd.skins[0].id;
                res.opponentColor = 0;
                res.opponentCPUlevel = Mathf.Clamp(mc.baseOpponentCPULevel + difficultySelected.cpuLevelOffset, 1, 9);
                res.opponentStocks = Mathf.Clamp(mc.baseOpponentStocks + difficultySelected.cpuStockOffset, 1, 10);
                

                // stage
                int rdmstageindex = UnityEngine.Random.Range(0, availableRandomStages.Count);
                chosenRandChar = availableRandomStages[rdmstageindex];
                availableRandomStages.RemoveAt(rdmstageindex);
                res.stage = chosenRandChar;

                // items
                GameModeSetup.ItemConfig items = new GameModeSetup.ItemConfig();
                // In randomized mode the frequency is drawn from min..max inclusive, and up to
                // pickItems distinct items are drawn without replacement from possibleItems.
                if (mc.randomizeItems)
                {
                    // The +1 makes max inclusive for the integer Random.Range; min 2 and max 4
                    // yields 2, 3 or 4.
                    items.frequency = UnityEngine.Random.Range(mc.minItemFrequency, mc.maxItemFrequency + 1);
                    List<GameModeSetup.Items> itemsToCheck = new List<GameModeSetup.Items>();

                    for (int i = 0; i < mc.possibleItems.Length; ++i)
                    {
                        itemsToCheck.Add(mc.possibleItems[i]);
                    }

                    var numPossible = mc.possibleItems.Length;
                    // numPossible shrinks together with itemsToCheck, so every drawn index stays
                    // valid. With 5 possible items and pickItems 2, two distinct items are
                    // enabled; if pickItems exceeds the list, the loop stops once every item has
                    // been enabled.
                    for (int selected = 0; selected < mc.pickItems && numPossible > 0; --numPossible, ++selected)
                    {
                        var ind = UnityEngine.Random.Range(0, numPossible);

                        var obj = itemsToCheck[ind];
                        items.SetItem((int)obj, true);

                        itemsToCheck.RemoveAt(ind);
                    }
                }
                else
                {
                    // Without randomizing, every listed item is enabled at the minimum frequency.
                    items.frequency = mc.minItemFrequency;

                    for (int i = 0; i < mc.possibleItems.Length; ++i)
                    {
                        items.SetItem((int)mc.possibleItems[i], true);
                    }
                }

                res.items = items;

                return res;
            }

            /// <summary>
            /// Builds a line-per-command intro script in which portrait 0 is the player and
            /// portrait 1 is the opponent. Each side speaks one random localized line from its
            /// arcade dialogues, but only when it has any, and the script always ends with
            /// END_DIALOGUE. GameStarted hands this script and resPortraitPaths to the dialogue UI.
            /// </summary>
            private void GenerateRandomDialogue(ref ArcadeMatchData m, CharacterMetaData p0, CharacterMetaData p1)
            {
                m.resPortraitPaths = new string[]
                {
                    p0.resArcadePortrait,
                    p1.resArcadePortrait
                };

                StringBuilder sb = new StringBuilder();

                sb.AppendLine("SETPORTRAIT 0 0");
                sb.AppendLine("SETPORTRAIT 1 1");
                sb.AppendLine("FLIPPORTRAIT 0 1");
                sb.AppendLine("OFFSETPORTRAIT 0 -1 1");
                sb.AppendLine("OFFSETPORTRAIT 1 1 1");
                sb.AppendLine("NAMETAGRAW ...");
                sb.AppendLine("CLEARTALK");
                sb.AppendLine("WAIT_MS 2000");

                // P0
                if (p0.locArcadeDialogues.Length != 0)
                {
                    sb.Append("NAMETAG ");
                    sb.AppendLine(p0.locName);
                    sb.AppendLine("CLEARTALK");
                    sb.AppendLine("TARGETPORTRAIT 0");
                    sb.AppendLine("TARGETAGENT 0");
                    sb.AppendLine(Localization.GetText(p0.locArcadeDialogues[UnityEngine.Random.Range(0, p0.locArcadeDialogues.Length)]));
                    sb.AppendLine("WAIT_INPUT");
                }

                sb.AppendLine("TALKSPEED 1");
                sb.AppendLine("PORTRAITBEHAVE 0 0");
                sb.AppendLine("PORTRAITBEHAVE 1 0");
                // P1
                if (p1.locArcadeDialogues.Length != 0)
                {
                    sb.Append("NAMETAG ");
                    sb.AppendLine(p1.locName);
                    sb.AppendLine("CLEARTALK");
                    sb.AppendLine("TARGETPORTRAIT 1");
                    sb.AppendLine("TARGETAGENT 1");
                    sb.AppendLine("DLGBOX 0");
                    sb.AppendLine(Localization.GetText(p1.locArcadeDialogues[UnityEngine.Random.Range(0, p1.locArcadeDialogues.Length)]));
                    sb.AppendLine("WAIT_INPUT");
                }

                sb.AppendLine("END_DIALOGUE");

                m.dialogueScript = sb.ToString();
            }
        }

        /// <summary>
        /// Everything DoStartBattle and GameStarted need to run one match; BuildNodes fills
        /// dialogueScript and resPortraitPaths rather than dialogue.
        /// </summary>
        public struct ArcadeMatchData
        {
            public ArcadeDialogue dialogue;
            public string[] resPortraitPaths;
            public string dialogueScript;

            // p0 insofar should be player character
            public string playerChar;
            public string playerSkin;
            public int playerColor;
            public int playerStocks;

            // p1 insofar should be cpu opponent
            public string opponentChar;
            public string opponentSkin;
            public int opponentColor;
            public int opponentCPUlevel;
            public int opponentStocks;
            public GameAgentCPU.Tactics opponentTactics;
            public string stage;
            public GameModeSetup.ItemConfig items;
        }

        /// <summary>
        /// match1 is filled only when CHOICE is true; otherwise it keeps its default value.
        /// </summary>
        public struct ArcadeMatchNode 
        {
            public ArcadeMatchData match0;
            public bool CHOICE;
            public ArcadeMatchData match1;
        }

        /// <summary>
        /// Shared-state key under which the run's Data is stored and cleared.
        /// </summary>
        public const string DataKey = "arcadedata";

		[SerializeField]
		private MenuActionFunc _onBack;

        [SerializeField]
        private ArcadeProgressMark _markBase;

        [SerializeField]
        private MenuInputFlow _inputflow;

        [SerializeField]
        private ArcadeMarkPositioner _markPositioner;

        [SerializeField]
        private Transform _markParent;
		[SerializeField]
		private GameMetaData _metadata;
		[SerializeField]
		private GameUIObject _endGameUI;
		[SerializeField]
		private GameUIObject spawnArcadeDialogueUI;
        [SerializeField]
        private GameObject _progressRoot;

        [SerializeField]
        private RenderVisualizer _playerPortait;
        [SerializeField]
        private Transform timelineNodesParent;
        [SerializeField]
        private TimelineNode timelineNodePrefab;
        [SerializeField]
        private Transform lastNodeTransform;
        [SerializeField]
        private HorizontalLayoutGroup timelineNodesHorizontalLayout;
        [SerializeField]
        private GameObject mainContainer;
        /// <summary>
        /// One mark per built node, in stage order, so a mark's index matches the stage index used
        /// by currStage.
        /// </summary>
        public List<ArcadeProgressMark> spawnedMarks { get; set; }
        public Data currData { get; set; }
        [SerializeField]
        private ArcadeSeries baseArcade;
        [SerializeField]
        private ArcadeDifficultySettings difficulties;

        [SerializeField]
        private MusicChanger _musicChanger;

		public Transform PlayerTransform;

		private MenuSystem currSys;

		/// <summary>
		/// The match last started. GameStarted reads its stocks and dialogue, so it must be set
		/// before the game loads.
		/// </summary>
		private ArcadeMatchData currMatch;

        private void Awake()
        {
            // Kept hidden until MenuOpen finishes laying out a run.
            mainContainer.SetActive(false);
        }

        /// <summary>
        /// With no stored Data, this runs character select, stores a new Data built from the first
        /// player's choice and requests the arcade screen again. A cancel or error is logged and,
        /// when OnlineMenuContent.ShouldHandleError returns true, leads to the main menu. With Data
        /// present, it builds the nodes once and draws the marks and timeline for the current
        /// stage.
        /// </summary>
        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
		{
			currSys = sys;
			var data = sharedState.GetData(DataKey) as Data;
			if (data == null)
			{
                CharacterSelectScreen.SelectCharacter(sys, CharacterSelectScreen.Mode.ArcadeBattle).Then(
                    (r) =>
                    {
                        var player0 = r.players[0];
                        var chr0 = player0.selCharacter.cmd;
                        // The skin index picked in character select is turned into a skin id, and
                        // the difficulty index is kept alongside its settings for the
                        // highest-difficulty achievement and the record.
                        sharedState.StoreData(DataKey, new Data(chr0, chr0.skins[player0.skin].id, player0.color, baseArcade, r.arcadeDifficultySelected, difficulties.GetDifficulty(r.arcadeDifficultySelected)));
                        sys.RequestSwitchScreen("arcade");
                    }).Catch((err) =>
                {
                    if (err is System.OperationCanceledException)
                    {
                        Debug.Log("User cancel");
                    }
                    else
                    {
                        Debug.LogException(err);
                    }
                    
                    if (OnlineMenuContent.ShouldHandleError(sys, err, null))
                    {
                        sys.RequestSwitchScreen("mainmenu");
                    }

                });

                return;
			}

			if (_onBack != null)
			{
				_onBack.Func = OnCancelClicked;
			}

            currData = data;

            var result = currData.BuildNodes(_metadata);
            if (!result)
            {
                return;
            }
            
            _musicChanger.StartMusic("");

            // clean up marks
            _markBase.gameObject.SetActive(false);
            spawnedMarks = new List<ArcadeProgressMark>(data.builtNodes.Length);

            foreach (var node in data.builtNodes)
            {
                var nextMark = Instantiate(_markBase, _markParent);
                // spawnedMarks.Count is this node's index. A mark below currStage is cleared, one
                // equal to it is current and the rest are locked; with currStage 2, marks 0 and 1
                // are cleared, mark 2 is current and later marks are locked.
                if (spawnedMarks.Count == data.currStage)
                {
                    nextMark.MarkCurrent();
                }
                else if (spawnedMarks.Count < data.currStage)
                {
                    nextMark.MarkCleared();
                }
                else
                {
                    nextMark.MarkLocked();
                }
                nextMark.gameObject.SetActive(true);
                
                nextMark.Visualize(node, _metadata);
                spawnedMarks.Add(nextMark);
            }

            _markPositioner.PositionMarksLinear(spawnedMarks, currData.currStage);

            SetupTimelineNodes(spawnedMarks, currData.currStage);

			// Buttons for the current stage are wired only after WaitToHook's one-second real-time
			// delay.
			StartCoroutine(WaitToHook());

			var chr = currData.character;
			_playerPortait.ShowCharacter(chr);

            _progressRoot.SetActive(true);

            mainContainer.SetActive(true);
		}

        /// <summary>
        /// Adds one timeline node per mark. A node is flagged single when its mark's
        /// single-challenge visual is active and current when its index equals the current stage.
        /// The layout spacing is then set so the nodes span from the parent to lastNodeTransform.
        /// </summary>
        private void SetupTimelineNodes(List<ArcadeProgressMark> arcadeProgressMarks, int currentStageIndex)
        {
            for (int i = 0; i < arcadeProgressMarks.Count; i++)
            {
                ArcadeProgressMark progressMark = arcadeProgressMarks[i];
                var timelineNode = Instantiate(timelineNodePrefab, timelineNodesParent, false);
                timelineNode.transform.localPosition = Vector3.zero;

                bool isSingle = false;
                ArcadeChallenge arcadeChallenge;
                progressMark.GetSingleChallengeVis(out arcadeChallenge);
                if (arcadeChallenge.gameObject.activeSelf)
                {
                    isSingle = true;
                }

                bool isCurrent = false;
                if (i == currentStageIndex)
                {
                    isCurrent = true;
                }

                timelineNode.Initialize(isSingle, isCurrent);
            }

            // space out nodes evenly
            float spacing = (lastNodeTransform.localPosition.x - timelineNodesParent.localPosition.x) / (arcadeProgressMarks.Count - 1);
            timelineNodesHorizontalLayout.spacing = spacing;

        }

		private IEnumerator WaitToHook()
		{
			// Uses real time, so a paused or scaled timeScale does not stretch the wait.
			yield return new WaitForSecondsRealtime(1.0f);

			HookUpCurrentMark();
		}

		/// <summary>
		/// Does nothing once the run is past the last stage. On a choice node the first challenge
		/// starts match0 and the second starts match1, while a single node starts match0; each
		/// button is added to the input flow.
		/// </summary>
		private void HookUpCurrentMark()
		{
			if (currData.currStage >= currData.builtNodes.Length)
			{
				return;
			}
			if (currData.currStage >= spawnedMarks.Count)
			{
				return;
			}

            var node = currData.builtNodes[currData.currStage];
            var crtMark = spawnedMarks[currData.currStage];

            if (node.CHOICE)
            {
                // get both choice challenge visualization from the spwd mark
                ArcadeChallenge choice0;
                ArcadeChallenge choice1;
                crtMark.GetChoiceChallengeVis(out choice0, out choice1);

                choice0.onSelect.Func = StartBattle;
                choice1.onSelect.Func = StartOptionalBattle;
                _inputflow.AddFlowItem(choice0.button);
                _inputflow.AddFlowItem(choice1.button);
            }
            else
            {
                ArcadeChallenge single;
                crtMark.GetSingleChallengeVis(out single);
                single.onSelect.Func = StartBattle;
                _inputflow.AddFlowItem(single.button);
            }
		}

		private void DestroyMarks()
		{
            foreach (var m in spawnedMarks)
            {
                Destroy(m.gameObject);
            }
            spawnedMarks.Clear();
		}

        public override void MenuVisUpdate(MenuSharedState sharedState)
        {
            base.MenuVisUpdate(sharedState);
            // The results runner advances only after the last stage is cleared, scaled by 60 so
            // that one second of unscaled time counts as 60 units.
            if (currData != null && currData.builtNodes != null && currData.currStage >= currData.builtNodes.Length)
            {
                sharedState.resultsrunner.UpdateResults(Time.unscaledDeltaTime * 60);
            }
        }
        
		/// <summary>
		/// Asks for confirmation first; only the confirm action calls Cancel.
		/// </summary>
		private void OnCancelClicked(object obj)
		{
			currSys.PopupAndFetch<ConfirmationPopUp>("confirmationpopup")
				.Then((popup) =>
				{
					popup.Initialize(Localization.menu_quit, Localization.menu_popup_quit, Localization.menu_cancel, Localization.menu_confirm, (o) => Cancel());
				});
		}

		/// <summary>
		/// Restores the menu background, hides results, clears the game runner and drops the run's
		/// Data, so the stored run is discarded before the arcade screen is requested.
		/// </summary>
		private void Cancel()
		{
			currSys.sharedState.menuBG.SetActive(true);
			currSys.sharedState.resultsrunner.HideResults();
			currSys.sharedState.runner.ClearRunner();
			currSys.sharedState.ClearData(DataKey);
			currSys.RequestSwitchScreen("arcade");
		}

		/// <summary>
		/// Stops if the run is already past the last stage; otherwise stores the match in currMatch
		/// before loading it.
		/// </summary>
		private void StartBattle(object s)
		{
            if (currData.builtNodes.Length <= currData.currStage)
            {
                return;
            }
            var battle = currData.builtNodes[currData.currStage].match0;
            this.currMatch = battle;
            DoStartBattle(battle);
        }

        private void StartOptionalBattle(object s)
        {
            if (currData.builtNodes.Length <= currData.currStage)
            {
                return;
            }
            var battle = currData.builtNodes[currData.currStage].match1;
            this.currMatch = battle;
            DoStartBattle(battle);
        }

        /// <summary>
        /// Builds an arcade-mode config with critical KOs and friendly fire turned off, puts the
        /// last-used controller in slot 0 and a CPU controller in slot 1, and passes this screen as
        /// the IGameEvents target. Once loading starts, the marks are destroyed and the progress UI
        /// is hidden; a later MenuOpen spawns them again.
        /// </summary>
        private void DoStartBattle(ArcadeMatchData battle)
        {
            var gs2 = currSys.sharedState.gameStartScript;
            
            var modecfg = GameModeSetup.ModeConfig.Default;
            modecfg.criticalKOs = false;
            modecfg.friendlyFire = false;
            modecfg.mode = GameModeSetup.Mode.Arcade;

            var stageMD = _metadata.GetStageById(battle.stage);
            var cpuController = ComputerController.GetCPUCtrl(1, battle.opponentCPUlevel, battle.opponentTactics);
            var player = currSys.LastController;
            var charMD0 = _metadata.GetCharacterById(battle.playerChar);
            var charMD1 = _metadata.GetCharacterById(battle.opponentChar);
            // The seed adds a random value below 100000 to the frame count mod 10000; for example,
            // 42000 with frame 12345 gives 44345.
            gs2.StartGameLoadScreen(
                new GameStartScript.Config(modecfg, battle.items, UnityEngine.Random.Range(0, 100000) + Time.frameCount % 10000, false),
                new GameSetup.StageData(stageMD),
                new GameSetup.PlayerData[]
                {
                    new GameSetup.PlayerData(player, charMD0, battle.playerSkin, battle.playerColor, 0, null),
                    new GameSetup.PlayerData(cpuController, charMD1, battle.opponentSkin, battle.opponentColor, 1, null)
                }, this);

            // Get rid of marks
            DestroyMarks();
            _progressRoot.SetActive(false);
        }

        /// <summary>
        /// Runs with the spawned game. It zeroes every stock slot, then sets only the two fighters'
        /// stocks from currMatch, and starts the intro dialogue over the match.
        /// </summary>
        public void GameStarted(GameRunner runner)
        {
            // set stocks
            var si = runner.SpawnedGame.stockindex;
            si.SetAllStocks(0);
            si.SetStock(0, currMatch.playerStocks);
            si.SetStock(1, currMatch.opponentStocks);

            // spawn dialogue UI

            var ui = runner.AddUI(spawnArcadeDialogueUI) as ArcadeDialogueUI;
            ui.StartDialogue(currMatch.resPortraitPaths, currMatch.dialogueScript);
        }

		/// <summary>
		/// A win means player index 0, the human player, is the winner.
		/// </summary>
		private bool DidWin(IGameResult results)
		{
			return results.WinnerIndex() == 0;
		}

		/// <summary>
		/// A normal end adds the match's KOs to the run total. A win then advances currStage, while
		/// a loss counts a retry and shows game over, keeping Data so the same stage can be played
		/// again. Every other end mode clears the results and goes to the main menu or the arcade
		/// screen.
		/// </summary>
		public void GameEnded(IGameResult results)
		{
			Debug.Log("Arcade ended: " + results.EndMode);

			if (results.EndMode == GameRunner.EndMode.Normal)
			{
				currData.cumulativeKOs += results.FullResults.stats[0].KOd + results.FullResults.stats[0].selfDestructs;
				if (DidWin(results))
				{
					// If stages remain, control falls through to clear the runner and reload the
					// arcade screen for the next stage.
					currData.currStage++;
					if (currData.currStage >= currData.builtNodes.Length)
					{
						//done, player won the arcade, set achievements etc

						if (currData.cumulativeKOs == 0)
                        {
							AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.arcadeNoDeath);
						}
						// A difficulty index of 4 or above earns the highest-difficulty
						// achievement.
						if (currData.difficultyIndex >= 4)
                        {
							AchievementTracking.DidOneShotAchievement(AchievementTracking.OneShotAchievements.arcadeHighestDifficulty);
						}
						AchievementTracking.ClearArcade(currData.character.achievementIndex);

						AchievementTracking.CommitAchievements();

						var arcadeUnlocks = currData.character.arcadeUnlocks;
						// JustUnlockedList is cleared first so that it holds only this run's
						// unlocks.
						LocalUnlocks.JustUnlockedList.Clear();
						for (int i = 0; i < arcadeUnlocks.Length; ++i)
						{
							LocalUnlocks.Default.Unlock(arcadeUnlocks[i]);
						}
                        
						// Save arcade completion time
						var arcadeEndTime = System.DateTime.UtcNow;
						// Run time is wall-clock UTC since the Data was created, so it includes
						// time spent in menus and on retries.
						var duration = arcadeEndTime.Subtract(currData.startedUTC);
						currData.seconds = (float)duration.TotalSeconds;

						var record = ArcadeRecords.CreateRecord(currData.difficultyIndex, currData.retries, currData.seconds, currData.character);
						// The record is saved to file only when it beats the character's stored
						// best, but lastRecord is set either way.
						if (ArcadeRecords.Instance.SubmitRecord(currData.character.achievementIndex, record))
						{
							ArcadeRecords.Instance.SaveRecords();
						}

						ArcadeRecords.Instance.lastRecord = record;

						// Data is cleared and the menu is closed before the results show; the
						// results callback restores the menu background.
						currSys.sharedState.ClearData(DataKey);
						currSys.ClearMenu(false);
						results.DisplayResults(ResultsMode.Arcade, (value) =>
						{
							currSys.sharedState.menuBG.SetActive(true);
						});
						
						return;
					}
				}
				else
				{
					currData.retries++;
					
					results.DisplayResults(ResultsMode.GameOver, null);

					ResultsMenuUpdate.DisplayGameOver(currSys);
					// DONT CLEAR YET
					return;
				}

				currSys.sharedState.gameStartScript.runner.ClearRunner();
				currSys.sharedState.gameStartScript.GoToScreen("arcade");
			}
			else if (results.EndMode == GameRunner.EndMode.ToMainMenu)
			{
				results.Clear();
				currSys.sharedState.gameStartScript.GoToScreen("mainmenu");
			}
			else if (results.EndMode == GameRunner.EndMode.ToArcade)
            {
				results.Clear();
				currSys.sharedState.gameStartScript.GoToScreen("arcade");
			}
			else
			{
				results.Clear();
				currSys.sharedState.gameStartScript.GoToScreen("mainmenu");
			}

		}
	}
}
