/*
 * Runs each child action in array order, all with the same update context.
 */
namespace Melvorio {

public class MenuMultiAction : MenuAction {
	public MenuAction[] actions;

	public override void Happen (MenuSystem.UpdContext upd) {
		for (int i=0; i<actions.Length; i++) {
			actions[i].Happen(upd);
		}
	}
}

}
