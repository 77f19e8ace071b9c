/*
 * Standard stock match. Every player's stock count is set to stocks before the base start. Each
 * frame it then counts down the start delay, updates the number of teams still alive through the
 * stock respawn check and advances the frame counter. It can be timed, with the clock derived from
 * the frames remaining, and the match ends when time runs out or when one team or fewer remains.
 */
using UnityEngine;

namespace Melvorio
{
	public class GameModeStocks : GameMode
	{
		public bool timed;

		public int playForTimeFrames = 21600;

		public int stocks = 3;

		/// <summary>
		/// 99 keeps Done from ending the match before the first stock check runs, including during
		/// the start delay.
		/// </summary>
		private int lastFrameTeamsAlive = 99;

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
			game.stockindex.SetAllStocks(stocks);
			base.StartMode(gr, game);
		}

		public override void UpdateMode(GameRunner gr, GameInstance game)
		{
			if (startTimer > 0)
			{
				startTimer--;
				return;
			}
			lastFrameTeamsAlive = CheckRespawnsStock();
			frameTimer++;
			// Capping at the limit keeps the remaining time at zero rather than negative once the
			// clock expires.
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
