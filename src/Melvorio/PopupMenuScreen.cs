/*
 * Menu action that asks the menu system to open the screen named popupScreenId as a popup.
 */
namespace Melvorio {

public class PopupMenuScreen : MenuAction {
	public string popupScreenId;

	public override void Happen(MenuSystem.UpdContext upd) {
		upd.sys.RequestPopupScreen(popupScreenId, null);
	}
}

}
