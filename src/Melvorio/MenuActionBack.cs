namespace Melvorio {
using UnityEngine;

/// <summary>
/// Calls OnFocus on every listed focusable, in array order, and then requests that the menu system
/// go back.
/// </summary>
public class MenuActionBack : MenuAction {
	public MenuFocusable[] onHappenActions;
	public override void Happen(MenuSystem.UpdContext upd) {
		foreach (MenuFocusable item in onHappenActions) {
			item.OnFocus();
		}
		upd.sys.RequestBack();
	}
}

}
