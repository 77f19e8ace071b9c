/*
 * Polls the network client each frame and, on the first loss of connection, takes the menu back to
 * the main menu with a disconnect error. Instances attached to a screen get their data in
 * MenuOpen. CreateFreeChecker makes a standalone one whose callback picks the ErrorMode and whose
 * FreeTag later destroys it.
 */
using UnityEngine;
using SlapNetwork;

using OnlineMenuContent = Melvorio.OnlineMenuContent;
using OnlineLobbyContent = Melvorio.OnlineLobbyContent;

namespace Melvorio {
	public class OnlineConnectionChecker : MenuUpdatable {
		public class FreeTag {
			OnlineConnectionChecker checker;

			public FreeTag(OnlineConnectionChecker checker) {
				this.checker = checker;
			}

			/// <summary>
			/// Destroys the checker's GameObject; later calls do nothing.
			/// </summary>
			public void Release() {
				if (checker != null) {
					Destroy(checker.gameObject);
					checker = null;
				}
			}
		}

		public enum ErrorMode {
			Normal,
			Wait
		}

		OnlineMenuContent.OnlineData data;
		MenuSystem currSys;
		bool disabled = false;
		FreeTag thisTag;

		System.Func<FreeTag, ErrorMode> onDisconnect;

		public override void MenuOpen(MenuSystem sys, MenuSharedState sharedState) {
			currSys = sys;
			data = OnlineMenuContent.GetData(sharedState);
		}

		public void Disable() {
			enabled = false;
			data = null;
			disabled = true;
		}

		void Update() {
			// Any status other than Connected counts as a disconnect. Disable or a null data stops
			// the checks.
			if (!disabled && data != null && data.client != null && data.client.ConnectionStatus != ConnectionStatus.Connected) {
				MenuSystem sys = currSys;
				ErrorMode mode = ErrorMode.Normal;

				if (onDisconnect != null) {
					// The callback gets the checker's own tag, so it can release the checker while
					// choosing the mode.
					mode = onDisconnect(thisTag);
				}

				// If the shared state no longer holds online data, this checker only logs.
				if (OnlineMenuContent.GetData(sys.sharedState) != null) {
					Debug.LogWarning("Network client disconnected, returning to main menu");

					data.Clear();

					sys.sharedState.ClearData("onlinedata");
					OnlineLobbyContent.ClearData(sys.sharedState);

					sys.ClearMenu(true);

					var err = new ConnectionException("disconnected");

					// Wait shows the error once the main menu has been switched to; Normal shows
					// it before the switch is requested.
					if (mode == ErrorMode.Wait) {
						sys.RequestSwitchScreen("mainmenu", (MenuScreen _) => {
							OnlineMenuContent.HandleOnlineError(sys, err);
						}, true, false);
					} else {
						OnlineMenuContent.HandleOnlineError(sys, err);

						sys.RequestSwitchScreen("mainmenu", null, true, false);
					}

					
				} else {
					Debug.LogWarning("Disconnect probably already detected by other OnlineConnectionChecker");
				}

				// Clearing data makes later frames skip the check, so each checker reacts only
				// once.
				data = null;
			}
		}

		/// <summary>
		/// Creates a checker on a new GameObject and opens it on sys's shared state. The returned
		/// tag is the only handle for removing it.
		/// </summary>
		public static FreeTag CreateFreeChecker(MenuSystem sys, System.Func<FreeTag,ErrorMode> onDisconnect) {
			GameObject checker = new GameObject("ConnectionChecker");
			OnlineConnectionChecker cCheck = checker.AddComponent<OnlineConnectionChecker>();

			cCheck.thisTag = new FreeTag(cCheck);
			cCheck.onDisconnect = onDisconnect;
			cCheck.MenuOpen(sys, sys.sharedState);

			return cCheck.thisTag;
		}
	}
}
