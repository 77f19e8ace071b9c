/*
 * Battle menu in which MenuOpen binds each button to a mode. DoStart writes a default mode config
 * with that mode into the game start script's mode setup, records which character select flow to
 * use and requests the charselect screen. Sports also turns on teams with a time-or-score end,
 * training uses Endless mode, and the tutorial skips character select entirely.
 */
using UnityEngine;

namespace Melvorio
{
    public class BattleMenuScreen : MenuUpdatable
	{
		[SerializeField]
		private MenuActionFunc _startStock;
		[SerializeField]
		private MenuActionFunc _startTimed;
		[SerializeField]
		private MenuActionFunc _startSports;
		[SerializeField]
		private MenuActionFunc _startTraining;
		[SerializeField]
		private MenuActionFunc _startTutorial;

		private MenuSystem currSys;

		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
		{
			currSys = sys;

			_startStock.Func = (_) => DoStartBattle(GameModeSetup.Mode.Stock);
			_startTimed.Func = (_) => DoStartBattle(GameModeSetup.Mode.Timed);
			_startSports.Func = (_) => DoStartBattle(GameModeSetup.Mode.Sports);
			_startTraining.Func = (_) => DoStartTraining();
			_startTutorial.Func = (_) => DoStartTutorial();
		}

		/// <summary>
		/// Each call replaces the whole mode config with the defaults plus the chosen mode, so
		/// settings from one mode are not carried into another.
		/// </summary>
		private void DoStart(GameModeSetup.Mode mode, CharacterSelectScreen.Mode charSelMode)
		{
			var cfg = GameModeSetup.ModeConfig.Default;
			cfg.mode = mode;
			if (mode == GameModeSetup.Mode.Sports)
			{
				cfg.teams = true;
				cfg.sportsEndCondition = GameModeSports.EndCondition.TimeOrScore;
			}

			currSys.sharedState.retrieveGameStartScript().modesetup.modeCfg = cfg;
			currSys.sharedState.StoreCharacterSelectMode(charSelMode);

			currSys.RequestSwitchScreen("charselect");
		}

		private void DoStartBattle(GameModeSetup.Mode mode)
		{
			DoStart(mode, CharacterSelectScreen.Mode.LocalBattle);
		}

		private void DoStartTraining()
		{
			DoStart(GameModeSetup.Mode.Endless, CharacterSelectScreen.Mode.Training);
		}

		private void DoStartTutorial()
		{
			currSys.RequestSwitchScreen("newtutorial");
		}
	}
}
