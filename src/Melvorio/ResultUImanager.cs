/*
 * Fills the results screen after a match. MenuOpen builds GameResults from the runner and picks
 * the online or local navigation bar. For online games it fills the player information panel and
 * refreshes it when the name and rank arrive. It tallies sports or team placement counts into
 * static fields, then fills one placement container per active player and hides the rest. Audio,
 * animation and one step of the results runner follow. TogglePlayerReady and AreAllPlayersReady
 * rely on the gameResults and containers that MenuOpen prepared.
 */
using System;

using SlapNetwork;

using Quatevik.Async;

using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;

using Random = UnityEngine.Random;
using TMP = TMPro;

namespace Melvorio
{
	public class ResultUImanager : MenuUpdatable
	{
		[Header("General")]
		[SerializeField]
		PlayerInformation _playerInformation;
		[SerializeField]
		PlacementUIContainer[] containers;
		[SerializeField]
		MenuInputFlow menuInputFlow; 
		[SerializeField] 
		MenuScreen menuScreen;
		
		[Header("ColorAssets")]
		[SerializeField]
		UIColorsData uicolors;
		[SerializeField]
		Sprite[] placementAsset;
		[SerializeField]
		Sprite[] playerAsset;
		[SerializeField]
		Sprite[] playerNameAsset;
		
		[Header("NavigationBar")]
		[SerializeField]
		GameObject _navBar;
		[SerializeField]
		GameObject _onlineNavBar;
		[SerializeField]
		GameObject _onlineLobbiesPrompt;
		[SerializeField]
		GameObject _onlineManagePlayer;
	
		[Header("Results Audio")]
		[SerializeField]
		ResultsAudioManager resultsAudioManager;
		[SerializeField]
		GameResultsAnimationHandler resultsAnimationHandler;
		
        MenuSystem   menuSys;
		OnlineMenuContent.OnlineData _currData;

        public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState)
        {
	        menuSys = sys;
			
			var runner = sharedState.runner;
	        metadata = sharedState.gameStartScript.gmd;
	        ControllerDisconnectPopup.DestroyPopup(menuSys);

			game = runner.ResultsCalcGame();
			gameResults = new GameResults(runner, game, sharedState.gameStartScript.modesetup.modeCfg, runner.IsOnline, false, false, 0, null);
			teams = sharedState.gameStartScript.modesetup.modeCfg.teams;
			sports = game.sports.sportsMode;
			
			if (runner.IsOnline)
			{
				_navBar.SetActive(false);
				_onlineNavBar.SetActive(true);
				_playerInformation.gameObject.SetActive(true);
				
				_currData = sharedState.GetData("onlinedata") as OnlineMenuContent.OnlineData;
				
				if(_currData != null && _currData.client != null && _currData.client.User != null)
				{
					string name = "";
					long rank = 0;
					
					// draw stays true only if no active local online player is found; win takes
					// the place-1 check of the last such player found.
					bool win = false;
					bool draw = true;
					for(int i = 0; i < gameResults.players.Length; i++)
					{
						 GameSetup.PlayerSetting setting;
						 // Index i is used both as the setup slot and as the gameResults.players
						 // index.
						 if(sharedState.runner.Setup.TryGetPlayer(i, out setting) && setting.active && setting.extData.OnlineData.Local)
						 {
							 win = gameResults.players[i].place == 1;
							 draw = false;
						 }
					}
					_playerInformation.SetPlayerInformation(OptionsSystem.Instance.Profile.SpriteId,name ,rank ,runner.IsOnlineCompetetiveMatch , true, win, draw);
					// Both values are filled by callbacks; each callback refreshes the panel once
					// its value arrives, so it starts with the empty name or rank 0 until then.
					_currData.client.User.GetUsername().Then(_name => {
						name = _name;
						_playerInformation.SetPlayerInformation(OptionsSystem.Instance.Profile.SpriteId,name ,rank ,runner.IsOnlineCompetetiveMatch , true, win, draw);
					});
					_currData.GetRankings().Then(rankings => {
						rank = rankings.OwnScore;
						_playerInformation.SetPlayerInformation(OptionsSystem.Instance.Profile.SpriteId,name ,rank ,runner.IsOnlineCompetetiveMatch , true, win, draw);
					});
					if (menuScreen != null) {
						// Slot 0's action is copied into slot 2 before slot 0 is switched to
						// Inform; the copy must come first because it reads slot 0.
						menuScreen.standardActions[2].action = menuScreen.standardActions[0].action;
						menuScreen.standardActions[0].act = MenuScreen.StandardMenuAction.MenuAction.Inform;
						
						// Players who came from quickplay get a different lobby prompt title.
						if(sys.sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.QuickplayLobby || sys.sharedState.LastSelectedOnlineMenuOption == MenuSharedState.OnlineMenuOption.Quickplay)
						{
							_onlineLobbiesPrompt.GetComponentInChildren<TMP.TMP_Text>().text = Localization.online_menu_title2;
						}
					}
				}
			}
			else
			{
				_navBar.SetActive(true);
				_onlineNavBar.SetActive(false);
				_playerInformation.gameObject.SetActive(false);
			}
	        
		    if (sports) {
			    // Team 0 wins on a higher left score and team 1 on a higher right score, and a tie
			    // gives -1. For example, 3 to 3 gives -1, so no player's team matches and
			    // sportsWinnerAmount stays 0.
			    sportsWinnerTeam = game.sports.leftHandScore > game.sports.rightHandScore ? 0 : game.sports.leftHandScore < game.sports.rightHandScore ? 1 : -1;
			    sportsWinnerAmount = 0;
				sportsWinnerCount = 1;
				sportsLoserCount = 1;
				
				// get some numbers
				foreach (var player in gameResults.players) {
					if (player.active && player.team == sportsWinnerTeam) {
						sportsWinnerAmount++;
					}
				}
			} else if(teams){
				// Counts active players at places 1, 2 and 4; place 3 is not counted.
				teamsFirstAmount = 0;
			    teamsSecondAmount = 0;
				teamsFourthAmount = 0;
				teamsFirstCount = 1;
				teamsSecondCount = 1;
				teamsThirdCount = 1;
				
				// get some numbers
				foreach (var player in gameResults.players) {
					if (player.active) {
						if (player.place == 1) {
							teamsFirstAmount++;
						} else if (player.place == 2) {
							teamsSecondAmount++;
						} else if (player.place == 4) {
							teamsFourthAmount++;
						}
					}
				}
			}
	        
	        int playersCount = sharedState.runner.Setup.PlayerCount;
	        // idx moves forward for every setup slot, active or not, so it indexes
	        // gameResults.players, the stats and the asset arrays by slot.
	        int idx = 0;
	        int containers_used = 0;

	        sharedState.runner.Setup.ForEachPlayer((GameSetup.PlayerSetting ps) =>
	        {

	            if (ps.active) {
		            CharacterMetaData characterData = metadata.GetCharacterById(ps.agentId);

		            // The container is chosen by present_place, while containers_used counts
		            // active players. Hiding therefore starts at that count, and it only covers
		            // the unfilled containers when the active players' present_place values run
		            // from 0 up to the count minus one.
		            PlacementUIContainer container = containers[gameResults.players[idx].present_place];

		            int next_container_idx = containers_used;
		            containers_used = next_container_idx+1;

		            // do we have a name ?
		            string player_name = ps.extData?.Name;
		            // Unnamed players get a 1-based label: slot idx 2 becomes the CPU or player
		            // text followed by " 3".
		            if(string.IsNullOrWhiteSpace(player_name)) {
		                if(ps.controller != null && ps.controller.type == GameController.ctrlType.CPU) {
		                    player_name = Localization.GetText("menu_cpu") + " " + (idx+1);
		                } else {
		                    player_name = Localization.GetText("menu_player") + " " + (idx+1);
		                }
		            }

		        	GameStats.PlayerStats player;
		        	// A player without stats leaves their container unapplied, but it still counts
		        	// in containers_used.
		        	if(game.stats.TryGetPlayerStats(idx, out player)) {
						bool isCpu = ps.controller.type == GameController.ctrlType.CPU;
						var mode = sharedState.gameStartScript.modesetup.modeCfg.mode;

						Sprite defenseImage = null;
						Sprite playerImage = null;
						Sprite playerNameImage = null;
				        // In team mode the sprite set comes from the slot colour: the colours of
				        // slots (0,0), (1,1), (2,2) and (3,3) map to asset indices 0, 3, 2 and 1.
				        // Any other colour leaves all three sprites null.
				        if (teams) {
					        var col = uicolors.GetSlotColor (idx, ps.defendteam, teams);
					        if (col == uicolors.GetSlotColor(0,0,teams))
					        {
						        defenseImage = placementAsset[0];
						        playerImage = playerAsset[0];
						        playerNameImage = playerNameAsset[0];
					        }
					        else if (col == uicolors.GetSlotColor(1,1,teams)) 
					        {
						        defenseImage = placementAsset[3];
						        playerImage = playerAsset[3];
						        playerNameImage = playerNameAsset[3];
					        }
					        else if (col == uicolors.GetSlotColor(2,2,teams))
					        {
						        defenseImage = placementAsset[2];
						        playerImage = playerAsset[2];
						        playerNameImage = playerNameAsset[2];
					        }
					        else if (col == uicolors.GetSlotColor(3,3,teams))                 
					        {
						        defenseImage = placementAsset[1];
						        playerImage = playerAsset[1];
						        playerNameImage = playerNameAsset[1];
					        }
				        }
				        else
				        {
					        defenseImage = placementAsset[idx];
					        playerImage = playerAsset[idx];
					        playerNameImage = playerNameAsset[idx];
				        }
				        container.Apply(characterData, player, gameResults.players[idx].place, player_name, idx + 1, isCpu, mode, defenseImage, playerImage, playerNameImage, runner.IsOnline);
					}
				}
				idx++;
	        });
	        for(int i = containers_used; i < containers.Length; i++) {
	            containers[i].Hide();
	        }
			
			resultsAudioManager.OnResultsLoaded(gameResults, runner);

			if (resultsAnimationHandler != null) {
				resultsAnimationHandler.ShowResultsAnimation(gameResults, runner);
			}
			
			// Advances the results by 1, the same per-frame amount that ResultsMenuUpdate passes
			// at 60 frames per second.
			sharedState.resultsrunner.UpdateResults(1);
		}

		public void TogglePlayerReady(int player)
		{
			// The player's slot is mapped through present_place to the container that shows that
			// player.
			containers[gameResults.players[player].present_place].TogglePlayerReady();
		}
		/// <summary>
		/// Only online results check readiness: any visible non-CPU container that is not ready
		/// gives false and marks the CPU containers not ready. Offline results always mark the CPUs
		/// ready and return true.
		/// </summary>
		public bool AreAllPlayersReady() {
			if (gameResults.online)
			{
				foreach (var go in containers) {
					if (!go.IsCPU && !go.Ready && go.gameObject.activeSelf) {
						ToggleAllCPUReady(false);
						return false;
					}
				}
			}		
			ToggleAllCPUReady(true);
			return true;
		}

		public void ToggleAllCPUReady(bool ready) {
			foreach (var go in containers) {
				if (go.IsCPU) {
					go.ToggleCPU(ready);
				}
			}
		}

		// ----------
		static GameInstance game;
		
		/// <summary>
		/// These fields are static, so they are shared between instances and keep their values from
		/// earlier opens; each branch above resets only its own group.
		/// </summary>
		static bool teams;
		static bool sports;
		static int sportsWinnerTeam;
		static int sportsWinnerAmount;
		static int sportsWinnerCount;
		static int sportsLoserCount;
		static int teamsFirstAmount;
		static int teamsSecondAmount;
		static int teamsFourthAmount;
		static int teamsFirstCount;
		static int teamsSecondCount;
		static int teamsThirdCount;

		GameMetaData metadata;
		GameResults gameResults;
	}
}
