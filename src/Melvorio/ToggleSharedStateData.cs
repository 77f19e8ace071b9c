/*
 * Flips a shared-state integer: any positive value becomes 0, and zero or a negative value becomes
 * 1.
 */
namespace Melvorio {

public class ToggleSharedStateData : MenuAction {
	public string data_id;
	public int defaultData;
	
	public override void Happen(MenuSystem.UpdContext upd) {
		upd.sharedState.StoreDataInt(data_id, upd.sharedState.GetDataInt(data_id, defaultData) > 0 ? 0 : 1);
	}
}

}
