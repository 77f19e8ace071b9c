/*
 * Runs the in-match HUD. Prepare stores the runner, game instance and spawned mode, caches four
 * reference slot colors and calls SetupUI, which shows the timer and sports widgets for the mode
 * and sets up one player slot per active setting. UpdateUI runs repeatedly: it redoes setup if the
 * mode was missing at Prepare, then updates damage and stocks per controlled agent, gathers
 * hurtbox corners on screen for slot transparency, and writes timer, score and online-buffer
 * displays.
 */
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static UnityEngine.UI.Image;

namespace Melvorio
{
	public class InGameUIScript : GameUIObject
	{
		[SerializeField]
		private Sprite[] holderSprites;
		[SerializeField]
		private Sprite[] teamHolderSprites;
		[SerializeField]
		private Sprite[] heartSprites;
		[SerializeField]
		private Sprite[] teamHeartSprites;
		[SerializeField]
		private PlayerUISlot[] playerUI;
		[SerializeField]
		private GameObject topObj;
		[SerializeField]
		private TMP_Text[] timerText;
		[SerializeField]
		private TMP_Text[] sportsTextLeft;
		[SerializeField]
		private TMP_Text[] sportsTextRight;
		[SerializeField]
		GameMetaData metadata;
		[SerializeField]
		private UIColorsData uicolors;

		public GameRunner Gr { get; private set; }
		private GameInstance gi;
		private GameMode mode;
		StringBuilder sb = new StringBuilder();

		/// <summary>
		/// Static, so shared by every instance and overwritten on each setup; SetupPlayer compares
		/// slot colors against these four to choose team sprites.
		/// </summary>
		static Color player1Color;
		static Color player2Color;
		static Color player3Color;
		static Color player4Color;
		/// <summary>
		/// Holds four screen corners per agent with a bounding box, which gives room for four
		/// agents.
		/// </summary>
		private Vector2[] playerPositions = new Vector2[16];

		public override void Prepare(GameRunner gr, GameInstance game)
		{
			this.Gr = gr;
			this.gi = game;
			this.mode = gr.SpawnedMode;

			// With no spawned mode the setup is skipped here and retried by UpdateUI on a later
			// call.
			if (this.mode == null)
			{
				return;
			}
			player1Color = uicolors.GetSlotColor(0, 0, mode.teams);
			player2Color = uicolors.GetSlotColor(1, 1, mode.teams);
			player3Color = uicolors.GetSlotColor(2, 2, mode.teams);
			player4Color = uicolors.GetSlotColor(3, 3, mode.teams);

			SetupUI();
		}

		private void SetupUI()
		{
			if (this.mode.IsTimed || mode.ModeType == GameModeSetup.Mode.Sports)
			{
				topObj.SetActive(true);
			}

			if (this.mode.IsTimed)
			{
				foreach (var txt in timerText)
				{
					txt.enabled = true;
				}
			}

			if (mode.ModeType == GameModeSetup.Mode.Sports)
			{
				// Sports always shows the top bar, but the timer labels follow IsTimed.
				if (!this.mode.IsTimed)
				{
					foreach (var txt in timerText)
					{
						txt.enabled = false;
					}
				}
				else
				{
					foreach (var txt in timerText)
					{
						txt.enabled = true;
					}
				}
				// The score labels are shown by activating the parent object of the first label on
				// each side.
				sportsTextLeft[0].transform.parent.gameObject.SetActive(true);
				sportsTextRight[0].transform.parent.gameObject.SetActive(true);
				foreach (var txt in sportsTextLeft)
				{
					txt.enabled = true;
				}
				foreach (var txt in sportsTextRight)
				{
					txt.enabled = true;
				}
			}

			// idx is incremented before SetupPlayer runs, so SetupPlayer gets a 1-based slot
			// number: the first setting fills playerUI[0] and passes 1.
			int idx = 0;
			Gr.Setup.ForEachPlayer((GameSetup.PlayerSetting ps) =>
			{
				var ui = playerUI[idx++];
				if (ps.active)
				{
					SetupPlayer(idx, ps, ui);
				}
				else
				{
					ui.Deactivate();
				}
			});

			// Slots beyond the settings visited by ForEachPlayer are hidden.
			while (idx < playerUI.Length)
			{
				playerUI[idx].Deactivate();
				++idx;
			}
		}

		private void SetupPlayer(int idx, GameSetup.PlayerSetting ps, PlayerUISlot ui)
		{
			CharacterMetaData character = metadata.GetCharacterById(ps.agentId);

			if (Gr.SpawnedModeType != GameModeSetup.Mode.Stock)
			{
				ui.DisableStocks();
			}

			Sprite hrt;
			Sprite hld;

			// The color comes from the zero-based slot and the defending team, so teammates can
			// resolve to the same reference color.
			var color = uicolors.GetSlotColor(idx - 1, ps.defendteam, mode.teams);

			// In team mode the sprite is picked by exact Color equality. Slot 0's color maps to
			// index 0 and slot 1's to 3, or to team sprite 1 in Sports. Slot 2's maps to 2 and
			// slot 3's to 1.
			if (mode.teams)
			{
				if (color == player1Color)
				{
					if (Gr.SpawnedModeType == GameModeSetup.Mode.Sports)
					{
						hld = teamHolderSprites[0];
						hrt = teamHeartSprites[0];
					}
					else
					{
						hld = holderSprites[0];
						hrt = heartSprites[0];
					}
				}
				else if (color == player2Color)
				{
					if (Gr.SpawnedModeType == GameModeSetup.Mode.Sports)
					{
						hld = teamHolderSprites[1];
						hrt = teamHeartSprites[1];
					}
					else
					{
						hld = holderSprites[3];
						hrt = heartSprites[3];
					}
				}
				else if (color == player3Color)
				{
					hld = holderSprites[2];
					hrt = heartSprites[2];
				}
				else if (color == player4Color)
				{
					hld = holderSprites[1];
					hrt = heartSprites[1];
				}
				else
				{
					// An unmatched color logs an error and passes null sprites to Activate.
					hrt = null;
					hld = null;
					Debug.LogError("Player has invalid color: " + color);
				}

			}
			else
			{
				// Without teams the sprites follow slot order, so idx 2 uses holderSprites[1].
				hld = holderSprites[idx - 1];
				hrt = heartSprites[idx - 1];
			}

			ui.Activate(character, ps, idx, Gr.SpawnedModeType, hld, hrt);
		}

		public override void DestroyCleanUp()
		{
			gi = null;
			mode = null;
		}

		public override void UpdateUI()
		{
			// While the UI is hidden nothing is refreshed, including the timer and scores.
			if (Gr.hideUI)
			{
				return;
			}

			if (this.mode == null)
			{
				this.mode = Gr.SpawnedMode;
				if (this.mode == null)
				{
					return;
				}
				player1Color = uicolors.GetSlotColor(0, 0, mode.teams);
				player2Color = uicolors.GetSlotColor(1, 1, mode.teams);
				player3Color = uicolors.GetSlotColor(2, 2, mode.teams);
				player4Color = uicolors.GetSlotColor(3, 3, mode.teams);
				SetupUI();
			}

			if (this.gi != null)
			{
				int numPlayers = 0;

				var camcsys = this.gi.camerasystem;
				Camera cam = camcsys.GetCamera();
				Camera uicam = Gr.GetUICam();

				int rcnt = gi.CopiedAgents;
				// Agents without controls get no slot update and add no corners.
				for (int ri = 0; ri < rcnt; ++ri)
				{
					var agent = gi.GetAgent(ri);
					GameAgentControls controls;
					if (agent.TryGetControls(out controls))
					{
						// playerIndex selects the slot, and damage is rounded to the nearest
						// integer, so 37.6 displays as 38.
						var playerUi = playerUI[agent.playerIndex];
						playerUi.UpdateDamage(Mathf.RoundToInt(agent.Damage), agent.Weight);

						if (mode.ModeType == GameModeSetup.Mode.Stock)
						{
							int stockCount = gi.stockindex.GetStockCount(agent.playerIndex);

							playerUi.UpdateStocks(stockCount);
						}

						playerUi.gameObject.SetActive(true);

						GameAgentHurtset hurts;
						if (agent.TryGetHurtset(out hurts))
						{
							if (hurts.hasBBox)
							{
								AABB2D hbox = hurts.Bbox;

								// numPlayers counts corners, not players, and grows by four per
								// agent with a box.
								playerPositions[numPlayers++] = cam.WorldToScreenPoint(hbox.botl);
								playerPositions[numPlayers++] = cam.WorldToScreenPoint(hbox.topl);
								playerPositions[numPlayers++] = cam.WorldToScreenPoint(hbox.botr);
								playerPositions[numPlayers++] = cam.WorldToScreenPoint(hbox.topr);
							}
						}
					}
				}

				for (int i = 0; i < playerUI.Length; i++)
				{
					var uislot = playerUI[i];
					if (uislot.gameObject.activeSelf)
					{
						// Each visible slot gets the same corner list and the UI camera to judge
						// overlap.
						uislot.AnimateTransparency(numPlayers, playerPositions, uicam);
					}
				}

			}

			if (mode.IsTimed || mode.ModeType == GameModeSetup.Mode.Sports)
			{
				sb.Clear();
				var minutes = mode.timerMinutes;
				var seconds = mode.timerSeconds;
				var frames = mode.timerFrames;
				// mspace tags make the digits fixed-width so the timer does not jitter. Each field
				// is padded to two digits, so 1 min 5 s 30 frames reads 01:05:30.
				sb.Append("<mspace=.6em>");
				if (minutes < 10)
				{
					sb.Append('0');
				}
				sb.Append(minutes);
				sb.Append("</mspace>:<mspace=.6em>");
				if (seconds < 10)
				{
					sb.Append('0');
				}
				sb.Append(seconds);
				sb.Append("</mspace>:<mspace=.6em>");
				if (frames < 10)
				{
					sb.Append('0');
				}
				sb.Append(frames);
				sb.Append("</mspace>");

				foreach (var txt in timerText)
				{
					txt.text = sb.ToString();
				}
			}

			if (mode.ModeType == GameModeSetup.Mode.Sports)
			{
				sb.Clear();
				// Each side's score is written to every label on that side.
				sb.Append(gi.sports.leftHandScore);

				foreach (var txt in sportsTextLeft)
				{
					txt.text = sb.ToString();
				}

				sb.Clear();
				sb.Append(gi.sports.rightHandScore);

				foreach (var txt in sportsTextRight)
				{
					txt.text = sb.ToString();
				}
			}

			if (Gr != null && this.Gr.IsOnline)
			{
				// Online buffer status needs at least four slots. Each of slots 0 to 3, if
				// visible, gets the shared range and its own frames flag.
				if (playerUI.Length > 3)
				{
					var stat = Gr.GetOnlineBufferStatus();

					var pui = playerUI[0];
					if (pui.gameObject.activeSelf)
					{
						pui.SetOnlineBuffer(stat.range, stat.playerHasFrames0);
					}

					pui = playerUI[1];
					if (pui.gameObject.activeSelf)
					{
						pui.SetOnlineBuffer(stat.range, stat.playerHasFrames1);
					}

					pui = playerUI[2];
					if (pui.gameObject.activeSelf)
					{
						pui.SetOnlineBuffer(stat.range, stat.playerHasFrames2);
					}

					pui = playerUI[3];
					if (pui.gameObject.activeSelf)
					{
						pui.SetOnlineBuffer(stat.range, stat.playerHasFrames3);
					}
				}
			}
		}
	}
}
