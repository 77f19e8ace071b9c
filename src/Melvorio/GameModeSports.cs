/*
 * Ball-sport mode. After the base start, it spawns one ball agent of the selected kind at the
 * stage respawn point, remembers the ball by its order in the game context, and turns on the
 * stage's goal graphics. Each frame it caps the frame counter, and when the ball's live config
 * asks for a respawn it moves the ball back to the respawn point and resets its center. The end
 * condition chooses between time, score from either side, or whichever comes first.
 */
using System;
using UnityEngine;

namespace Melvorio
{
	public class GameModeSports : GameMode
	{
		public enum EndCondition
		{
			Timed,
			Score,
			TimeOrScore
		}

		public enum Ball
		{
			Soccer,
			Rugby,
			Basket,
			Dodge,
			Medicine
		}

		public EndCondition endGame;

		public Ball ball;

		public int playForTimeFrames;

		public int scoreLimit;

		/// <summary>
		/// Context insertion order of the spawned ball, used to look it up each frame; cleanup sets
		/// it to -1.
		/// </summary>
		private int spawnedBall;

		public override GameModeSetup.Mode ModeType => GameModeSetup.Mode.Sports;

		public override bool IsTimed => endGame != EndCondition.Score;

		public override int timerMinutes
		{
			get
			{
				if (endGame == EndCondition.Score)
				{
					return base.timerMinutes;
				}
				// Example: playForTimeFrames 7200 and frameTimer 1000 leave 6200 frames, shown as
				// 1 minute, 43 seconds and 20 frames.
				return (playForTimeFrames - frameTimer) / 3600;
			}
		}

		public override int timerSeconds
		{
			get
			{
				if (endGame == EndCondition.Score)
				{
					return base.timerSeconds;
				}
				return (playForTimeFrames - frameTimer) % 3600 / 60;
			}
		}

		public override int timerFrames
		{
			get
			{
				if (endGame == EndCondition.Score)
				{
					return base.timerFrames;
				}
				return (playForTimeFrames - frameTimer) % 60;
			}
		}

		/// <summary>
		/// Unlike the clock properties, this ignores endGame, so in Score mode it still reports the
		/// remaining frames at 1/60 second each.
		/// </summary>
		public override float timeSecondsLeftExact => (float)(playForTimeFrames - frameTimer) * 0.016666668f;

		public override void DestroyCleanUp()
		{
			base.DestroyCleanUp();
			spawnedBall = -1;
		}

		public override void StartMode(GameRunner gr, GameInstance game)
		{
			base.StartMode(gr, game);
			// The soccer ball stays the prefab when ball holds a value that matches no case.
			GameAgent spawnFrom = game.sports.soccerBall;
			switch (ball)
			{
			case Ball.Soccer:
				spawnFrom = game.sports.soccerBall;
				break;
			case Ball.Rugby:
				spawnFrom = game.sports.rugbyBall;
				break;
			case Ball.Basket:
				spawnFrom = game.sports.basketBall;
				break;
			case Ball.Dodge:
				spawnFrom = game.sports.dodgeBall;
				break;
			case Ball.Medicine:
				spawnFrom = game.sports.medicineBall;
				break;
			}
			Vector2 respawnPoint = game.stage.GetRespawnPoint();
			GameObject gameObject = UnityEngine.Object.Instantiate(spawnFrom.gameObject, game.transform);
			gameObject.transform.position = respawnPoint;
			GameAgent component = gameObject.GetComponent<GameAgent>();
			if (component != null)
			{
				if (component.TryGetBones(out var bones))
				{
					gameObject.transform.position = Vector3.zero;
					bones.posBone.position = respawnPoint;
				}
				// The ball gets attack and defend team -1 and no player index or game team.
				component.attackteam = -1;
				component.defendteam = -1;
				component.SetGameUID(spawnFrom.GameUID);
				component.AssignContext(game);
				component.Initiate();
				if (component.TryGetSports(out var sports))
				{
					sports.Spawn(respawnPoint);
				}
				spawnedBall = component.addedToContextOrder;
			}
			if (stage.TryGetSports(out var sports2))
			{
				sports2.ActivateGoalGraphics();
			}
		}

		public override void UpdateMode(GameRunner gr, GameInstance game)
		{
			base.UpdateMode(gr, game);
			// The cap keeps playForTimeFrames minus frameTimer at zero or above, so the clock
			// never shows negative time.
			if (frameTimer > playForTimeFrames)
			{
				frameTimer = playForTimeFrames;
			}
			// Nothing happens when no agent is found at spawnedBall or when it has no sports
			// component.
			if (game.GetAgentFromOrderAdded(spawnedBall, out var spawnedBall2) && spawnedBall2.TryGetSports(out var sports) && sports.liveconfig.respawnBall)
			{
				Vector2 respawnPoint = game.stage.GetRespawnPoint();
				sports.Spawn(respawnPoint);
				sports.ResetCenter();
			}
		}

		public override bool Done(GameRunner gr, GameInstance game)
		{
			switch (endGame)
			{
			case EndCondition.Timed:
				return frameTimer >= playForTimeFrames;
			case EndCondition.Score:
				// Score ends when either side reaches scoreLimit; with a limit of 5, scores of 3
				// and 5 end the match.
				if (game.sports.leftHandScore < scoreLimit)
				{
					return game.sports.rightHandScore >= scoreLimit;
				}
				return true;
			case EndCondition.TimeOrScore:
				// TimeOrScore ends on the same score rule, and also once frameTimer reaches
				// playForTimeFrames.
				if (frameTimer < playForTimeFrames && game.sports.leftHandScore < scoreLimit)
				{
					return game.sports.rightHandScore >= scoreLimit;
				}
				return true;
			default:
				return frameTimer >= playForTimeFrames;
			}
		}
	}
}
