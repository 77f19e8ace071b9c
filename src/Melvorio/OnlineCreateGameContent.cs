/*
 * Edits match rules for a new online lobby, or the settings of an existing one, and returns them
 * through a Job. Show and ShowAsSettings open the screen, fetch this component and call Init,
 * which keeps the lobby, starts a fresh JobTag and resets the rules and changed flag. Create,
 * closing the menu and an incoming invite all settle that tag. Each first moves job to a local and
 * clears the field, so the tag is settled only once. In an existing lobby, the owner gets a
 * privacy toggle that sets or clears the password; other users only get a password button when one
 * is set.
 */
using UnityEngine;
using UnityEngine.UI;
using SlapNetwork;
using Quatevik.Async;

namespace Melvorio {
	public class OnlineCreateGameContent : MenuUpdatable {
		/// <summary>
		/// Carries the edited rules and whether any setting changed.
		/// </summary>
		public struct Result {
			public OnlineLobby.MatchRules rules;
			public bool changed;

			public Result(OnlineLobby.MatchRules rules, bool changed) {
				this.rules = rules;
				this.changed = changed;
			}
		}

		/// <summary>
		/// Decides whether closing without Create rejects the job or resolves it with the current
		/// rules.
		/// </summary>
		[SerializeField] bool _rejectOnCancel = true;

		[Header("General")]
		[SerializeField] MenuScreen menuScreen;
		[SerializeField] OnlineRulesInfo _rulesInfo;
		[SerializeField] ButtonSFXTrigger _settingChangedSound;

		[Header("Actions")]
		[SerializeField] MenuIntSource maxPlayersSrc;
		[SerializeField] MenuActionFunc _onBattleRules;
		[SerializeField] MenuActionFunc _onCreate;

		[SerializeField] MenuBoolSource _onPrivacy;
		[SerializeField] MenuActionFunc _onPassword;

		[Header("Privacy UI")]
		[SerializeField] Image modalImage;
		[SerializeField] Sprite smallModal;
		[SerializeField] Sprite bigModal;
		[SerializeField] RectTransform menu;
		[SerializeField] RectTransform matchInfo;

		MenuSystem currSys;
		JobTag<Result> job;

		OnlineLobby lobby;

		OnlineLobby.MatchRules currRules;
		bool changed = false;

		InvitesDelegateListener.Tag invitesTag;

		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
			currSys = sys;

			// Registers GotInvite so that an invite can end this screen's job.
			invitesTag = InvitesDelegateListener.Activate(gameObject, null, GotInvite);

			if (_onPassword != null) {
				_onPassword.Func = ShowPassword;
			}

			_onCreate.Func = ClickedCreate;
			_onBattleRules.Func = ClickedRules;

			// Shows the current player count and calls MaxPlayersUpdated when it changes.
			// Spectators are then turned on whatever the incoming rules said.
			maxPlayersSrc.PushAndRegister(currRules.players, MaxPlayersUpdated);
			currRules.spectators = true;

			if (lobby != null) {
				// A non-empty pass means the lobby is password protected.
				bool passwordSet = lobby.LobbySettings.pass != string.Empty;

				if (lobby.IsOwner) {
					_onPrivacy.gameObject.SetActive(true);
					_onPrivacy.PushAndRegister(passwordSet, PrivacyUpdated);

					UpdateUI(passwordSet);
				}
				else {
					// Users who are not the owner only see the password button, in the small
					// layout.
					if (passwordSet) {
						_onPassword.gameObject.SetActive(true);

						modalImage.sprite = smallModal;
						modalImage.SetNativeSize();

						menu.anchoredPosition = new Vector2(204, -330);
						matchInfo.anchoredPosition = new Vector2(204, -1481);
					}
				}
			}

			UpdateRulesInfo();
		}

		/// <summary>
		/// Runs when the menu closes without Create having already taken the job.
		/// </summary>
		public override void MenuClose() {
			var j = job;
			job = null;
			if (j != null) {
				if (_rejectOnCancel) {
					j.Reject(new System.OperationCanceledException("User cancel"));
				}
				else {
					j.Resolve(new Result(currRules, changed));
				}
			}
		}

		void GotInvite(MainInvitesListener.Invite invite) {
			Debug.Log("OnlineCreateGameContent got invite; clear lobby data");

			var j = job;
			job = null;
			if (j != null) {
				// The pending job is rejected before the lobby data is cleared and the invite is
				// joined.
				j.Reject(new SystemCancelException("Invite cancel"));
			}

			OnlineLobbyContent.ClearData(currSys.sharedState);

			invite.Join();
		}

		void UpdateRulesInfo() {
			if (_rulesInfo != null) {
				_rulesInfo.Apply(currRules);
			}
		}

		/// <summary>
		/// Starts a new JobTag and resets changed, so each Show call gets its own result.
		/// </summary>
		Job<Result> Init(OnlineLobby.MatchRules rules, OnlineLobby lobby = null) {
			this.lobby = lobby;
			job = new JobTag<Result>();
			currRules = rules;
			changed = false;

			return job.Job;
		}

		int BoolToInt(bool v) {
			return v ? 1 : 0;
		}

		bool IntToBool(int v) {
			return v != 0;
		}

		void MaxPlayersUpdated(int v) {
			// The control's value is stored as a byte; changed makes the Result report an edit.
			currRules.players = (byte)v;
			changed = true;
			UpdateRulesInfo();

			_settingChangedSound.PlaySound();
		}

		void SpectatorsUpdated(int v) {
			currRules.spectators = IntToBool(v);
			changed = true;
			UpdateRulesInfo();
		}

		/// <summary>
		/// Switching privacy on sets a freshly generated password, and switching it off clears it.
		/// The new settings are pushed straight to the lobby.
		/// </summary>
		void PrivacyUpdated(bool t) {
			UpdateUI(t);

			OnlineLobby.BasicSettings newSettings = lobby.LobbySettings;
			newSettings.pass = (t) ? OnlineLobbiesContent.GenerateLobbyPassword() : string.Empty;

			lobby.SetLobbySettings(newSettings);
		}

		/// <summary>
		/// Switches between two layouts: with the password button (big modal) and without it (small
		/// modal).
		/// </summary>
		void UpdateUI(bool value) {
			if (value) {
				_onPassword.gameObject.SetActive(true);

				modalImage.sprite = bigModal;
				modalImage.SetNativeSize();

				menu.anchoredPosition = new Vector2(204, -241);
				matchInfo.anchoredPosition = new Vector2(204, -1590);
			}
			else {
				_onPassword.gameObject.SetActive(false);

				modalImage.sprite = smallModal;
				modalImage.SetNativeSize();

				menu.anchoredPosition = new Vector2(204, -330);
				matchInfo.anchoredPosition = new Vector2(204, -1481);
			}
		}

		void ClickedRules(object s) {
			if (menuScreen != null)
				menuScreen.MainCanvas.gameObject.SetActive(false); // Hide menu while the rules screen is shown

			// The rules are changed only when the rules screen reports a change, but the menu
			// canvas is shown again either way.
			RulesScreen.Show(currSys, currRules.mode, currRules.items, true).Then((RulesScreen.Result res) => {
				if (res.changed) {
					changed = true;
					currRules.mode = res.mode;
					currRules.items = res.items;
					UpdateRulesInfo();
				}

				if (menuScreen != null)
					menuScreen.MainCanvas.gameObject.SetActive(true); // Show menu again
			});
		}

		/// <summary>
		/// The job is cleared before RequestBack, so MenuClose does not cancel it. The Result is
		/// captured now, and Resolve is queued on the menu system.
		/// </summary>
		void ClickedCreate(object s) {
			var j = job;
			job = null;

			currSys.RequestBack();

			if (j != null) {
				Result res = new Result(currRules, changed);
				currSys.QueueAction(() => {
					j.Resolve(res);
				});
			}
		}

		void ShowPassword(object s) {
			OnlineLobbyViewPassContent.Show(currSys, lobby);
		}

		/// <summary>
		/// Switches to the create-game screen. The lobby stays null there, so no privacy controls
		/// are shown.
		/// </summary>
		public static Job<Result> Show(MenuSystem sys, OnlineLobby.MatchRules rules) {
			return sys.SwitchAndFetch<OnlineCreateGameContent>("onlinelobbiescreategame").Then((OnlineCreateGameContent cs) => {
				return cs.Init(rules);
			});
		}

		/// <summary>
		/// Opens the settings as a popup. Passing a lobby turns on the privacy and password
		/// controls.
		/// </summary>
		public static Job<Result> ShowAsSettings(MenuSystem sys, OnlineLobby.MatchRules rules, OnlineLobby lobby = null) {
			return sys.PopupAndFetch<OnlineCreateGameContent>("onlinelobbiesmatchsettings").Then((OnlineCreateGameContent cs) => {
				return cs.Init(rules, lobby);
			});
		}
	}
}
