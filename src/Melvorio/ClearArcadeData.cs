/*
 * Menu action that removes the "arcadedata" entry from the shared menu state.
 */
namespace Melvorio {
public class ClearArcadeData : MenuAction {
	public override void Happen (MenuSystem.UpdContext upd) {
		upd.sharedState.ClearData("arcadedata");
	}
}
}
