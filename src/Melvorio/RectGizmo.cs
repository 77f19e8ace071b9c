using UnityEngine;

namespace Melvorio
{
	public class RectGizmo : MonoBehaviour
	{
		public Color gizmoColor;
		public bool cross = false;

		/// <summary>
		/// Outlines the world positions of direct children only. Grandchildren do not affect the
		/// box.
		/// </summary>
		private void OnDrawGizmos()
		{
			int count = transform.childCount;
			if (count == 0)
			{
				// Because this type of gizmo is "contextual", it might as well not draw
				// anything if there is nothing to draw
				return;
			}

			// Starts from the default box and grows it to include each child's position.
			AABB2D rect = AABB2D.Default;

			for (int i = 0; i < count; ++i)
			{
				var child = transform.GetChild(i);
				rect.Include(child.position);
			}

			GizmosUtility.DrawBox(rect.topl, rect.botr, gizmoColor, cross);
		}
	}
}
