/*
 * Drives a replay test scene as a small state machine. It scans saved replays into a scrollable
 * text list and shows details of the highlighted one through a view. On confirm it loads that
 * replay into the shared replay data and configures the game runner to play it back with four
 * replay controllers. When the run ends, a coroutine waits two seconds, clears the runner and goes
 * back to rescanning the list. On start it can also compare two saved replays input by input and
 * log each frame and player where they differ.
 */
using Melvorio.Unlocks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melvorio
{
	public class TestReplays : MonoBehaviour
	{
		/// <summary>
		/// Update's switch handles only the first two states; while Running, menu input is not
		/// polled and the text is not redrawn until the end-of-game coroutine resets the state.
		/// </summary>
		public enum State
		{
			LoadReplayList,
			PickReplay,
			Running
		}

		/// <summary>
		/// Not serialized, so it starts at its default, LoadReplayList, and the first Update scans
		/// the replay list.
		/// </summary>
		[NonSerialized]
		public State state;

		public GameMetaData gmd;
		public GameRunner runner;
		public GameModeSetup modesetup;
		public GameObject setupmenu;
		public TextMesh setupText;
		public GameUIObject[] spawnUI;
		public GameUIObject spawnGameEndUI;
		public TestReplaysView view;
		/// <summary>
		/// When set, Start compares the replays at indices compare0 and compare1 of the scanned
		/// list.
		/// </summary>
		public bool compareReplays;
		public int compare0;
		public int compare1;
		
		private GameInput setupinput = new GameInput();
		/// <summary>
		/// Set whenever the list, marker or state changes; Update rebuilds the menu text and view
		/// only then and clears the flag afterwards.
		/// </summary>
		private bool changed = true;
		private StringBuilder sb = new StringBuilder();
		private List<string> replayNames = new List<string>();
		private List<ReplayData.ReplaySaveHeader> replayHeaders = new List<ReplayData.ReplaySaveHeader>();
		/// <summary>
		/// Four controllers are created once in Start and reused for every playback; PlayReplayData
		/// hands controller i to player slot i.
		/// </summary>
		private List<ReplayController> controllers = new List<ReplayController>();
		private int replayCount;

		/// <summary>
		/// Index of the highlighted replay in replayNames and replayHeaders; clamped to
		/// replayCount-1 after each scan.
		/// </summary>
		private int marker;
		/// <summary>
		/// holdDirTimer measures how long a vertical direction has been held; fastTickTimer
		/// accumulates toward the next auto-repeat step.
		/// </summary>
		private float holdDirTimer;
		private float fastTickTimer;

		void Start()
		{
			for (int i = 0; i < 4; i++)
			{
				controllers.Add(new ReplayController());
				controllers[i].type = GameController.ctrlType.Replay;
			}
			StartControllers.StartAll();

			// Only frames up to the first replay's framesPlayed are compared, and only for players
			// active in the first replay; each mismatching frame and player pair logs one line.
			if (compareReplays)
			{
				replayNames.Clear();
				replayHeaders.Clear();
				replayCount = ReplayFiles.GetReplayList(replayNames, replayHeaders);
				if (compare0 > -1 && compare0 < replayHeaders.Count)
				{
					ReplayData.ReplaySaveHeader header = replayHeaders[compare0];
					ReplayData d0 = new ReplayData();
					if (ReplayFiles.LoadReplay(compare0, d0))
					{
						d0.ConfigInputChannels();
						List<int> players0 = new List<int>();
						for (int i = 0; i < d0.players.Length; i++)
						{
							if (d0.players[i].active)
							{
								players0.Add(i);
							}
						}
						int[] players = players0.ToArray(); // Start using all players from d0

						ReplayData d1 = new ReplayData();
						if (ReplayFiles.LoadReplay(compare1, d1))
						{
							d1.ConfigInputChannels();
							Debug.Log("Comparing replays " + header.framesPlayed);
							for (int f = 0; f < header.framesPlayed; f++)
							{
								for (int i=0;i<players.Length; i++)
								{
									int p = players[i];
									GameInputState.StateP2P inputA = d0.ReadInput(p, f);
									GameInputState.StateP2P inputB = d1.ReadInput(p, f);
									if (!inputA.Equal(inputB))
									{
										Debug.Log("Input mismatch on frame " + f + " for player " + p);
									}
								}
							}
						}
					}
				}
			}
		}
		
		void Update()
		{
			switch(state)
			{
				case State.LoadReplayList:
				{
					replayNames.Clear();
					replayHeaders.Clear();
					replayCount = ReplayFiles.GetReplayList(replayNames, replayHeaders);
					setupinput.ClearFrames();
					state = State.PickReplay;
					changed = true;
					// With an empty list this sets marker to -1; the menu then shows 0/0 and hides
					// the view.
					if (marker > replayCount-1)
					{
						marker = replayCount-1;
					}
					break;
				}

				case State.PickReplay:
				{
					Controllers.PollMenuWithEverything(ref setupinput);
					BufferHelp.SlicedBuffer buffer = setupinput.GetBuffer();
					
					if (Controllers.MenuYes(buffer))
					{
						PlayReplay();
					}
					else
					{
						int var = 0;
						// Up yields +1 and moves the marker toward index 0, up the displayed list,
						// because var is subtracted from marker below.
						if (Controllers.MenuUp(buffer))
						{
							var = +1;
						}
						else if (Controllers.MenuDown(buffer))
						{
							var = -1;
						}
						
						GameInputState inputState = buffer[0].state;
						if (inputState.Vertical != 0)
						{
							this.holdDirTimer += Time.deltaTime;
						}
						else
						{
							this.holdDirTimer = 0;
							this.fastTickTimer = 0;
						}
						
						// Auto-repeat speeds up with hold time: past 0.3s fastTickTimer grows at
						// 1x frame time, past 0.5s at 2x, past 0.8s at 3x and past 1.1s at 4x, so
						// a step fires about every 0.1s, 0.05s, 0.033s and then 0.025s.
						if (this.holdDirTimer > 0.3f)
						{
							this.fastTickTimer += Time.deltaTime;
						}
						if (this.holdDirTimer > 0.5f)
						{
							this.fastTickTimer += Time.deltaTime;
						}
						if (this.holdDirTimer > 0.8f)
						{
							this.fastTickTimer += Time.deltaTime;
						}
						if (this.holdDirTimer > 1.1f)
						{
							this.fastTickTimer += Time.deltaTime;
						}
						
						if (this.fastTickTimer > 0.1f)
						{
							// The repeat step takes the raw Vertical value as its size and sign,
							// with the same meaning as the single presses above.
							var = inputState.Vertical;
							this.fastTickTimer = 0;
						}
						
						// Option 3 jumps ten entries forward (down the list) and option 2 ten
						// back; option 2 is checked last, so it wins if both fire on the same
						// frame.
						if (Controllers.MenuOpt3(buffer))
						{
							var = -10;
						}
						
						if (Controllers.MenuOpt2(buffer))
						{
							var = +10;
						}

						if (var > 0) 
						{
							// Steps are clamped to the list ends; for example marker 4 with var
							// +10 gives -6, which is clamped to 0.
							if (marker > 0)
							{
								marker -= var;
								if (marker < 0) marker = 0;
								changed = true;
							}
						}
						else if (var < 0)
						{
							if (marker < replayCount - 1)
							{
								marker-= var;
								if (marker > replayCount - 1) marker = (replayCount - 1);
								changed = true;
							}
						}
					}
					break;
				}
			}
			
			if (changed)
			{
				sb.Clear();
				switch(state)
				{
					case State.LoadReplayList:
					{
						sb.Append("Loading Replay List...");
						break;
					}
					
					case State.PickReplay:
					{
						sb.Append(marker + 1);
						sb.Append('/');
						sb.Append(replayCount);
						sb.AppendLine();
						sb.AppendLine();
						// Shows a 25-row window centred on the marker where possible: with 100
						// replays and marker 95, start is 83 and is pulled back to 75, so rows 75
						// to 99 fill the window; with fewer than 25 replays, start drops to 0.
						int start = marker - 12; if (start > (replayCount-25)) start = (replayCount-25); if (start < 0) start = 0;
						for (int i = 0; i < 25; i++)
						{
							int j = start + i;
							if (j >= replayCount) continue;
							if (j >= replayNames.Count) continue;
							sb.Append(marker == j ? " --> " : "     ");
							sb.Append(replayNames[j]);
							sb.AppendLine();
						}

						if (replayCount <= 0)
						{
							this.view.gameObject.SetActive(false);
						}
						else
						{
							// Entries whose name starts with ERROR get no view, and neither does a
							// marker beyond the name list.
							if (marker < replayNames.Count && !replayNames[marker].StartsWith("ERROR"))
							{
								this.view.gameObject.SetActive(true);
								this.view.VisualizeReplay(replayHeaders[marker], this.gmd);
							}
							else
							{
								this.view.gameObject.SetActive(false);
							}
						}
						break;
					}
				}
				setupText.text = sb.ToString();
				changed = false;
			}
		}

		/// <summary>
		/// Loads the highlighted replay into the shared GameReplay.replayData; playback starts only
		/// if loading reports success.
		/// </summary>
		void PlayReplay()
		{
			if (ReplayFiles.LoadReplay(marker, GameReplay.replayData))
			{
				PlayReplayData();
			}
		}
		
		/// <summary>
		/// Builds the runner's setup from GameReplay.replayData, which must already hold a loaded
		/// replay. The stage and each active player's character and skin are looked up by id in
		/// gmd; if any lookup fails the method returns without starting a run, with the setup menu
		/// already hidden.
		/// </summary>
		public void PlayReplayData()
		{
			this.setupmenu.SetActive(false);

			GameSetup Setup = runner.Setup;

			GameModeSetup.ModeConfig modeCfg = GameReplay.replayData.modeCfg;
			GameModeSetup.ItemConfig itemCfg = GameReplay.replayData.itemCfg;

			Setup.SetStageCount(1);
			{
				GameSetup.StageSetting stage;
				if (Setup.TryGetStage(0, out stage)) 
				{
					string stageID = GameReplay.replayData.stage.StageID;
					StageMetaData sd = null;
					for(int i=0;i<gmd.stageMetas.Length;i++)
					{
						if (gmd.stageMetas[i].id == stageID)
						{
							sd = gmd.stageMetas[i];
							break;
						}
					}
					if (sd == null)
					{
						return;
					}
					stage.active = true;
					stage.agentId = sd.id;
					stage.skinId = string.Empty;
					stage.ReadSettings(sd);
					
					GameMusicSystem music;
					if (GameMusicSystem.TryGetInstance(out music))
					{
						music.StartMusic(sd.musicIdDefault);
					}
				}
			}

			// All four slots are configured, but only active slots get a character, skin, color
			// and controller.
			Setup.SetPlayerCount(4);
			for (int i = 0; i < 4; i++)
			{
				GameSetup.PlayerSetting player;
				if (Setup.TryGetPlayer(i, out player))
				{
					ReplayData.PlayerSetup data = GameReplay.replayData.players[i];
					
					player.active = data.active;

					if (data.active)
					{
						string characterId = data.CharacterID;
						string skinID = data.SkinID;
						
						CharacterMetaData cd = null;
						CharacterMetaData.CharacterSkinMetaData skin = null;
						for(int j=0;j<gmd.characterMetas.Length; j++)
						{
							if (gmd.characterMetas[j].id == characterId)
							{
								cd = gmd.characterMetas[j];
								for(int k=0;k<cd.skins.Length;k++)
								{
									if (cd.skins[k].id == skinID)
									{
										skin = cd.skins[k];
										break;
									}
								}
								break;
							}
						}

						if (cd == null || skin == null)
						{
							return;
						}
						
						player.agentId = characterId;
						player.skinId = skinID;
						player.colorIndex = data.color;

						this.controllers[i].Prepare(i);
						player.controller = this.controllers[i];

						// With teams on and friendly fire, each player's attack and defend team is
						// its own slot index while onTeam keeps the team id; without friendly fire
						// both use the team id. Without teams, all three use the slot index.
						if (modeCfg.teams)
						{
							player.onTeam = data.team;
							if (modeCfg.friendlyFire)
							{
								player.attackteam = i;
								player.defendteam = i;
							}
							else 
							{
								player.attackteam = data.team;
								player.defendteam = data.team;
							}
						}
						else
						{
							player.onTeam = i;
							player.attackteam = i;
							player.defendteam = i;
						}
					}
				}
			}

			// The recorded random seed and the mode and item configuration are applied before
			// SetupRunner, so the runner is built from the replay's settings; StartRun then calls
			// back GameStart and GameEnd.
			runner.randomseed = GameReplay.replayData.randomseed;
			this.modesetup.modeCfg = modeCfg;
			this.modesetup.itemCfg = itemCfg;
			this.modesetup.SetupRunner(runner);
			this.runner.StartRun(GameStart, GameEnd, false);
			state = State.Running;
		}

		void GameStart()
		{
			for (int i = 0; i < spawnUI.Length; i++)
			{
				runner.AddUI(spawnUI[i]);
			}
		}

		/// <summary>
		/// Replaces the in-game UI with the end-of-game UI and schedules the return to the menu.
		/// </summary>
		void GameEnd()
		{
			runner.ClearUI();
			runner.AddUI(spawnGameEndUI);
			StartCoroutine(EndGameRoutine());
		}

		/// <summary>
		/// After two seconds, clears stale menu input and the runner, then sets the state so the
		/// next Update rescans the replay list and redraws the menu.
		/// </summary>
		IEnumerator EndGameRoutine()
		{
			yield return new WaitForSeconds(2);
			setupinput.ClearFrames();
			runner.ClearRunner();
			state = State.LoadReplayList;
			setupmenu.SetActive(true);
			changed = true;
		}
		
		
	}
}
