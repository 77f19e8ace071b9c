/*
 * Menu action that starts a game through the shared state's game start script and passes the
 * update context along.
 */
namespace Melvorio {
public class MenuActionGameStart : MenuAction {
	public override void Happen(MenuSystem.UpdContext upd) {
		upd.sharedState.gameStartScript.StartGame(upd);
	}
}
}
