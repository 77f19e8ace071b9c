/*
 * Groups several MenuUpdatable children and forwards every menu call to them in array order. The
 * input, click and move handlers stop at the first child that consumes the event, so earlier
 * entries have priority. Open, state updates, visual updates and mouse-over collection reach every
 * child. Mouse-over results from all children are appended to the same list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Melvorio {
	public class MenuUpdateArray : MenuUpdatable {
		public MenuUpdatable[] updateArray;

		public override void MenuOpen(MenuSharedState sharedState) {
			for (int i = 0; i < updateArray.Length; i++) {
				updateArray[i].MenuOpen(sharedState);
			}
		}
		public override bool ConsumeInput(MenuSystem.UpdContext upd, MenuInputEvent ev) {
			for (int i = 0; i < updateArray.Length; i++) {
				if (updateArray[i].ConsumeInput(upd, ev)) {
					return true;
				}
			}
			return false;
		}
		public override bool ConsumeMouseClick(MenuSystem.UpdContext upd, Vector2 P, Camera cam) {
			for (int i = 0; i < updateArray.Length; i++) {
				if (updateArray[i].ConsumeMouseClick(upd, P, cam)) {
					return true;
				}
			}
			return false;
		}
		public override bool ConsumeMouseMove(MenuSystem.UpdContext upd, Vector2 P, Camera cam) {
			for (int i = 0; i < updateArray.Length; i++) {
				if (updateArray[i].ConsumeMouseMove(upd, P, cam)) {
					return true;
				}
			}
			return false;
		}
		public override void GetMouseOver(Vector2 P, Camera cam, List<MenuUpdatable> result) {
			for (int i = 0; i < updateArray.Length; i++) {
				updateArray[i].GetMouseOver(P, cam, result);
			}
		}

		/// <summary>
		/// Unlike MenuVisUpdate, this does not call the base implementation.
		/// </summary>
		public override void MenuStateUpdate(MenuSystem.UpdContext upd) {
			for (int i = 0; i < updateArray.Length; i++) {
				updateArray[i].MenuStateUpdate(upd);
			}
		}

		public override void MenuVisUpdate(MenuSharedState sharedState) 
		{
			// The base visual update runs before the children's.
			base.MenuVisUpdate(sharedState);
			for (int i = 0; i < updateArray.Length; i++) 
			{
				updateArray[i].MenuVisUpdate(sharedState);
			}
		}
	}
}
