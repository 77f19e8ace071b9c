/*
 * Menu action that requests a switch to the screen named switchScreenId, passing true and false as
 * the two flags.
 */
namespace Melvorio {

public class SwitchMenuScreen : MenuAction {
	public string switchScreenId;

	public override void Happen(MenuSystem.UpdContext upd) {
		upd.sys.RequestSwitchScreen(switchScreenId, null, true, false);
	}
}

}
