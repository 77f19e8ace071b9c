/*
 * Shows the arcade results from the last arcade record: character, continues, difficulty, time and
 * a medal. Each open clears earlier lists and reward objects. It then gathers the unlockables from
 * five lists and spawns up to four reward widgets for items whose unlock keys were all just
 * unlocked. Results audio and animation follow. The character-select action clears the runner and
 * returns to the arcade screen.
 */
using System;
using System.Collections.Generic;

using SlapNetwork;

using Quatevik.Async;

using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

using Random = UnityEngine.Random;

namespace Melvorio
{
	public class ResultsArcadeUIManager : MenuUpdatable
	{
		[SerializeField]
		MenuActionFunc      _onCharacterSelect;
		[SerializeField]
		MenuTextContent characterText;
		[SerializeField]
		MenuTextContent continuesText;
		[SerializeField]
		MenuTextContent difficultyText;
		[SerializeField]
		MenuTextContent timeText;
		[SerializeField]
		Image medalImage;
		[SerializeField]
		ArcadeDifficultySettings arcadeDifficultySettings;

		[SerializeField]
		ArcadeReward arcadeRewardPrefab;
		[SerializeField]
		Transform arcadeRewardsParent;

		[SerializeField] 
		Unlocks.ShopItemList allBadgeUnlocks;
		[SerializeField] 
		Unlocks.ShopItemList allRenderUnlocks;
		[SerializeField] 
		Unlocks.ShopItemList allShopItems;
		[SerializeField] 
		Unlocks.ShopItemList allSnapshotUnlocks;
		[SerializeField] 
		Unlocks.ShopItemList allMusicUnlocks;
		
		List<Unlocks.ShopItem> allUnlockablesList = new List<Unlocks.ShopItem>();
		List<Unlocks.ShopItem> justUnlockedUnlockablesList = new List<Unlocks.ShopItem>();
		List<ArcadeReward> arcadeRewardsList = new List<ArcadeReward>();
		
		[SerializeField] GameObject _currentScreen;
		
		[Header("Results Audio")]
		[SerializeField]
		ResultsAudioManager resultsAudioManager;
		[SerializeField]
		GameResultsAnimationHandler resultsAnimationHandler;
		
		MenuSystem currSys;

		void ReEnterArcade(object s)
		{
            // The menu background is shown and the results are hidden before the runner is cleared
            // and the switch back to "arcade" is requested.
            GameStartScript gameStartScript = currSys.sharedState.retrieveGameStartScript();
			gameStartScript.menuBG.SetActive(true);
   	        gameStartScript.results.HideResults();
			_currentScreen.SetActive(false);
			gameStartScript.runner.ClearRunner();
            currSys.RequestSwitchScreen("arcade", null, true, true);
		}

		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
		{
			currSys = sys;

			_onCharacterSelect.Func = ReEnterArcade;

			Melvorio.ArcadeRecords.Record record = Melvorio.ArcadeRecords.Instance.lastRecord;
			
			ControllerDisconnectPopup.DestroyPopup(currSys);
			
			characterText.SetString(Localization.GetText(record.character.locName));
			continuesText.SetString(Localization.menu_arcade_tries + ": " + record.continues);
			
			// record.difficulty is used as an index into the difficulties array.
			difficultyText.SetString(Localization.menu_arcade_difficulty_title + ": " + Localization.GetText(arcadeDifficultySettings.difficulties[record.difficulty].locName));
			timeText.SetString(TextUtility.ReplaceStringParameterValues (
				Localization.GetText ("menu_arcade_time"),
				TextUtility.FormatTimer (record.seconds, false), "", ""));
			
			// The medal depends on both difficulty and continues; SetNativeSize then resizes the
			// image to the new sprite.
			medalImage.sprite = arcadeDifficultySettings.GetMedalSprite(record.difficulty, record.continues);
			medalImage.SetNativeSize();
			
			// Lists and reward objects from an earlier open are cleared before rebuilding.
			allUnlockablesList.Clear();
			justUnlockedUnlockablesList.Clear();
			foreach (ArcadeReward oldReward in arcadeRewardsList) {
				if (oldReward != null) {
					Destroy(oldReward.gameObject);
				}
			}
			arcadeRewardsList.Clear();
			SetupAllUnlockablesList();
			SetupArcadeRewards();
			var runner = sharedState.runner;
			var gameStartScript = sharedState.gameStartScript;
			var game = runner.ResultsCalcGame();
			var gameResults = new GameResults(runner, game, sharedState.gameStartScript.modesetup.modeCfg, runner.IsOnline, false, false, 0, null);
			resultsAudioManager.OnResultsLoaded(gameResults, runner);

			if (resultsAnimationHandler != null) {
				resultsAnimationHandler.ShowResultsAnimation(gameResults, runner);
			}
		}

		/// <summary>
		/// The order here (music, badges, renders, shop items, snapshots) decides which items fill
		/// the four reward slots first.
		/// </summary>
		void SetupAllUnlockablesList() {
			foreach(Unlocks.ShopItem item in allMusicUnlocks.GetItems()) {
				allUnlockablesList.Add(item);
			}
			foreach (Unlocks.ShopItem item in allBadgeUnlocks.GetItems()) {
				allUnlockablesList.Add(item);
			}
			foreach (Unlocks.ShopItem item in allRenderUnlocks.GetItems()) {
				allUnlockablesList.Add(item);
			}
			foreach (Unlocks.ShopItem item in allShopItems.GetItems()) {
				allUnlockablesList.Add(item);
			}
			foreach (Unlocks.ShopItem item in allSnapshotUnlocks.GetItems()) {
				allUnlockablesList.Add(item);
			}
		}
		
		// Arcade unlockables
		void SetupArcadeRewards() {
			SetupJustUnlockedUnlockablesList();
			
			foreach (Unlocks.ShopItem item in justUnlockedUnlockablesList) {
				ArcadeReward reward = Instantiate(arcadeRewardPrefab, arcadeRewardsParent, false);
				// The world position is reset after parenting.
				reward.transform.position = Vector3.zero;
				
				reward.Initialize(item);
				arcadeRewardsList.Add(reward);

				// Stops after the fourth widget: with 6 matching items, only the first 4 are
				// shown.
				if (arcadeRewardsList.Count >= 4) {
					break;
				}
			}
		}
		
		void SetupJustUnlockedUnlockablesList() {
			foreach (Unlocks.ShopItem item in allUnlockablesList) {
				bool unlockItem = true;

				// An item is kept only if every one of its keys is in the just-unlocked list; an
				// item with no keys is kept, because unlockItem starts true.
				foreach (string unlockKey in item.GetUnlockKeys()) {
					if (!Unlocks.LocalUnlocks.JustUnlockedList.ContainsKey(unlockKey)) {
						unlockItem = false;
					}
				}
				
				if (unlockItem) {
					justUnlockedUnlockablesList.Add(item);
				}
			}
		}
	}
}
