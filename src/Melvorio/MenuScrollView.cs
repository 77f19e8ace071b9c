/*
 * Keeps the focused menu item inside a viewport by moving the scroll transform. The viewport box
 * spans the positions of the fitInto transforms, and scrollFocus supplies the box of the item to
 * keep visible. GetWorldDiff works out the world offset that fits the item into the viewport. Snap
 * applies that offset at once, while MenuVisUpdate eases toward it each frame. With
 * rememberScrollPos set, the scroll's local position is stored in the shared state under
 * scrollPosId after every move and restored on open.
 */
using UnityEngine;

namespace Melvorio
{
	public class MenuScrollView : MenuUpdatable 
	{
		public ScrollViewFocus scrollFocus;
		public Transform scroll;
		public Transform[] fitInto;
		public float scrollPart;
		public float scrollSpeed;
		public bool noHorizontalScroll;
		public bool noVerticalScroll;
		public bool rememberScrollPos;
		public string scrollPosId;
		public Vector3 scrollPosDefault;

		/// <summary>
		/// Moves the scroll in one step, with no easing.
		/// </summary>
		public void Snap(MenuSharedState sharedState)
		{
			if (scrollFocus.GetFocusBox(out AABB2D focusBox))
			{
				AABB2D fitIntoBox = AABB2D.Default;
				for (int i = 0; i < fitInto.Length; i++)
				{
					// The viewport box is rebuilt on every call, so the fitInto transforms may
					// move at runtime.
					fitIntoBox.Include(fitInto[i].transform.position);
				}
				scroll.position += (Vector3)GetWorldDiff(focusBox, fitIntoBox);
				if (rememberScrollPos)
				{
                    // The local position is stored, not the world one, so MenuOpen can restore it
                    // relative to the parent.
                    sharedState.StoreScrollPos(scrollPosId ,scroll.localPosition);
				}
			}
		}

		/// <summary>
		/// Each axis is handled on its own. If the item is at least as big as the viewport, it is
		/// centred. Otherwise only the edge that sticks out is pulled back in. For example, with
		/// fit x 2..6 and fitInto x 0..5, the width 4 is less than 5 and the right edge 6 is past
		/// 5, so diff.x is -1.
		/// </summary>
		Vector2 GetWorldDiff(AABB2D fit, AABB2D fitInto)
		{
			Vector2 diff = Vector2.zero;
			if (fit.width >= fitInto.width)
			{
				diff.x += fitInto.center.x - fit.center.x;
			}
			else if (fit.botr.x > fitInto.botr.x)
			{
				diff.x += fitInto.botr.x - fit.botr.x;
			}
			else if (fit.topl.x < fitInto.topl.x)
			{
				diff.x += fitInto.topl.x - fit.topl.x;
			}

			// On y, topl is the upper edge (the larger y) and botr the lower one.
			if (fit.height >= fitInto.height)
			{
				diff.y += fitInto.center.y - fit.center.y;
			}
			else if (fit.topl.y > fitInto.topl.y)
			{
				diff.y += fitInto.topl.y - fit.topl.y;
			}
			else if (fit.botr.y < fitInto.botr.y)
			{
				diff.y += fitInto.botr.y - fit.botr.y;
			}

			// The axis locks are applied after both axes are computed, so a locked axis gives no
			// movement at all.
			if (noHorizontalScroll)
			{
				diff.x = 0;
			}
			if (noVerticalScroll)
			{
				diff.y = 0f;
			}
			return diff;
		}

		public override void MenuOpen(MenuSharedState sharedState)
		{
			if (rememberScrollPos)
			{
				// The stored position is restored first, then snapped, so a saved position that no
				// longer shows the focused item is corrected at once.
				scroll.localPosition = sharedState.RetrieveScrollPos(scrollPosId, scrollPosDefault);
				Snap(sharedState);
			}
		}

		public override void MenuVisUpdate(MenuSharedState sharedState)
		{
            {
                if (scrollFocus.GetFocusBox(out AABB2D focusBox))
                {
                    AABB2D fitIntoBox = AABB2D.Default;
                    for (int i = 0; i < fitInto.Length; i++)
                    {
                        fitIntoBox.Include(fitInto[i].transform.position);
                    }

                    Vector3 diffMove = (Vector3)GetWorldDiff(focusBox, fitIntoBox);
                    Vector3 currentPos = scroll.position, newPos;
                    // Speed is whichever is larger: the distance scaled by scrollPart, or the
                    // fixed scrollSpeed. For example, distance 10, scrollPart 5 and scrollSpeed 2
                    // give 50 units per second. MoveTowards never overshoots the target, and
                    // unscaled time keeps scrolling going while the game is paused.
                    newPos = Vector3.MoveTowards(currentPos, 
                        currentPos + diffMove, Mathf.Max(diffMove.magnitude * scrollPart, scrollSpeed) * Time.unscaledDeltaTime);

                    // Skipping unchanged positions avoids writing the shared state every frame
                    // once scrolling has settled.
                    if (currentPos != newPos)
                    {
                        scroll.position = newPos;
                        if (rememberScrollPos)
                        {
                            sharedState.StoreScrollPos(scrollPosId, scroll.localPosition);
                        }
                    }
                }
            }

			base.MenuVisUpdate(sharedState);
		}
	}

}
