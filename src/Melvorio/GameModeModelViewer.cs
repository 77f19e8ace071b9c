/*
 * Sets up a two-character viewing session: it creates its UI once, prepares the stage, spawns a
 * main agent and a helper agent, then hands the UI the moveset data, both agents and the game
 * camera. Each frame it advances the frame counter and steps the UI, and cleanup destroys the UI
 * object. Both spawned agents are built from player slot 0's settings, so they share the same
 * character and skin choice.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio
{
	public class GameModeModelViewer : GameMode
	{
		/// <summary>
		/// Filled from the first agent's CPU component inside preparePlayers, before it is passed
		/// to the UI.
		/// </summary>
		private MVMovesetData moveset;

		public ModelViewerUI _uiPrefab;

		/// <summary>
		/// Created on the first StartMode only, so a later start reuses the same UI.
		/// </summary>
		private ModelViewerUI ui;

		private Transform gameCam;

		public override GameModeSetup.Mode ModeType => GameModeSetup.Mode.ModelViewer;

		public override bool AllowControl => true;

		public override bool AllowPause => true;

		public override void StartMode(GameRunner gr, GameInstance game)
		{
			if (ui == null)
			{
				ui = UnityEngine.Object.Instantiate(_uiPrefab);
			}
			stage = PrepareStageStandard(gr, game);
			// Order matters: preparePlayers needs the UI to exist because it wires the agents to
			// the UI's controllers, and it fills moveset, which is read on the next lines.
			playerAgents = preparePlayers(gr, game);
			gameCam = gr.SpawnedGame.camerasystem.CameraTransform;
			ui.Initialize(moveset, playerAgents[0], playerAgents[1], gameCam);
			frameTimer = 0;
		}

		public override void DestroyCleanUp()
		{
			UnityEngine.Object.Destroy(ui.gameObject);
			base.DestroyCleanUp();
		}

		private GameAgent[] preparePlayers(GameRunner gr, GameInstance game)
		{
			List<GameAgent> list = new List<GameAgent>();
			_ = gr.Setup.PlayerCount;
			// The first agent goes to the first of two free-for-all spawn points, with team 0 on
			// all three team fields, and is driven by the UI's main controller.
			if (gr.Setup.TryGetPlayer(0, out var setting) && AgentLoading.TryGetAgent(setting.agentId, out var spawnFrom))
			{
				Vector2 fFASpawnPoint = game.stage.GetFFASpawnPoint(2, 0);
				GameObject gameObject = UnityEngine.Object.Instantiate(spawnFrom.gameObject, game.transform);
				gameObject.transform.position = fFASpawnPoint;
				GameAgent component = gameObject.GetComponent<GameAgent>();
				if (component != null)
				{
					// When the agent has bones, the root is reset to the origin and the position
					// bone is placed at the spawn point instead.
					if (component.TryGetBones(out var bones))
					{
						gameObject.transform.position = Vector3.zero;
						bones.posBone.position = fFASpawnPoint;
					}
					component.playerIndex = 0;
					component.gameteam = 0;
					component.attackteam = 0;
					component.defendteam = 0;
					if (component.TryGetControls(out var controls))
					{
						controls.controller = ui.MainController;
					}
					// The copy takes its prefab's game UID before joining the game context and
					// initiating.
					component.SetGameUID(spawnFrom.GameUID);
					component.AssignContext(game);
					component.Initiate();
					// A skin is applied only when the skin id is not blank, the agent supports
					// skins and the id resolves to a loaded skin.
					if (!string.IsNullOrWhiteSpace(setting.skinId) && component.TryGetSkins(out var skins) && LoadedSkin.TryGetLoadedSkin(setting.skinId, out var loadedSkin))
					{
						skins.ApplySkin(loadedSkin.skin, setting.colorIndex);
					}
					if (component.TryGetCPU(out var cpu))
					{
						moveset = cpu.modelViewerData;
					}
					if (component.TryGetStateMachine(out var stateMachine))
					{
						// Cancels straight into the entrance state so the agent starts from it.
						stateMachine.CancelToState(stateMachine.GetStateId("entrance"));
					}
					component.lagState.AddLag(1f);
					list.Add(component);
				}
				else
				{
					// A prefab without a GameAgent is destroyed and logged, and adds nothing to
					// the returned array.
					UnityEngine.Object.Destroy(gameObject);
					Debug.LogError("No player loaded! id: " + setting.agentId);
				}
			}
			// The second agent uses the same slot 0 settings, spawn point index 1 and team 1
			// everywhere, and is driven by the UI's helper controller.
			if (gr.Setup.TryGetPlayer(0, out var setting2) && AgentLoading.TryGetAgent(setting2.agentId, out var spawnFrom2))
			{
				Vector2 fFASpawnPoint2 = game.stage.GetFFASpawnPoint(2, 1);
				GameObject gameObject2 = UnityEngine.Object.Instantiate(spawnFrom2.gameObject, game.transform);
				gameObject2.transform.position = fFASpawnPoint2;
				GameAgent component2 = gameObject2.GetComponent<GameAgent>();
				if (component2 != null)
				{
					if (component2.TryGetBones(out var bones2))
					{
						gameObject2.transform.position = Vector3.zero;
						bones2.posBone.position = fFASpawnPoint2;
					}
					component2.playerIndex = 1;
					component2.gameteam = 1;
					component2.attackteam = 1;
					component2.defendteam = 1;
					if (component2.TryGetControls(out var controls2))
					{
						controls2.controller = ui.HelperController;
					}
					component2.SetGameUID(spawnFrom2.GameUID);
					component2.AssignContext(game);
					component2.Initiate();
					if (!string.IsNullOrWhiteSpace(setting2.skinId) && component2.TryGetSkins(out var skins2) && LoadedSkin.TryGetLoadedSkin(setting2.skinId, out var loadedSkin2))
					{
						skins2.ApplySkin(loadedSkin2.skin, setting2.colorIndex);
					}
					if (component2.TryGetStateMachine(out var stateMachine2))
					{
						stateMachine2.CancelToState(stateMachine2.GetStateId("entrance"));
					}
					// The camera info component is removed from the helper only.
					if (component2.TryGetCameraInfo(out var cameraInfo))
					{
						UnityEngine.Object.Destroy(cameraInfo);
					}
					component2.lagState.AddLag(1f);
					list.Add(component2);
				}
				else
				{
					UnityEngine.Object.Destroy(gameObject2);
					Debug.LogError("No player loaded! id: " + setting2.agentId);
				}
			}
			// Holds zero, one or two agents, depending on which spawns succeeded.
			return list.ToArray();
		}

		public override void UpdateMode(GameRunner gr, GameInstance game)
		{
			frameTimer++;
			if (ui != null)
			{
				ui.Next();
			}
		}
	}
}
