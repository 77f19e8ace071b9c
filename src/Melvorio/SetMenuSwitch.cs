/*
 * Menu action that sets a switch's focus to the fixed index setfocus, passing the shared state
 * along.
 */
namespace Melvorio {

public class SetMenuSwitch : MenuAction {
	public MenuUpdateSwitch menu_switch;
	public int setfocus;
	
	public override void Happen(MenuSystem.UpdContext upd) {
		menu_switch.SetFocus(setfocus, upd.sharedState);
	}
}

}
