/*
 * Stage browsing mode: it prepares the stage, finds the first human-controlled player among slots
 * 0 to 3, spawns one camera agent at the first of two spawn points bound to that controller, and
 * afterwards only counts frames.
 */
using UnityEngine;

namespace Melvorio
{
	public class GameModeStageViewer : GameMode
	{
		public GameAgent camAgent;

		public override GameModeSetup.Mode ModeType => GameModeSetup.Mode.StageViewer;

		public override bool AllowControl => true;

		public override void StartMode(GameRunner gr, GameInstance game)
		{
			stage = PrepareStageStandard(gr, game);
			Vector2 fFASpawnPoint = game.stage.GetFFASpawnPoint(2, 0);
			// Stays null when no slot has a controller that is neither CPU nor NONE, and the agent
			// then gets a null controller.
			GameController controller = null;
			for (int i = 0; i < 4; i++)
			{
				if (gr.Setup.TryGetPlayer(i, out var setting) && setting.controller != null && setting.controller.type != GameController.ctrlType.CPU && setting.controller.type != GameController.ctrlType.NONE)
				{
					controller = setting.controller;
					break;
				}
			}
			GameObject gameObject = Object.Instantiate(camAgent.gameObject, game.transform);
			gameObject.transform.position = fFASpawnPoint;
			GameAgent component = gameObject.GetComponent<GameAgent>();
			if (component != null)
			{
				// With bones, the root sits at the origin and the position bone carries the spawn
				// point.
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
					controls.controller = controller;
				}
				// The agent generates its own game UID here rather than copying one from a prefab.
				component.SetupGameUID();
				component.AssignContext(game);
				component.Initiate();
			}
			frameTimer = 0;
		}

		public override void UpdateMode(GameRunner gr, GameInstance game)
		{
			frameTimer++;
		}
	}
}
