/*
 * Time-limited match with no other end condition: the clock always counts down from
 * playForTimeFrames, the counter is capped there each frame, and the match ends at exactly that
 * frame count.
 */
using UnityEngine;

namespace Melvorio
{
	public class GameModeTimed : GameMode
	{
		public int playForTimeFrames;

		public override GameModeSetup.Mode ModeType => GameModeSetup.Mode.Timed;

		public override bool IsTimed => true;

		public override int timerMinutes => (playForTimeFrames - frameTimer) / 3600;

		public override int timerSeconds => (playForTimeFrames - frameTimer) % 3600 / 60;

		public override int timerFrames => (playForTimeFrames - frameTimer) % 60;

		public override float timeSecondsLeftExact => (playForTimeFrames - frameTimer) * GameRules.frame;

		public override void StartMode(GameRunner gr, GameInstance game)
		{
			base.StartMode(gr, game);
		}

		public override void UpdateMode(GameRunner gr, GameInstance game)
		{
			base.UpdateMode(gr, game);
			if (frameTimer > playForTimeFrames)
			{
				frameTimer = playForTimeFrames;
			}
		}

		public override bool Done(GameRunner gr, GameInstance game)
		{
			// Equality only works because UpdateMode caps frameTimer at playForTimeFrames; without
			// the cap the counter could step past the limit and never match it.
			return frameTimer == playForTimeFrames;
		}
	}
}
