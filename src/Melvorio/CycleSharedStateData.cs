/*
 * Applies the same clamp, loop or unbounded stepping to an integer stored in shared state under
 * data_id. The value is read with defaultData as the fallback and written back.
 */
namespace Melvorio {

public class CycleSharedStateData : MenuAction {
	public string data_id;
	public int defaultData;
	public int cycle = 1;
	public bool loop = true;
	public int loopLength = 1;

	public bool clamp = false;
	public int clampUpper = 0;
	public int clampLower = 0;
	
	public override void Happen(MenuSystem.UpdContext upd) {
		if (clamp) {
			int setvalue = upd.sharedState.GetDataInt(data_id, defaultData) + cycle;
			if (setvalue > clampUpper) { setvalue = clampUpper; }
			if (setvalue < clampLower) { setvalue = clampLower; }
			upd.sharedState.StoreDataInt(data_id, setvalue);
			return;
		}
		else
		if (loop) {
			int setvalue = upd.sharedState.GetDataInt(data_id, defaultData) + cycle;
			// With loopLength 4, value 3 plus cycle 1 becomes 0, and value 0 plus cycle -1 becomes
			// 3.
			if (setvalue >= loopLength) { setvalue = setvalue % loopLength; }
			else
			if (setvalue < 0) { setvalue = setvalue+loopLength; }
			upd.sharedState.StoreDataInt(data_id, setvalue);
			return;
		}
		upd.sharedState.StoreDataInt(data_id, upd.sharedState.GetDataInt(data_id, defaultData) + cycle);
	}
}

}
