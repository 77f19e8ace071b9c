/*
 * Menu action that moves a switch's focus by cycle steps. The result is clamped to [clampLower,
 * clampUpper], wrapped into [0, loopLength), or left unbounded if neither flag is set. Clamp takes
 * priority over loop.
 */
namespace Melvorio {

public class CycleMenuSwitch : MenuAction {
	public MenuUpdateSwitch menu_switch;
	public int cycle = 1;
	public bool loop = true;
	public int loopLength = 1;

	public bool clamp = false;
	public int clampUpper = 0;
	public int clampLower = 0;

	public override void Happen(MenuSystem.UpdContext upd) {
		if (clamp) {
			int setvalue = menu_switch.CurrentFocus + cycle;
			if (setvalue > clampUpper) { setvalue = clampUpper; }
			if (setvalue < clampLower) { setvalue = clampLower; }
			menu_switch.SetFocus(setvalue, upd.sharedState);
			return;
		}
		else
		if (loop) {
			int setvalue = menu_switch.CurrentFocus + cycle;
			// Wrapping below zero corrects only one loop length. With loopLength 3 and focus 0,
			// cycle -1 gives 2, but cycle -4 gives -1.
			if (setvalue >= loopLength) { setvalue = setvalue % loopLength; }
			else
			if (setvalue < 0) { setvalue = setvalue+loopLength; }
			menu_switch.SetFocus(setvalue, upd.sharedState);
			return;
		}
		menu_switch.SetFocus(menu_switch.CurrentFocus + cycle, upd.sharedState);
	}
}

}
