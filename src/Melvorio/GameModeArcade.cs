/*
 * Stock match that stays frozen until dialogueFinished is set, then counts down a start delay and
 * runs the stock respawn check each frame. When timed, the frame counter is capped at
 * playForTimeFrames and the frames remaining drive the on-screen clock. The match ends on time-out
 * or once at most one team remains.
 */
using UnityEngine;

namespace Melvorio
{
	public class GameModeArcade : GameMode
	{
		public bool dialogueFinished;

		public bool timed;

		/// <summary>
		/// 21600 frames is 6 minutes, using the 3600-frames-per-minute split in the clock
		/// properties.
		/// </summary>
		public int playForTimeFrames = 21600;

		/// <summary>
		/// Starting at 99 keeps Done false until CheckRespawnsStock has reported a real team count.
		/// </summary>
		private int lastFrameTeamsAlive = 99;

		public override bool AllowPause => dialogueFinished;

		public override GameModeSetup.Mode ModeType => GameModeSetup.Mode.Stock;

		public override bool IsTimed => timed;

		public override int timerMinutes
		{
			get
			{
				if (!timed)
				{
					return base.timerMinutes;
				}
				// Example: 21600 - 100 = 21500 frames left gives 5 minutes, 58 seconds and 20
				// frames.
				return (playForTimeFrames - frameTimer) / 3600;
			}
		}

		public override int timerSeconds
		{
			get
			{
				if (!timed)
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
				if (!timed)
				{
					return base.timerFrames;
				}
				return (playForTimeFrames - frameTimer) % 60;
			}
		}

		public override float timeSecondsLeftExact
		{
			get
			{
				if (!timed)
				{
					return 0f;
				}
				return (playForTimeFrames - frameTimer) * GameRules.frame;
			}
		}

		public override void StartMode(GameRunner gr, GameInstance game)
		{
			base.StartMode(gr, game);
		}

		public override void UpdateMode(GameRunner gr, GameInstance game)
		{
			if (!dialogueFinished)
			{
				return;
			}
			if (startTimer > 0)
			{
				startTimer--;
				return;
			}
			lastFrameTeamsAlive = CheckRespawnsStock();
			frameTimer++;
			if (timed && frameTimer > playForTimeFrames)
			{
				frameTimer = playForTimeFrames;
			}
		}

		public override bool Done(GameRunner gr, GameInstance game)
		{
			if (timed && frameTimer >= playForTimeFrames)
			{
				return true;
			}
			if (lastFrameTeamsAlive <= 1)
			{
				return true;
			}
			return false;
		}
	}
}
