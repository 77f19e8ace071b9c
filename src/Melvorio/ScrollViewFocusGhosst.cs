/*
 * Supplies the screen box that a scroll view should keep visible. The base class reports no box.
 * ScrollViewFocusInputFlow builds the box from the input flow's focused item, or falls back to a
 * remembered item when nothing has focus.
 */
using UnityEngine;

namespace Melvorio
{
	public class ScrollViewFocus : MonoBehaviour
	{
		public virtual bool GetFocusBox(out AABB2D box)
		{
			box = default(AABB2D);
			return false;
		}
	}

	public class ScrollViewFocusInputFlow : ScrollViewFocus
	{
		public MenuInputFlow focusOn;

		MenuUpdatable lastFocus;

		AABB2D GetBox(MenuUpdatable focus)
		{
			AABB2D box = AABB2D.Default;
			var p = focus.transform.position;
			Vector2 scale = focus.transform.lossyScale;
			box.Include(p);
			// extentsXYXY holds right, top, left and bottom distances from the pivot, scaled by
			// the item's world scale.
			box.topl += new Vector2(-focus.extentsXYXY.z, focus.extentsXYXY.y) * scale;
			box.botr += new Vector2(focus.extentsXYXY.x, -focus.extentsXYXY.w) * scale;
			return box;
		}

		public override bool GetFocusBox(out AABB2D box)
		{
			if (focusOn.TryGetFocus(out MenuUpdatable focus))
			{
				box = GetBox(focus);
				return true;
			}
			else
			{
				// The fallback comes from the top item the first time nothing is focused, and is
				// reused on later calls.
				if (lastFocus == null)
				{
					lastFocus = focusOn.GetTopItem();
				}

				if (lastFocus != null)
				{
					box = GetBox(lastFocus);
					return true;
				}
				box = AABB2D.Default;
				return false;
			}
		}
	}
}
